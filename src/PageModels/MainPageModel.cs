/*
 * Backs the root page. It reacts to BleManager's connected, disconnected and
 * characteristic-updated messages, writes set points to the shared device and manages the presets.
 * On its first appearance it starts scanning for the saved reconnect target; each later connection
 * triggers a full device read unless a firmware update is running. Pressing an inflate or deflate
 * button starts a loop that writes a stepped set point each interval until release, disconnection
 * or a failed write. A preset applies on its second tap, a long press stores the current set point
 * into it, and the edit panel saves typed values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MideVik.Controllers;
using MideVik.Helpers;
using MideVik.Interfaces;
using MideVik.Models;
using MideVik.Pages;
using MideVik.Services;
using MideVik.Utils;

namespace MideVik.PageModels;

/// <summary>
/// The root page's model: the connected manifold's set point, the inflate and deflate buttons,
/// and the presets with their edit panel.
/// </summary>
public partial class MainPageModel : BasePageModel
{
    /// <summary>
    /// While a button is held, the set point moves one psi per interval.
    /// </summary>
    const double StepPsi = 1;
    /// <summary>
    /// The loop waits this long after each write, so a hold makes at most five writes a second; a
    /// one-second hold moves a side by up to about 5 psi.
    /// </summary>
    const int StepIntervalMs = 200;

    [ObservableProperty]
    private string _deviceStatus = "Not connected";
    [ObservableProperty]
    private bool _uIEnabled;
    [ObservableProperty]
    private double _uIOpacity = 0.4;
    [ObservableProperty]
    private double _presetFontSize = 14;
    [ObservableProperty]
    private Color _presetOneBackgroundColor = Colors.Transparent;
    [ObservableProperty]
    private Color _presetTwoBackgroundColor = Colors.Transparent;
    [ObservableProperty]
    private bool _isPresetEditVisible;
    [ObservableProperty]
    private string _editPresetName = "";
    [ObservableProperty]
    private string _editPresetLeftValue = "";
    [ObservableProperty]
    private string _editPresetRightValue = "";
    [ObservableProperty]
    private string _editPresetUnits;

    /// <summary>
    /// Guards the one-time setup in OnAppearingAsync; it stays false if permission is refused, so
    /// the next appearance asks again.
    /// </summary>
    bool startedScanning;
    /// <summary>
    /// The preset the edit panel saves into; EditPreset sets it before the panel is shown.
    /// </summary>
    MideVikPresetController editingPreset;
    /// <summary>
    /// Source for the running hold loop; null when no button is held.
    /// </summary>
    CancellationTokenSource holdCancellationTokenSource;

    public MainPageModel()
    {
        MessagingCenter.Subscribe<BleManager, BleDeviceModel>(this, BleManager.MC_DEVICE_CONNECTED, async (sender, device) =>
        {
            UpdateConnectionState(true);
            // A running firmware update reconnects on its own and reads the device itself.
            if (Shell.Current?.CurrentPage?.BindingContext is FirmwarePageModel { IsProgrammingFirmware: true })
                return;
            // Any other connection reads versions, set point, settings and presets again, and an
            // alert shows if a read fails.
            if (!await MyDevice.UpdateDevice())
                await DisplayAlert("", "Error downloading device settings.", "OK");
        });
        MessagingCenter.Subscribe<BleManager>(this, BleManager.MC_DEVICE_DISCONNECTED, sender =>
        {
            // Stops any hold loop at once, instead of letting it notice the lost link on its next
            // pass.
            StopHolding();
            UpdateConnectionState(false);
        });
        MessagingCenter.Subscribe<BleManager, UpdatedChar>(this, BleManager.MC_UPDATED_CHARACTERISTIC, (sender, updatedChar) =>
        {
            // Notifications on the target pressure characteristic update the shown set point,
            // matched by UUID ignoring case.
            if (updatedChar.CharUuid.Equals(BleManager.TargetPressureUuid, StringComparison.OrdinalIgnoreCase))
                MyDevice.SetPoint.ProcessManifoldPressure(updatedChar.Bytes, 0);
        });
    }

    /// <summary>
    /// The first time, applies the saved screen lock, asks for the BLE permission and scans for the
    /// saved reconnect target.
    /// </summary>
    public override async Task OnAppearingAsync()
    {
        // Runs on every appearance, so pressures are refreshed each time the page returns.
        UpdateConnectionState(MyDevice.IsConnected());
        RefreshPressures();

        if (startedScanning)
            return;
        ServiceHelper.GetService<IRotation>().SetRotation(AppPreferences.ScreenLock);
        if (!await BleManager.sharedInstance.RequestPermission())
            return;
        startedScanning = true;
        // The saved target's kind is set before scanning, so once it connects UpdateDevice stops
        // after the versions if it is a remote.
        MyDevice.IsRemote = AppPreferences.ReconnectAddressIsRemote;
        BleManager.sharedInstance.SetReconnectInfo(AppPreferences.ReconnectAddress, AppPreferences.ReconnectName);
        BleManager.sharedInstance.StartScanning();
    }

    void UpdateConnectionState(bool connected)
    {
        DeviceStatus = connected ? $"Connected to {MyDevice.BleName}" : "Not connected";
        UIEnabled = connected;
        UIOpacity = connected ? 1 : 0.4;
    }

    /// <summary>
    /// Shows every pressure again, in the units chosen now.
    /// </summary>
    void RefreshPressures()
    {
        foreach (var pressure in new[] { MyDevice.SetPoint, MyDevice.PresetOne.Pressure, MyDevice.PresetTwo.Pressure, MyDevice.PresetThree.Pressure })
        {
            // Each value is assigned to itself so that its setter runs again.
            pressure.LeftValue = pressure.LeftValue;
            pressure.RightValue = pressure.RightValue;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task Settings()
    {
        await Shell.Current.GoToAsync(nameof(SettingsMenuPage));
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task Help()
    {
        await Shell.Current.GoToAsync(nameof(WebViewPage));
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    Task PresetOne() => ApplyPreset(MyDevice.PresetOne);

    [RelayCommand(AllowConcurrentExecutions = false)]
    Task PresetTwo() => ApplyPreset(MyDevice.PresetTwo);

    /// <summary>
    /// The first tap previews the preset, a second one applies it as the set point.
    /// </summary>
    async Task ApplyPreset(MideVikPresetController preset)
    {
        // IsPreviewing belongs to each preset, so previewing one does not clear another.
        if (!preset.IsPreviewing)
        {
            preset.IsPreviewing = true;
            return;
        }

        preset.IsPreviewing = false;
        // A copy is bounded and written, leaving the preset's stored values untouched.
        var pressure = new PressureModel(MyDevice) { LeftValue = preset.Pressure.LeftValue, RightValue = preset.Pressure.RightValue };
        pressure.ConfirmMinMax();
        if (!await MyDevice.WriteSetPoint(pressure))
        {
            await DisplayAlert("", "Error applying preset.", "OK");
            return;
        }
        // A preset is marked active only after the device accepts the write, and all the others
        // are cleared.
        foreach (var other in new[] { MyDevice.PresetOne, MyDevice.PresetTwo, MyDevice.PresetThree })
            other.IsActivePreset = other == preset;
        UpdatePresetColors();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    Task PresetOneLongPress() => StorePreset(MyDevice.PresetOne);

    [RelayCommand(AllowConcurrentExecutions = false)]
    Task PresetTwoLongPress() => StorePreset(MyDevice.PresetTwo);

    /// <summary>
    /// Stores the current set point into the preset.
    /// </summary>
    async Task StorePreset(MideVikPresetController preset)
    {
        // Copies the current set point so the preset does not share the device's SetPoint object.
        var pressure = new PressureModel(MyDevice) { LeftValue = MyDevice.SetPoint.LeftValue, RightValue = MyDevice.SetPoint.RightValue };
        if (!await preset.SetFromPressureModel(pressure))
            await DisplayAlert("", "Error saving preset.", "OK");
    }

    [RelayCommand]
    void EditPresetOne() => EditPreset(MyDevice.PresetOne, AppPreferences.PresetOneName);

    [RelayCommand]
    void EditPresetTwo() => EditPreset(MyDevice.PresetTwo, AppPreferences.PresetTwoName);

    /// <summary>
    /// Opens the edit panel on the preset's stored name and values.
    /// </summary>
    void EditPreset(MideVikPresetController preset, string name)
    {
        editingPreset = preset;
        EditPresetName = name;
        // A value of zero is shown as an empty field rather than 0.
        EditPresetLeftValue = editingPreset.Pressure.LeftValue == 0 ? "" : Util.PressurePsiToDisplayValue(editingPreset.Pressure.LeftValue, AppPreferences.PressureUnits);
        EditPresetRightValue = editingPreset.Pressure.RightValue == 0 ? "" : Util.PressurePsiToDisplayValue(editingPreset.Pressure.RightValue, AppPreferences.PressureUnits);
        EditPresetUnits = AppPreferences.PressureUnitsDisplayValue;
        IsPresetEditVisible = true;
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task SavePreset()
    {
        // SetFromDisplayValue receives the raw typed text; on failure the panel stays open with
        // the input kept.
        if (!await editingPreset.SetFromDisplayValue(EditPresetLeftValue, EditPresetRightValue, EditPresetName))
        {
            await DisplayAlert("", "Error saving preset.", "OK");
            return;
        }
        IsPresetEditVisible = false;
    }

    [RelayCommand]
    void CancelPreset()
    {
        IsPresetEditVisible = false;
    }

    void UpdatePresetColors()
    {
        var active = (Color)Application.Current.Resources["BrandColor"];
        // Presets one and two get the brand colour when active and a transparent background
        // otherwise.
        PresetOneBackgroundColor = MyDevice.PresetOne.IsActivePreset ? active : Colors.Transparent;
        PresetTwoBackgroundColor = MyDevice.PresetTwo.IsActivePreset ? active : Colors.Transparent;
    }

    // Inflate and deflate: a press starts moving the set point, the release stops it.
    public void LeftInflateButton_Pressed(object sender, EventArgs e) => StartHolding(StepPsi, 0);
    public void LeftInflateButton_Released(object sender, EventArgs e) => StopHolding();
    public void LeftDeflateButton_Pressed(object sender, EventArgs e) => StartHolding(-StepPsi, 0);
    public void LeftDeflateButton_Released(object sender, EventArgs e) => StopHolding();
    public void AllInflateButton_Pressed(object sender, EventArgs e) => StartHolding(StepPsi, StepPsi);
    public void AllInflateButton_Released(object sender, EventArgs e) => StopHolding();
    public void AllDeflateButton_Pressed(object sender, EventArgs e) => StartHolding(-StepPsi, -StepPsi);
    public void AllDeflateButton_Released(object sender, EventArgs e) => StopHolding();
    public void RightInflateButton_Pressed(object sender, EventArgs e) => StartHolding(0, StepPsi);
    public void RightInflateButton_Released(object sender, EventArgs e) => StopHolding();
    public void RightDeflateButton_Pressed(object sender, EventArgs e) => StartHolding(0, -StepPsi);
    public void RightDeflateButton_Released(object sender, EventArgs e) => StopHolding();

    void StartHolding(double leftStep, double rightStep)
    {
        // A new press first cancels any earlier loop, so two buttons never step at the same time.
        StopHolding();
        holdCancellationTokenSource = new CancellationTokenSource();
        // The loop runs unawaited; its own catch absorbs the cancellation.
        _ = HoldAsync(leftStep, rightStep, holdCancellationTokenSource.Token);
    }

    void StopHolding()
    {
        // Cancelling also interrupts the pending Task.Delay, which then throws
        // TaskCanceledException inside HoldAsync.
        holdCancellationTokenSource?.Cancel();
        holdCancellationTokenSource = null;
    }

    /// <summary>
    /// Steps the set point within the device's range until the button is released.
    /// </summary>
    async Task HoldAsync(double leftStep, double rightStep, CancellationToken token)
    {
        try
        {
            // The loop also ends by itself on disconnection or on the first rejected write.
            while (!token.IsCancellationRequested && MyDevice.IsConnected())
            {
                // Steps from the device's stored set point, which WriteSetPoint updates after each
                // accepted write; example: left 30 with a step of 1 writes 31, then 32 after the
                // next interval.
                var pressure = new PressureModel(MyDevice) { LeftValue = MyDevice.SetPoint.LeftValue + leftStep, RightValue = MyDevice.SetPoint.RightValue + rightStep };
                pressure.ConfirmMinMax();
                if (!await MyDevice.WriteSetPoint(pressure))
                    return;
                // Waiting on the token lets a release end the loop partway through an interval.
                await Task.Delay(StepIntervalMs, token);
            }
        }
        catch (TaskCanceledException)
        {
            // Released.
        }
    }
}
