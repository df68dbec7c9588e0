/*
 * Builds a shell holding a single MainPage item, with no navigation bar and the flyout disabled.
 */
namespace MideVik {
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("AppShell.xaml")]
    public partial class AppShell : global::Microsoft.Maui.Controls.Shell {
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        private void InitializeComponent() {
            global::Microsoft.Maui.Controls.DataTemplate __generated__dataTemplate___0 = new global::Microsoft.Maui.Controls.DataTemplate(typeof(global::MideVik.Pages.MainPage));
            global::Microsoft.Maui.Controls.ShellContent __generated__ShellContent_0 = new global::Microsoft.Maui.Controls.ShellContent() {
                ContentTemplate = __generated__dataTemplate___0
            };
            global::MideVik.AppShell __root__ = this;
            var ns = global::Microsoft.Maui.Controls.Internals.NameScope.GetNameScope(this) ?? new global::Microsoft.Maui.Controls.Internals.NameScope();
            global::Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, ns);
            this.SetValue(global::Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, false);
            this.SetValue(global::Microsoft.Maui.Controls.Shell.NavBarIsVisibleProperty, false);
            this.SetValue(global::Microsoft.Maui.Controls.Shell.FlyoutBehaviorProperty, global::Microsoft.Maui.FlyoutBehavior.Disabled);
            this.Items.Add(__generated__ShellContent_0);
        }
    }
}
