/*
 * Main page tests on the simulated manifold. They cover the set point display, the controls being
 * disabled while not connected, holding the inflate and deflate buttons, previewing, applying and
 * storing presets, and editing a preset's name and values. ConnectWith puts the set point and
 * preset one on the manifold before a fresh connect, so each test starts from known values that
 * the app has read.
 */
using MideVik.Utils;
using Xunit;

namespace MideVik.Tests;

public class MainPageTests : AppTest
{
    public MainPageTests(AppFixture app) : base(app) { }

    /// <summary>Puts the values on the manifold, then connects so the app reads them.</summary>
    async Task ConnectWith((double, double) setPoint, (double, double) presetOne)
    {
        App.Manifold.SetPointPsi = setPoint;
        App.Manifold.SetPresetPsi(1, presetOne.Item1, presetOne.Item2);
        await Disconnect();
        await Home();
        await ConnectManifold();
        // The preset tile showing the new values tells that the app has read them.
        await WaitFor($"{presetOne.Item1} psi | | | {presetOne.Item2} psi");
    }

    [Fact]
    public async Task TheSetPointShowsWhileConnectedAndTheControlsAreDisabledWithout()
    {
        await ConnectWith((85, 90), (60, 60));
        var screen = await WaitFor("85\npsi\n90\npsi");
        Assert.DoesNotContain("(disabled)", screen);

        await OpenDeviceList();
        await Do("tap " + App.Manifold.Name + " | Connected");
        await WaitUntil(() => !MideVik.Services.BleManager.sharedInstance.ConnectedDevice.IsConnected());
        await Home();
        screen = await WaitFor("Not connected");
        // Without a connection, the inflate button and the preset tile are marked disabled.
        Assert.Contains("[3] <arrow_up> (press and release) (disabled)", screen);
        Assert.Contains("| 60 psi | | | 60 psi (disabled)", screen);
    }

    [Fact]
    public async Task HoldingInflateMovesThatSideUntilReleasedAndStopsAtTheDeviceMaximum()
    {
        await ConnectWith((146, 80), (60, 60));
        // Starting from 146 psi, a held inflate climbs to 150 and stays there through a further
        // 600 ms, while the right side stays at 80.
        await Do("press 3");
        await WaitFor("[3] <arrow_up_pressed>");
        await WaitUntil(() => App.Manifold.SetPointPsi.Left == 150);
        await Task.Delay(600);
        await Do("release 3");
        await WaitFor("[3] <arrow_up> ");
        Assert.Equal((150d, 80d), App.Manifold.SetPointPsi);
        Assert.Contains("150\npsi\n80\npsi", await Screen());

        // Button 6 lowers both sides while held. The set point taken after release must not move
        // over the next 500 ms.
        await Do("press 6");
        await Task.Delay(500);
        await Do("release 6");
        await Task.Delay(500);
        var afterRelease = App.Manifold.SetPointPsi;
        Assert.True(afterRelease.Left < 150 && afterRelease.Right < 80);
        await Task.Delay(500);
        Assert.Equal(afterRelease, App.Manifold.SetPointPsi);
    }

    [Fact]
    public async Task APresetTapPreviewsASecondAppliesItAndALongPressStoresTheSetPoint()
    {
        await ConnectWith((80, 80), (60, 65));
        // The first tap only previews the preset and leaves the set point at 80/80. The second tap
        // sends 60/65 to the manifold.
        await Do("tap preset_");
        await WaitFor("Tap again to apply | 60 psi | | | 65 psi");
        Assert.Equal((80d, 80d), App.Manifold.SetPointPsi);
        await Do("tap preset_");
        await WaitFor("preset_active |");
        Assert.Equal((60d, 65d), App.Manifold.SetPointPsi);

        App.Manifold.SetPointPsi = (90, 95);
        await WaitFor("90\npsi\n95\npsi");
        // A long press stores the current 90/95 set point into preset one.
        await Do("hold preset_");
        await WaitFor("90 psi | | | 95 psi");
        Assert.Equal((90d, 95d), App.Manifold.GetPresetPsi(1));
    }

    [Fact]
    public async Task TheSecondPresetIsAppliedStoredAndEditedFromItsOwnTile()
    {
        App.Manifold.SetPresetPsi(2, 70, 72);
        // This names preset two. The finally block resets the name to empty so other tests see the
        // default.
        AppPreferences.PresetTwoName = "Two";
        try
        {
            await ConnectWith((80, 80), (60, 60));
            await Do("tap preset_inactive | Two | 70 psi");
            await Do("tap preset_inactive | Tap again to apply");
            await WaitFor("preset_active | Two");
            Assert.Equal((70d, 72d), App.Manifold.SetPointPsi);

            App.Manifold.SetPointPsi = (90, 95);
            await WaitFor("90\npsi\n95\npsi");
            await Do("hold preset_active | Two");
            await WaitFor("Two | 90 psi | | | 95 psi");
            Assert.Equal((90d, 95d), App.Manifold.GetPresetPsi(2));

            // Tapping the name opens the editor. Only Left changes, so the stored preset becomes
            // 50/95.
            await Do("tap Two");
            await Do("type Left = 50");
            await Do("tap Save");
            await WaitFor("Two | 50 psi | | | 95 psi");
            Assert.Equal((50d, 95d), App.Manifold.GetPresetPsi(2));
        }
        finally
        {
            AppPreferences.PresetTwoName = "";
        }
    }

    [Fact]
    public async Task EditingAPresetWritesItsValuesAndKeepsItsName()
    {
        await ConnectWith((80, 80), (60, 60));
        await Do("tap Click gear to edit");
        // The fields cap the name at 20 characters and Left at 3 digits, so 1234 becomes 123. With
        // these entries, and Right holding 7x, the save is refused and the manifold stays at
        // 60/60.
        await Do("type Preset name = A name much longer than twenty");
        await Do("type Left = 1234");
        await Do("type Right = 7x");
        var screen = await Screen();
        Assert.Contains("[A name much longer t] Preset name\n20 / 20", screen);
        Assert.Contains("[123] Left\n3 / 3", screen);

        await Do("tap Save");
        await WaitFor("*** Error saving preset.");
        await Do("ok");
        Assert.Equal((60d, 60d), App.Manifold.GetPresetPsi(1));

        await Do("type Preset name = Street");
        await Do("type Left = 70");
        await Do("type Right = 75");
        await Do("tap Save");
        await WaitFor("preset_inactive | Street | 70 psi | | | 75 psi");
        Assert.Equal((70d, 75d), App.Manifold.GetPresetPsi(1));
        Assert.Equal("Street", AppPreferences.PresetOneName);

        // Without a connection the values are kept by the app alone.
        await Do("tap Street");
        // With the link dropped, the saved 50 shows on the tile while the manifold keeps 70/75.
        App.Manifold.DropLink();
        await WaitFor("Not connected");
        await Do("type Left = 50");
        await Do("tap Save");
        await WaitFor("50 psi | | | 75 psi");
        Assert.Equal((70d, 75d), App.Manifold.GetPresetPsi(1));
    }
}
