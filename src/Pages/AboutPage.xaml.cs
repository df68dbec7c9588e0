/*
 * Page whose model comes from its constructor; the base receives an empty string.
 */
using MideVik.PageModels;

namespace MideVik.Pages;

public partial class AboutPage : BasePage<AboutPageModel>
{
	public AboutPage(AboutPageModel vm)
		: base(vm, string.Empty)
	{
        // Loads the XAML-defined controls for this page.
        InitializeComponent();
	}
}
