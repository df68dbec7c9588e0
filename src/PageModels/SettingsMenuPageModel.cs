/*
 * Builds two fixed menu groups, device and app, whose items carry a name, an icon glyph and a page
 * route; selecting an item navigates to its route, and Back pops the page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using MideVik.Models;
using MideVik.Pages;

namespace MideVik.PageModels;

/// <summary>
/// The settings menu: each item's Address is the route of the page it opens.
/// </summary>
public partial class SettingsMenuPageModel : BasePageModel
{
    public ObservableCollection<GroupedItemModel> Groups { get; }

    public SettingsMenuPageModel()
    {
        var device = new GroupedItemModel { Heading = "Device" };
        device.Add(new ItemModel { Name = "Devices", IconText = "\ue1a7", Address = nameof(DeviceListPage) });
        device.Add(new ItemModel { Name = "Firmware Update", IconText = "\ue62a", Address = nameof(FirmwarePage) });
        device.Add(new ItemModel { Name = "Troubleshoot", IconText = "\ue869", Address = nameof(TroubleshootPage) });

        var app = new GroupedItemModel { Heading = "App" };
        app.Add(new ItemModel { Name = "Settings", IconText = "\ue8b8", Address = nameof(SettingsPage) });
        app.Add(new ItemModel { Name = "About", IconText = "\ue88e", Address = nameof(AboutPage) });
        app.Add(new ItemModel { Name = "Help", IconText = "\ue887", Address = nameof(WebViewPage) });

        // Groups is filled once in the constructor and not changed afterwards.
        Groups = new ObservableCollection<GroupedItemModel> { device, app };
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task MenuSelected(ItemModel item)
    {
        // Address is used as a relative route, pushing the chosen page onto the navigation stack.
        await Shell.Current.GoToAsync(item.Address);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task Back()
    {
        await Shell.Current.GoToAsync("..");
    }
}
