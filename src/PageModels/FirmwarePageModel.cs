/*
 * Drives the firmware page. On appearing it re-reads the connected device when that device is the
 * kind the page updates, downloads and parses the manifest, and fills in the offered versions,
 * priorities, notes and warning. Start hands the parsed manifest, the includeBootloader decision
 * and IsRemote to OtaProgrammer, mirrors its progress reports into Status and Progress, and then
 * re-reads the device. Start does nothing until OnAppearingAsync has parsed a manifest, and Back
 * is ignored while programming runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;
using MideVik.Firmware;
using MideVik.Pages;
using MideVik.Services;
using MideVik.Utils;

namespace MideVik.PageModels;

/// <summary>
/// Compares the connected device's firmware with the bucket's manifest and runs the update.
/// IsRemote picks the remote's entries instead of the manifold's.
/// </summary>
[QueryProperty(nameof(IsRemote), nameof(IsRemote))]
public partial class FirmwarePageModel : BasePageModel
{
    const string ManifestKey = "manifest.json";

    /// <summary>
    /// Set only after a successful download and parse; Start treats null as nothing to install.
    /// </summary>
    JObject manifest;
    /// <summary>
    /// Whether the offered bootloader is newer than the installed one; it is decided when the
    /// manifest loads and again after each update, since an update can change the installed
    /// bootloader version.
    /// </summary>
    bool includeBootloader;

    [ObservableProperty]
    private bool _isRemote;
    [ObservableProperty]
    private bool _haveVersion;
    [ObservableProperty]
    private string _newBootloaderVersion;
    [ObservableProperty]
    private string _bootloadPriority;
    [ObservableProperty]
    private string _newVersion;
    [ObservableProperty]
    private string _priority;
    [ObservableProperty]
    private string _releaseNotes;
    [ObservableProperty]
    private string _warningText;
    [ObservableProperty]
    private bool _isRemoteConnectVisible;
    [ObservableProperty]
    private bool _isProgrammingFirmware;
    [ObservableProperty]
    private double _progress;

    public override async Task OnAppearingAsync()
    {
        TitleString = IsRemote ? "Remote" : "Manifold";
        IsRemoteConnectVisible = !IsRemote;
        // The device is read only when it is connected and is the kind this page updates;
        // otherwise the comparisons below use whatever versions MyDevice last held.
        HaveVersion = MyDevice.IsConnected() && MyDevice.IsRemote == IsRemote;

        Status = "Checking for updates";
        IsBusy = true;
        if (HaveVersion && !await MyDevice.UpdateDevice())
            await DisplayAlert("", "Error downloading device settings.", "OK");

        // A null or empty path means the download failed; the busy state is cleared before either
        // branch.
        string manifestPath = await new AwsService().DownloadFile(ManifestKey, 30);
        IsBusy = false;
        if (string.IsNullOrEmpty(manifestPath))
        {
            WarningText = "Firmware information could not be downloaded. Check your internet connection.";
            await DisplayAlert("Error", "Unable to download firmware information.", "OK");
            return;
        }

        manifest = JObject.Parse(await File.ReadAllTextAsync(manifestPath));
        JObject application = manifest.Value<JObject>(IsRemote ? "remote" : "manifold");
        JObject bootloader = manifest.Value<JObject>(IsRemote ? "remoteBootloader" : "manifoldBootloader");
        NewVersion = application.Value<string>("version");
        Priority = application.Value<string>("priority");
        NewBootloaderVersion = bootloader.Value<string>("version");
        BootloadPriority = bootloader.Value<string>("priority");
        ReleaseNotes = application.Value<string>("notes") + Environment.NewLine + bootloader.Value<string>("notes");
        // Example: offered 2.1 against installed 2.0 includes the bootloader; an empty installed
        // version fails to parse and also includes it.
        includeBootloader = IsNewer(NewBootloaderVersion, MyDevice.BootloaderVersion);

        // The bootloader's priority counts only when the bootloader will be written; otherwise an
        // empty string is passed in its place.
        var priority = UpdatePriority.CheckPriority(Priority, includeBootloader ? BootloadPriority : "");
        WarningText = (priority.IsCritical() ? "This update is critical. "
                : priority.IsImportant() ? "This update is important. "
                : "")
            + "Keep the phone close to the device and stay on this page until the update is complete.";
    }

    /// <summary>
    /// True when the offered version is above the installed one, or nothing is known installed.
    /// </summary>
    static bool IsNewer(string offered, string installed)
    {
        // Version.TryParse needs at least major.minor, so "2.0" parses while "" and "2" do not; an
        // unparsable offered version against a parsable installed one yields false.
        return !Version.TryParse(installed, out var current) || (Version.TryParse(offered, out var next) && next > current);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task Start()
    {
        if (manifest == null)
            return;
        // The programmer writes to whatever is connected, so the device kind must match the page's
        // IsRemote.
        if (!MyDevice.IsConnected() || MyDevice.IsRemote != IsRemote)
        {
            await DisplayAlert("", IsRemote ? "Please connect to a remote first." : "Please connect to a manifold first.", "OK");
            return;
        }

        var programmer = new OtaProgrammer();
        IsProgrammingFirmware = true;
        try
        {
            var progress = new Progress<FirmwareProgress>(p =>
            {
                Status = p.Status;
                Progress = p.Progress;
            });
            await programmer.UpdateFirmware(manifest, includeBootloader, IsRemote, progress, new CancellationTokenSource());
            // A remote is not read again here, so for a remote the recomputation below uses its
            // earlier bootloader version.
            if (!IsRemote)
                await MyDevice.UpdateDevice();
            includeBootloader = IsNewer(NewBootloaderVersion, MyDevice.BootloaderVersion);
            // Success is judged from the last Status text set by the progress reports, not from a
            // return value.
            await DisplayAlert("", Status == "Failed" ? "Firmware update failed." : "Firmware update complete.", "OK");
        }
        catch (Exception ex)
        {
            Logger.Error("UpdateFirmware", ex);
            await DisplayAlert("Error", "Firmware update failed: " + ex.Message, "OK");
        }
        finally
        {
            // Runs after success, failure or an exception, and clears IsProgrammingFirmware, which
            // MainPageModel checks so it skips its own device read on reconnect.
            programmer.CleanUp();
            IsProgrammingFirmware = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task Remote()
    {
        // Opens the device list, passing IsRemote=True as a query parameter.
        await Shell.Current.GoToAsync($"{nameof(DeviceListPage)}?IsRemote={true}");
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task Back()
    {
        // While programming runs, navigation back is ignored, so the page and its progress stay
        // up.
        if (!IsProgrammingFirmware)
            await Shell.Current.GoToAsync("..");
    }
}
