/*
 * Settings tests covering the menu and its back buttons, pressure units and screen lock saved to
 * AppPreferences and applied, the About page's versions and links, and Help. Tests that change a
 * preference set it back in finally, because the app and its preferences are shared with the other
 * tests.
 */
using System.IO.Compression;
using MideVik.Interfaces;
using MideVik.Utils;
using Xunit;

namespace MideVik.Tests;

public class SettingsTests : AppTest
{
    public SettingsTests(AppFixture app) : base(app) { }

    /// <summary>
    /// The label tapped to go back from a page.
    /// </summary>
    const string BackButton = "U+E314";

    [Fact]
    public async Task TheMenuOpensEachPageAndEachBackButtonReturns()
    {
        await Disconnect();
        await Do("tap Settings");
        foreach (var (item, page) in new[] { ("Devices", "DeviceListPage"), ("Firmware Update", "FirmwarePage"), ("Troubleshoot", "TroubleshootPage"),
            ("Settings", "SettingsPage"), ("About", "AboutPage"), ("Help", "WebViewPage") })
        {
            await Do("tap " + item);
            await WaitFor($"=== {page} ===");
            // Any dialogs a page opens are dismissed before its back button is tapped.
            while (Phone.TopDialog != null)
                await Do("ok");
            await Do("tap " + BackButton);
            await WaitFor("=== SettingsMenuPage ===");
        }
        await Do("tap " + BackButton);
        await WaitFor("=== MainPage ===");
    }

    [Fact]
    public async Task PressureUnitsAreSavedAndEveryPressureShowsInThem()
    {
        App.Manifold.SetPointPsi = (80, 80);
        App.Manifold.SetPresetPsi(1, 60, 60);
        await Disconnect();
        await ConnectManifold();
        try
        {
            await Do("tap Settings");
            await Do("tap Settings");
            await Do("tap Pressure units");
            // Cancel leaves the unit at psi; only Save stores bar.
            await Do("tap bar");
            await Do("tap Cancel");
            await WaitFor("Pressure units | psi");
            Assert.Equal(PressureUnitTypes.Psi, AppPreferences.PressureUnits);

            await Do("tap Pressure units");
            await Do("tap bar");
            await Do("tap Save");
            await WaitFor("Pressure units | bar");
            await Home();
            // At about 0.0689 bar per psi, 80 psi shows as 5.5 bar and 60 psi as 4.1 bar.
            await WaitFor("5.5\nbar\n5.5\nbar");
            await WaitFor("| 4.1 bar | | | 4.1 bar");

            // Preset values are entered in the chosen units too.
            await Do("tap 10");
            Assert.Contains("[4.1] Left", await Screen());
            // 5.5 bar is about 79.8 psi and the manifold gets 79, which shows as 5.4 bar. The
            // right field's 4.1 bar is saved as well and comes back as 59.
            await Do("type Left = 5.5");
            await Do("tap Save");
            await WaitFor("| 5.4 bar | | | 4.1 bar");
            Assert.Equal((79d, 59d), App.Manifold.GetPresetPsi(1));
        }
        finally
        {
            AppPreferences.PressureUnits = PressureUnitTypes.Psi;
        }
    }

    [Fact]
    public async Task TheScreenLockIsSavedAndApplied()
    {
        try
        {
            await Do("tap Settings");
            await Do("tap Settings");
            await Do("tap Screen lock");
            await Do("tap Landscape");
            await Do("tap Save");
            await WaitFor("Screen lock | Landscape");
            Assert.Equal(Rotation.LandscapeLock, AppPreferences.ScreenLock);
            // Saving Landscape stores LandscapeLock and requests landscape orientation on the
            // activity. The finally block resets both, setting the orientation on the main thread.
            Assert.Equal(Android.Content.PM.ScreenOrientation.Landscape, Phone.Activity.RequestedOrientation);
            await WaitFor("(screen locked: Landscape)");
        }
        finally
        {
            AppPreferences.ScreenLock = Rotation.Enabled;
            await Phone.OnMain(() => Phone.Activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Sensor);
        }
    }

    [Fact]
    public async Task AboutShowsTheVersionsAndItsLinksOpenTheWebPageTheDialerAndTheMail()
    {
        await ConnectManifold();
        await Do("tap Settings");
        await Do("tap About");
        var (app, boot) = (App.Manifold.AppVersion, App.Manifold.BootloaderVersion);
        var screen = await WaitFor($"Bootloader revision: {boot.Major}.{boot.Minor}");
        Assert.Contains($"Copyright {DateTime.Now.Year}", screen);
        Assert.Contains("Version 1.0.0", screen);
        Assert.Contains($"Firmware revision: {app.Major}.{app.Minor}", screen);

        await Do("tap www.vendor-site.example");
        await WaitFor("web page: https://www.vendor.example/support/");
        await Do("tap " + BackButton);
        await WaitFor("=== AboutPage ===");

        // The dialer receives only digits, with a leading 1 before the area code.
        await Do("tap (800) 555-0100");
        await WaitUntil(() => Phone.Dialer.LastNumber == "18005550100");

        await Task.Delay(1100);
        await Do("tap Mail log");
        // The mail must carry one attachment, a zip holding at least one non-empty log file.
        await WaitUntil(() => Phone.Email.LastMessage?.Attachments?.Count == 1);
        using var zip = ZipFile.OpenRead(Phone.Email.LastMessage.Attachments[0].FullPath);
        Assert.Contains(zip.Entries, e => e.Name.EndsWith(".log") && e.Length > 0);
    }

    [Fact]
    public async Task HelpOpensTheProductHelpPage()
    {
        await Do("tap Help");
        await WaitFor("web page: https://www.vendor.example/products/compressor-systems/midevik/");
    }
}
