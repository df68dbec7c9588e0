/*
 * Connection tests against the simulated manifold, run through the app's text screen and its BLE
 * services: connecting and dropping from the device list, cancelling a connect, a refused pairing,
 * two overlapping queries, and what phone sleep and resume do to the link. The AppTest constructor
 * brings each test back to the main page. Because the fixture and its devices are shared across
 * the collection, each test first puts them into the state it needs.
 */
using MideVik.Helpers;
using MideVik.Interfaces;
using MideVik.Models;
using MideVik.PageModels;
using MideVik.Services;
using Stubs.Devices;
using Xunit;

namespace MideVik.Tests;

public class ConnectionTests : AppTest
{
    public ConnectionTests(AppFixture app) : base(app) { }

    /// <summary>
    /// Resolved from the app's service container on each use; its CommStatsModel() supplies the
    /// connection state and counters that the tests check.
    /// </summary>
    static IBleService Ble => ServiceHelper.GetService<IBleService>();

    [Fact]
    public async Task ConnectFromTheDeviceListAndDisconnectByTappingIt()
    {
        // These are set before reconnecting so the app reads them on connect: they show as 82 and
        // 84 psi, and as the 61/63 preset tile.
        App.Manifold.SetPointPsi = (82, 84);
        App.Manifold.SetPresetPsi(1, 61, 63);
        await Disconnect();
        // The label is bound on the main thread, so the check covers the binding reaching the
        // connected state and not just the model.
        var state = await Phone.OnMain(() =>
        {
            var label = new Label { BindingContext = Ble.CommStatsModel() };
            label.SetBinding(Label.TextProperty, nameof(CommStatsModel.ConnectionState));
            return label;
        });
        await ConnectManifold();
        await WaitUntil(() => state.Text == nameof(ConnectionStateEnum.BLE_STATE_CONNECTED));
        await WaitFor("82\npsi\n84\npsi");
        await WaitFor("61 psi | | | 63 psi");
        Assert.DoesNotContain(App.Remote.Name, await OpenDeviceList());

        // Tapping the connected entry is how the list disconnects.
        await Do("tap " + App.Manifold.Name + " | Connected");
        await WaitFor(App.Manifold.Name + " | Tap to connect");
        await WaitUntil(() => !App.Manifold.IsConnected);
    }

    [Fact]
    public async Task CancelStopsAConnect()
    {
        await Disconnect();
        await OpenDeviceList();
        await WaitFor(App.Manifold.Name + " | Tap to connect");
        await Do("tap " + App.Manifold.Name);
        await WaitFor("(Cancel)");
        await Do("tap Cancel");
        // Both the simulated device and the app's own stats must show no link, and the page model
        // must leave its connecting state with no dialog left open.
        await WaitUntil(() => !App.Manifold.IsConnected && !Ble.CommStatsModel().IsConnected());
        await WaitUntil(() => !((DeviceListPageModel)Shell.Current.CurrentPage.BindingContext).IsConnecting);
        Assert.Null(Phone.TopDialog);
        Assert.DoesNotContain("Connected to", await Screen());
    }

    [Fact]
    public async Task ARefusedPairingGivesThePairingAlertWithoutALinkAndScanningResumes()
    {
        await Disconnect();
        await OpenDeviceList();
        // Forgetting bonds and turning pairing mode off makes the manifold refuse the bond. The
        // finally block turns pairing mode back on for the tests that follow.
        SimulatedRadio.ForgetBonds();
        App.Manifold.PairingMode = false;
        try
        {
            await WaitFor(App.Manifold.Name + " | Tap to connect");
            // This counts drops. An unchanged count after the error shows that no link was made.
            int drops = Ble.CommStatsModel().Disconnect;
            await Do("tap " + App.Manifold.Name);
            // The refused bond is not taken for a bond: no link is tried, and the wait for the bond runs out.
            await WaitFor("*** Error Connecting Please ensure that the device is in pairing mode.", 45);
            Assert.Equal(drops, Ble.CommStatsModel().Disconnect);
            Assert.True(Ble.CommStatsModel().IsScanning);
            await Do("ok");
            await WaitFor(App.Manifold.Name + " | Error connecting");
        }
        finally
        {
            App.Manifold.PairingMode = true;
        }
    }

    [Fact]
    public async Task TwoQueriesAtOnceEachGetTheirOwnReply()
    {
        await ConnectManifold();
        App.Manifold.SetPresetPsi(1, 61, 62);
        App.Manifold.SetPresetPsi(2, 71, 72);
        // Both queries start together on the main thread. The two presets hold different values,
        // so replies crossed between the queries would fail the asserts.
        var replies = await await Phone.OnMain(() => Task.WhenAll(BleManager.sharedInstance.PerformQuery(MideVik.Controllers.MideVikPresetController.PresetOneIndex), BleManager.sharedInstance.PerformQuery(MideVik.Controllers.MideVikPresetController.PresetTwoIndex)));
        Assert.Equal(new byte[] { 0x02, 0x62, 0x02, 0x6C }, replies[0]);
        Assert.Equal(new byte[] { 0x02, 0xC6, 0x02, 0xD0 }, replies[1]);
    }

    [Fact]
    public async Task SleepOver30sDisconnectsAndResumeReconnects()
    {
        await ConnectManifold();
        await Phone.Sleep();
        // The drop comes after 30 seconds of sleep, so the wait allows 40.
        await WaitUntil(() => !App.Manifold.IsConnected, 40);
        Assert.NotEqual(0, Ble.CommStatsModel().RSSI);
        await Phone.Resume();
        await WaitFor("Connected to " + App.Manifold.Name);
    }

    [Fact]
    public async Task ResumeWithin30sKeepsTheConnection()
    {
        await ConnectManifold();
        await Phone.Sleep();
        await Task.Delay(1000);
        await Phone.Resume();
        // Waiting 31 seconds passes the 30-second sleep limit, so a link still up afterwards shows
        // that the resume kept it.
        await Task.Delay(31000);
        Assert.True(App.Manifold.IsConnected);
        Assert.Contains("Connected to " + App.Manifold.Name, await Screen());
    }
}
