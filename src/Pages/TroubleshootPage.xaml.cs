/*
 * Page whose injected model goes to BasePage with an empty string.
 */
using MideVik.PageModels;

namespace MideVik.Pages;

public partial class TroubleshootPage : BasePage<TroubleshootPageModel>
{
	public TroubleshootPage(TroubleshootPageModel vm) : base(vm, "")
	{
		InitializeComponent();
	}
}
