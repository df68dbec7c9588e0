/*
 * Firmware page tests that flash the simulated manifold and remote from a local copy of the
 * firmware bucket. Tests that break the bucket put a changed temporary copy in App.BucketFolder,
 * and others set device faults. Each test that changes these calls RestoreDevices in finally,
 * putting the manifold back to 1.2/1.0, the remote to 2.0/1.0 and the original bucket in place.
 * ManifoldUntouched is the check that a failed update left the manifold as RestoreDevices set it.
 */
using Xunit;

namespace MideVik.Tests;

/// <summary>The firmware page: checking the versions and updating the manifold and the remote from the bucket.</summary>
public class FirmwareTests : AppTest
{
    /// <summary>
    /// These are the page's messages. Failed is followed by the reason the update gave.
    /// </summary>
    const string Complete = "*** Firmware update complete.";
    const string Failed = "*** Error Firmware update failed: ";

    public FirmwareTests(AppFixture app) : base(app) { }

    async Task<string> OpenFirmwarePage()
    {
        await Do("tap Settings");
        await Do("tap Firmware Update");
        // This text ends the version block checked in ThePageShowsTheDeviceAndBucketVersions, so
        // the versions are on the screen once it appears.
        return await WaitFor("Keep the phone close");
    }

    /// <summary>A copy of the bucket, changed by the test.</summary>
    static string Bucket(Action<string> change)
    {
        // The copy goes into a fresh temporary folder whose name starts with midevik-bucket-, the
        // prefix RestoreDevices looks for before deleting.
        string folder = Directory.CreateTempSubdirectory("midevik-bucket-").FullName;
        foreach (var file in Directory.GetFiles(AppFixture.FirmwareFolder))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        change(folder);
        return folder;
    }

    void RestoreDevices()
    {
        App.Manifold.CorruptRow = null;
        App.Manifold.AppVersion = (1, 2);
        App.Manifold.BootloaderVersion = (1, 0);
        App.Remote.AppVersion = (2, 0);
        App.Remote.BootloaderVersion = (1, 0);
        // Only folders made by Bucket are deleted, so the fixture's own firmware folder is kept. A
        // null BucketFolder skips the delete.
        if (App.BucketFolder?.Contains("midevik-bucket-") == true)
            Directory.Delete(App.BucketFolder, true);
        App.BucketFolder = AppFixture.FirmwareFolder;
    }

    /// <summary>
    /// True when the manifold is still connected, running its application, and at the versions
    /// RestoreDevices sets.
    /// </summary>
    bool ManifoldUntouched => App.Manifold.IsConnected && !App.Manifold.IsBootloaderMode
        && App.Manifold.AppVersion == (1, 2) && App.Manifold.BootloaderVersion == (1, 0);

    [Fact]
    public async Task ThePageShowsTheDeviceAndBucketVersions()
    {
        await ConnectManifold();
        var screen = await OpenFirmwarePage();
        // The device has bootloader 1.0 and application 1.2. The bucket offers 1.1 and 1.3, and
        // the application's important priority comes with the closing warning.
        Assert.Contains("Manifold\nCurrent Versions:\nBootloader Version:\n1.0\nApplication Version:\n1.2\n"
            + "Available Versions:\nBootloader Version:\n1.1\nBootloader Update Priority:\nnormal\n"
            + "Application Version:\n1.3\nApplication Update Priority:\nimportant\n"
            + "Manifold application 1.3 (test image).\nManifold bootloader 1.1 (test image).\n"
            + "This update is important. Keep the phone close", screen);
    }

    [Fact]
    public async Task StartFlashesTheManifoldBootloaderFirstThenItsApplication()
    {
        await ConnectManifold();
        await OpenFirmwarePage();
        try
        {
            await Do("tap Start");
            await WaitFor("Rebooting manifold");
            await Do("back");
            Assert.Contains("=== FirmwarePage ===", await Screen());
            // The bootloader reaches 1.1 while the application is still 1.2, which shows the
            // order: bootloader first, then application.
            await WaitUntil(() => App.Manifold.BootloaderVersion == (1, 1), 30);
            Assert.True(App.Manifold.AppVersion == (1, 2));
            var screen = await WaitFor(Complete, 60);
            Assert.Contains("Bootloader Version:\n1.1\nApplication Version:\n1.3\n", screen);
            Assert.True(App.Manifold.AppVersion == (1, 3) && App.Manifold.ApplicationValid && !App.Manifold.IsBootloaderMode);
        }
        finally
        {
            RestoreDevices();
        }
    }

