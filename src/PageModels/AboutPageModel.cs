using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel.Communication;
using MideVik.Utils;

namespace MideVik.PageModels;

public partial class AboutPageModel : BasePageModel
{
    string copyright;
    string appVersion;
    string firmwareVersion;
    string bootloaderVersion;

    enum MenuItemIds
    {
        Psi,
        Bar,
        ScreenLock,
    };

    public override async Task OnAppearingAsync()
    {
        TitleString = "About";
        // The year comes from the local clock each time the page appears.
        Copyright = $"Copyright {DateTime.Now.Year}";
        AppVersion = Utils.AppVersion.DisplayValue();

        // Cached revisions fill the labels at once, even with no device connected.
        FirmwareVersion = "Firmware revision: " + MyDevice.FirmwareVersion;
        BootloaderVersion = "Bootloader revision: " + MyDevice.BootloaderVersion;

        if (MyDevice.IsConnected())
        {
            // On failure an alert is shown, but the revisions below are still re-read from
            // whatever the device object holds.
            if (!await MyDevice.UpdateDevice())
                await DisplayAlert("", "Error downloading device settings.", "OK");

            FirmwareVersion = "Firmware revision: " + MyDevice.FirmwareVersion;
            BootloaderVersion = "Bootloader revision: " + MyDevice.BootloaderVersion;

            IsBusy = false;
        }

        await base.OnAppearingAsync();
    }

    /// <summary>
    /// SetProperty raises change notification only when the value differs, which updates the bound
    /// labels.
    /// </summary>
    public string Copyright{ get => copyright; set => SetProperty(ref copyright, value); }

    public string AppVersion { get => appVersion;  set => SetProperty(ref appVersion,value); }
    public string FirmwareVersion { get => firmwareVersion; set => SetProperty(ref firmwareVersion, value); }
    public string BootloaderVersion { get => bootloaderVersion; set => SetProperty(ref bootloaderVersion, value); }


    /// <summary>
    /// Disallowing concurrent runs keeps repeated taps from stacking navigations.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task Back()
    {
        await Shell.Current.GoToAsync("..");
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task Website()
    {
        // The address reaches WebViewPage under the "WebSource" navigation parameter key.
        var navigationParameters = new Dictionary<string, object>()
        {
            {"WebSource" , "https://www.vendor.example/support/"},
        };
        await Shell.Current.GoToAsync("WebViewPage", navigationParameters);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    async Task Phone()
    {
        if (!Util.RequestNavigationAccess())
            return;

        try
        {
            PhoneDialer.Open("18005550100");
        }
        catch (Exception ex)
        {
            // Shows the full exception text, stack trace included.
            await DisplayAlert("Error", ex.ToString(), "OK");
        }
    }
    public Command MailLogButton
    {
        get
        {
            // A new Command is built on every read of this property.
            return new Command(async () =>
            {
                if (!Util.RequestNavigationAccess())
                    return;

                try
                {
                    // A null or empty BLE name becomes "Unknown" in the subject.
                    string deviceName = string.IsNullOrEmpty(MyDevice.BleName) ? "Unknown" : MyDevice.BleName;

                    EmailMessage message = new()
                    {
                        Subject = $"MideVik {deviceName} app log file",
                        Body = "MideVik log file",
                        To = [ "MideVikLogs@vendor.example" ]
                    };

                    // When no zip is returned, the email is still composed, only without an
                    // attachment.
                    MemoryStream zipStream = await Logger.LogFiles();
                    if (zipStream != null)
                    {
                        // FileMode.Create overwrites any earlier logs.zip, and the using block
                        // closes the file before it is attached.
                        string logFilePath = Path.Combine(FileSystem.AppDataDirectory, "logs.zip");
                        using (var fileStream = new FileStream(logFilePath, FileMode.Create, FileAccess.Write))
                        {
                            zipStream.WriteTo(fileStream);
                        }
                        message.Attachments?.Add(new EmailAttachment(logFilePath));
                    }

                    await Email.ComposeAsync(message);
                }
                catch (FeatureNotSupportedException notSupported)
                {
                    await DisplayAlert("Error", notSupported.Message, "OK");
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Error", ex.Message, "OK");
                }
            });
        }
    }
}
