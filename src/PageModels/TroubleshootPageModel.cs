/*
 * Shows the manifold's trouble codes. A static table of known codes is built once; each appearance
 * reads the active and dormant fault characteristics, marks every known code from them, and lists
 * active codes before dormant ones. A code the device reports that is not in the table is not
 * shown. ToggleExpanded flips a code's expanded flag so its description is shown or hidden.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using MideVik.Models;
using MideVik.Services;

namespace MideVik.PageModels;

/// <summary>
/// Lists the connected manifold's active and dormant trouble codes; a tap shows or hides a code's
/// description.
/// </summary>
public partial class TroubleshootPageModel : BasePageModel
{
    public ObservableCollection<DiagnosticTroubleCode> TroubleCodes { get; } = new();

    static TroubleshootPageModel()
    {
        // The ??= keeps a table that is already set; each entry pairs an index with two titles and
        // two descriptions, the second of each possibly null, and Title and Desc pick between them
        // using the device.
        DiagnosticTroubleCode.TroubleCodes ??= new List<DiagnosticTroubleCode>
        {
            new(1, "Left pressure sensor", null,
                "The left pressure sensor reads out of range. Check its wiring and connector.", null),
            new(2, "Compressor run time exceeded", "Tank fill time exceeded",
                "The compressor ran longer than allowed without reaching the set point. Check for air leaks.",
                "The tank did not fill in the allowed time. Check the compressor and the tank for air leaks."),
            new(3, "Right pressure sensor", null,
                "The right pressure sensor reads out of range. Check its wiring and connector.", null),
            new(4, "Low supply voltage", null,
                "The manifold's supply voltage dropped too low. Check the battery and the power wiring.", null),
            new(5, "Valve fault", null,
                "A valve did not respond. Check the valve connectors.", null),
        };
    }

    /// <summary>
    /// Reads the active and dormant codes, active ones first.
    /// </summary>
    public override async Task OnAppearingAsync()
    {
        TitleString = "Troubleshoot";
        // Cleared first, so an early return leaves an empty list rather than codes from an earlier
        // visit.
        TroubleCodes.Clear();
        if (!MyDevice.IsConnected() || MyDevice.IsRemote)
        {
            await DisplayAlert("", "Please connect to a manifold first.", "OK");
            return;
        }

        Status = "Reading trouble codes";
        IsBusy = true;
        // Each reply is treated as a list of code index bytes; a code is marked if its index
        // appears anywhere in it.
        byte[] active = await BleManager.sharedInstance.ReadCharacteristic(BleManager.ManifoldDataServiceUuid, BleManager.ActiveFaultsUuid);
        byte[] dormant = await BleManager.sharedInstance.ReadCharacteristic(BleManager.ManifoldDataServiceUuid, BleManager.DormantFaultsUuid);
        IsBusy = false;
        if (active == null || dormant == null)
        {
            await DisplayAlert("", "Error reading trouble codes.", "OK");
            return;
        }

        foreach (var code in DiagnosticTroubleCode.TroubleCodes)
        {
            code.IsActive = active.Contains(code.Index);
            // A code that is both active and dormant counts only as active, so it is listed once.
            code.IsDormant = dormant.Contains(code.Index) && !code.IsActive;
            // Collapsed on each read, since the code objects are static and shared across visits.
            code.IsExpanded = false;
            // Title and Desc take the device, so the texts are worked out again on each visit.
            code.Name = code.Title(MyDevice);
            code.Description = code.Desc(MyDevice);
        }
        // Example: active bytes {3} and dormant bytes {1, 3} list code 3 as active, then code 1 as
        // dormant.
        foreach (var code in DiagnosticTroubleCode.TroubleCodes.Where(c => c.IsActive).Concat(DiagnosticTroubleCode.TroubleCodes.Where(c => c.IsDormant)))
            TroubleCodes.Add(code);
    }

    [RelayCommand]
    void ToggleExpanded(DiagnosticTroubleCode code)
    {
        code.IsExpanded = !code.IsExpanded;
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task Back()
    {
        await Shell.Current.GoToAsync("..");
    }
}
