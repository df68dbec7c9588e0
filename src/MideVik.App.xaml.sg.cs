/*
 * Loads the Colors and Styles dictionaries as merged app resources and makes the Android window
 * resize for the soft keyboard.
 */
namespace MideVik {
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("App.xaml")]
    public partial class App : global::Microsoft.Maui.Controls.Application {
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        private void InitializeComponent() {
            global::Microsoft.Maui.Controls.ResourceDictionary __mergedInstance__ = new global::Microsoft.Maui.Controls.ResourceDictionary();
            global::Microsoft.Maui.Controls.ResourceDictionary __mergedInstance1 = new global::Microsoft.Maui.Controls.ResourceDictionary();
            global::Microsoft.Maui.Controls.ResourceDictionary __mergedInstance2 = new global::Microsoft.Maui.Controls.ResourceDictionary();
            global::MideVik.App __root__ = this;
            var ns = global::Microsoft.Maui.Controls.Internals.NameScope.GetNameScope(this) ?? new global::Microsoft.Maui.Controls.Internals.NameScope();
            global::Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, ns);
            this.Resources = __mergedInstance2;
            {
                __mergedInstance__.SetAndLoadSource(new global::System.Uri("Resources/Styles/Colors.xaml;assembly=MideVikMaui", global::System.UriKind.RelativeOrAbsolute), "Resources/Styles/Colors.xaml", typeof(global::MideVik.App).Assembly, new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(12, 37));
                __mergedInstance__.Source = new global::System.Uri("Resources/Styles/Colors.xaml;assembly=MideVikMaui", global::System.UriKind.RelativeOrAbsolute);
                __mergedInstance2.MergedDictionaries.Add(__mergedInstance__);
            }
            {
                __mergedInstance1.SetAndLoadSource(new global::System.Uri("Resources/Styles/Styles.xaml;assembly=MideVikMaui", global::System.UriKind.RelativeOrAbsolute), "Resources/Styles/Styles.xaml", typeof(global::MideVik.App).Assembly, new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(13, 37));
                __mergedInstance1.Source = new global::System.Uri("Resources/Styles/Styles.xaml;assembly=MideVikMaui", global::System.UriKind.RelativeOrAbsolute);
                __mergedInstance2.MergedDictionaries.Add(__mergedInstance1);
            }
            this.SetValue(global::Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.Application.WindowSoftInputModeAdjustProperty, global::Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Resize);
            this.Resources = __mergedInstance2;
        }
    }
}