    [Fact]
    public async Task ARemoteConnectedFromThePageIsFlashed()
    {
        await OpenFirmwarePage();
        try
        {
            await Do("tap Connect To A Remote");
            await WaitFor(App.Remote.Name + " | Tap to connect");
            await Do("tap " + App.Remote.Name);
            await WaitFor("Remote\nCurrent Versions:\nBootloader Version:\n1.0\nApplication Version:\n2.0\n");
            await Do("tap Start");
            await WaitFor(Complete, 60);
            Assert.True(App.Remote.AppVersion == (2, 1) && App.Remote.BootloaderVersion == (1, 1));
        }
        finally
        {
            RestoreDevices();
            // The remote was connected from the page, so the test ends by going home and
            // connecting the manifold again. ConnectManifold skips this if the manifold is already
            // connected.
            await Home();
            await ConnectManifold();
        }
    }

    [Fact]
    public async Task ACancelAfterTheBootloaderIsFlashedIsReportedAsAFailure()
    {
        await ConnectManifold();
        var manifest = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(AppFixture.FirmwareFolder, "manifest.json")));
        var cancel = new CancellationTokenSource();
        var statuses = new List<string>();
        // The progress callbacks may run on another thread than the one reading statuses, so both
        // sides take the lock.
        var progress = new Progress<MideVik.Firmware.FirmwareProgress>(p =>
        {
            lock (statuses)
                statuses.Add(p.Status);
            // The bootloader is flashed and the device reboots: the application write is next.
            if (p.Status == "Rebooting")
                cancel.Cancel();
        });
        try
        {
            // CleanUp runs even when UpdateFirmware throws on the cancel.
            await await Phone.OnMain(async () =>
            {
                var programmer = new MideVik.Firmware.OtaProgrammer();
                try
                {
                    await programmer.UpdateFirmware(manifest, true, false, progress, cancel);
                }
                finally
                {
                    programmer.CleanUp();
                }
            });
            // A cancel after Rebooting must end in Failed, not Complete, with the new bootloader
            // in place and the application still at 1.2.
            await WaitUntil(() => { lock (statuses) return statuses[^1] is "Failed" or "Complete"; });
            Assert.Equal("Failed", statuses[^1]);
            Assert.True(App.Manifold.BootloaderVersion == (1, 1) && App.Manifold.AppVersion == (1, 2));
        }
        finally
        {
            RestoreDevices();
        }
    }

    [Fact]
    public async Task AnUnreachableBucketOrAMissingImageIsReportedAndNothingIsFlashed()
    {
        await ConnectManifold();
        try
        {
            App.BucketFolder = null;
            await Do("tap Settings");
            await Do("tap Firmware Update");
            var screen = await WaitFor("*** Error Unable to download firmware information.");
            Assert.Contains("Firmware information could not be downloaded.", screen);

            // This copy lacks the manifold application image, so the failure comes only when Start
            // downloads it. Going home first makes the page open again with this bucket.
            App.BucketFolder = Bucket(folder => File.Delete(Path.Combine(folder, "manifold-app-1.3.cyacd")));
            await Home();
            await OpenFirmwarePage();
            await Do("tap Start");
            await WaitFor(Failed + "Error downloading application firmware.");
            Assert.True(ManifoldUntouched);
        }
        finally
        {
            RestoreDevices();
        }
    }

    [Fact]
    public async Task AnImageWithABadRowChecksumIsRefusedBeforeTheDeviceIsTouched()
    {
        await ConnectManifold();
        try
        {
            App.BucketFolder = Bucket(folder =>
            {
                string path = Path.Combine(folder, "manifold-app-1.3.cyacd");
                var lines = File.ReadAllLines(path);
                // The last two hex digits of the third line are replaced with a different byte, so
                // the row no longer checks out. For example, a line ending in 00 gets 01, and any
                // other ending gets 00.
                lines[2] = lines[2][..^2] + (lines[2].EndsWith("00") ? "01" : "00");
                File.WriteAllLines(path, lines);
            });
            await OpenFirmwarePage();
            await Do("tap Start");
            await WaitFor(Failed + "Error parsing firmware: failed checksum");
            Assert.True(ManifoldUntouched);
        }
        finally
        {
            RestoreDevices();
        }
    }

    [Fact]
    public async Task ARowTheDeviceDoesNotVerifyStopsTheUpdateWithItsError()
    {
        await ConnectManifold();
        // The bootloader is set to the bucket's 1.1, and CorruptRow makes the device fail to
        // verify row 2.
        App.Manifold.BootloaderVersion = (1, 1);
        App.Manifold.CorruptRow = 2;
        try
        {
            await OpenFirmwarePage();
            await Do("tap Start");
            await WaitFor(Failed + "Row checksum failed.", 60);
            // The failed write leaves the manifold in its bootloader with no valid application.
            Assert.True(App.Manifold.IsBootloaderMode && !App.Manifold.ApplicationValid);

            // Started again, the update goes on from the bootloader and leaves the manifold running.
            App.Manifold.CorruptRow = null;
            await Do("ok");
            await WaitFor("(Start)\n");
            await Do("tap Start");
            await WaitFor(Complete, 60);
            Assert.True(App.Manifold.AppVersion == (1, 3) && !App.Manifold.IsBootloaderMode);
        }
        finally
        {
            RestoreDevices();
        }
    }
}
