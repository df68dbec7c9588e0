/*
 * Page that hands its page model to the base page, then builds its XAML-defined layout.
 */
using MideVik.Controls;
using MideVik.PageModels;

namespace MideVik.Pages;

public partial class DeviceListPage : BasePage<DeviceListPageModel>
{
    public DeviceListPage(DeviceListPageModel vm) : base(vm, "")
    {
		InitializeComponent();
	}
}
