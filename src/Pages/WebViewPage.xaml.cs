/*
 * Page receives its model by injection and passes it to BasePage.
 */
using MideVik.PageModels;

namespace MideVik.Pages;

public partial class WebViewPage : BasePage<WebViewPageModel>
{
	public WebViewPage(WebViewPageModel vm) : base(vm, "")
	{
		InitializeComponent();
	}
}
