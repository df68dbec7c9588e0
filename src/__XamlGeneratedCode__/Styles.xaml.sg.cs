namespace __XamlGeneratedCode__ {
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Resources/Styles/Styles.xaml"), global::Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile), global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class __TypeE232C7AB1694D2D4 : global::Microsoft.Maui.Controls.ResourceDictionary {
        /// <summary>
        /// This resource dictionary is compiled from Styles.xaml; its constructor only loads the
        /// compiled content, so style edits belong in the XAML.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        public __TypeE232C7AB1694D2D4() {
            this.InitializeComponent();
        }
    }
}
