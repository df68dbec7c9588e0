/*
 * Page that passes its constructor-supplied SettingsMenuPageModel to BasePage, then loads its
 * XAML-defined layout.
 */
using MideVik.PageModels;

namespace MideVik.Pages;
public partial class SettingsMenuPage : BasePage<SettingsMenuPageModel>
{
	public SettingsMenuPage(SettingsMenuPageModel vm) : base(vm, "")
	{
		InitializeComponent();
	}
}
