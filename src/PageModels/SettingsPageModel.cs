/*
 * Shows the current pressure units and screen lock as two grouped items and edits either one
 * through a shared picker. Selecting an item records which setting is open in pickerMenu and fills
 * the picker with that setting's choices, with the saved one checked. Tapping a choice moves the
 * check mark. Save maps the checked name back to its value, stores it in AppPreferences and
 * rebuilds the groups so their details show the new choice.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MideVik.Interfaces;
using MideVik.Models;
using MideVik.Utils;

namespace MideVik.PageModels;

/// <summary>
/// Pressure units and screen lock, each chosen in the picker and kept in AppPreferences.
/// </summary>
public partial class SettingsPageModel : BasePageModel
{
    enum MenuItemIds
    {
        PressureUnits,
        ScreenLock,
    };

    /// <summary>
    /// The Name strings are both the picker labels and the keys Save looks values up by, so each
    /// must be unique within its table.
    /// </summary>
    static readonly (string Name, PressureUnitTypes Value)[] PressureUnitChoices = { ("psi", PressureUnitTypes.Psi), ("bar", PressureUnitTypes.Bar) };
    static readonly (string Name, Rotation Value)[] ScreenLockChoices = { ("Portrait", Rotation.PortraitLock), ("Landscape", Rotation.LandscapeLock), ("Off", Rotation.Enabled) };

    const string CheckMark = "\uf00c";

    readonly IRotation rotation;
    /// <summary>
    /// The setting the open picker edits; Save relies on MenuSelected having set it first.
    /// </summary>
    MenuItemIds pickerMenu;

    public ObservableCollection<GroupedItemModel> Groups { get; } = new();

    [ObservableProperty]
    private bool _isPickerViewVisible;
    [ObservableProperty]
    private bool _isPickerTitleVisible;
    [ObservableProperty]
    private bool _isPickerEntryVisible;
    [ObservableProperty]
    private string _pickerTitle;
    [ObservableProperty]
    private string _pickerActionString = "Save";
    [ObservableProperty]
    private ObservableCollection<ItemModel> _listPickerViewSource = new();

    public SettingsPageModel(IRotation rotation)
    {
        this.rotation = rotation;
        LoadGroups();
    }

    void LoadGroups()
    {
        Groups.Clear();
        var units = new GroupedItemModel { Heading = "Units" };
        units.Add(new ItemModel { ID = (int)MenuItemIds.PressureUnits, Name = "Pressure units", Detail = AppPreferences.PressureUnitsDisplayValue });
        var display = new GroupedItemModel { Heading = "Display" };
        // First throws if the saved screen lock matches none of the three choices.
        display.Add(new ItemModel { ID = (int)MenuItemIds.ScreenLock, Name = "Screen lock", Detail = ScreenLockChoices.First(c => c.Value == AppPreferences.ScreenLock).Name });
        Groups.Add(units);
        Groups.Add(display);
    }

    /// <summary>
    /// Opens the picker for the item, with the saved choice checked.
    /// </summary>
    [RelayCommand]
    void MenuSelected(ItemModel item)
    {
        pickerMenu = (MenuItemIds)item.ID;
        var choices = pickerMenu == MenuItemIds.PressureUnits
            ? PressureUnitChoices.Select(c => (c.Name, Checked: c.Value == AppPreferences.PressureUnits))
            : ScreenLockChoices.Select(c => (c.Name, Checked: c.Value == AppPreferences.ScreenLock));
        // The check mark glyph in IconText is the only record of the selection; Save reads it back
        // from there.
        ListPickerViewSource = new ObservableCollection<ItemModel>(choices.Select(c => new ItemModel { Name = c.Name, IconText = c.Checked ? CheckMark : "" }));
        PickerTitle = item.Name;
        IsPickerTitleVisible = true;
        IsPickerEntryVisible = false;
        IsPickerViewVisible = true;
    }

    [RelayCommand]
    void PickerItemSelected(ItemModel item)
    {
        foreach (var choice in ListPickerViewSource)
            choice.IconText = choice == item ? CheckMark : "";
    }

    /// <summary>
    /// Keeps the checked choice; the screen lock is applied at once.
    /// </summary>
    [RelayCommand]
    void Save()
    {
        // If nothing is checked, chosen is null and the First lookups below throw.
        string chosen = ListPickerViewSource.FirstOrDefault(c => c.IconText == CheckMark)?.Name;
        if (pickerMenu == MenuItemIds.PressureUnits)
        {
            AppPreferences.PressureUnits = PressureUnitChoices.First(c => c.Name == chosen).Value;
        }
        else
        {
            AppPreferences.ScreenLock = ScreenLockChoices.First(c => c.Name == chosen).Value;
            // Only the screen lock takes effect at once; new units show when MainPageModel next
            // appears and refreshes its pressures.
            rotation.SetRotation(AppPreferences.ScreenLock);
        }
        IsPickerViewVisible = false;
        // Rebuilding the groups updates each Detail text to the saved choice.
        LoadGroups();
    }

    [RelayCommand]
    void Cancel()
    {
        // The moved check marks are simply dropped, because the next MenuSelected rebuilds the
        // list from the preferences.
        IsPickerViewVisible = false;
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task Back()
    {
        await Shell.Current.GoToAsync("..");
    }
}
