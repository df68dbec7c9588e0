using System.Diagnostics;
using Stubs.Host;
using Xunit;

namespace MideVik.Tests;

/// <summary>
/// Drives the app through the phone's text screen, as a user would.
/// </summary>
[Collection("app")]
public abstract class AppTest
{
    protected AppFixture App { get; }
    protected Phone Phone => App.Phone;

    protected AppTest(AppFixture app)
    {
        App = app;
        Home().Wait();
    }

    protected Task<string> Screen() => Phone.TextScreen.Render();

    protected async Task Do(string command)
    {
        string reply = await Phone.TextScreen.Execute(command);
        Assert.True(reply == null, $"{command}: {reply}\n{await Screen()}");
    }

    /// <summary>Waits until the screen shows the text, and returns the screen.</summary>
    protected async Task<string> WaitFor(string text, int seconds = 20)
    {
        var watch = Stopwatch.StartNew();
        string screen;
        while (!(screen = await Screen()).Contains(text))
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(seconds))
                Assert.Fail($"'{text}' not shown within {seconds} s:\n{screen}");
            await Task.Delay(100);
        }
        return screen;
    }

    protected static async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "condition not met in time");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Lets the app finish what it still does with the device (its reads take BleManager's lock),
    /// then answers what is open (the permission prompt is allowed) and goes back to the main page,
    /// as its back buttons do.
    /// </summary>
    protected async Task Home()
    {
        var busy = typeof(MideVik.Services.BleManager).GetField("DeviceBusy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        for (int quiet = 0; quiet < 5; quiet = (bool)busy.GetValue(MideVik.Services.BleManager.sharedInstance)! ? 0 : quiet + 1)
            await Task.Delay(100);
        while (Phone.TopDialog != null)
            Phone.Answer(true);
        while (!(await Screen()).StartsWith("=== MainPage ==="))
            await await Phone.OnMain(() => Shell.Current.GoToAsync(".."));
        await WaitFor("=== MainPage ===");
        while (Phone.TopDialog != null)
            Phone.Answer(true);
    }

    protected async Task<string> OpenDeviceList()
    {
        await Do("tap Settings");
        await Do("tap Devices");
        return await WaitFor("=== DeviceListPage ===");
    }

    /// <summary>Drops any connection, as a tap on the connected device in the list does.</summary>
    protected async Task Disconnect()
    {
        await await Phone.OnMain(() => MideVik.Services.BleManager.sharedInstance.ConnectedDevice.Disconnect());
        await WaitUntil(() => !App.Manifold.IsConnected && !App.Remote.IsConnected);
    }

    static int connections;

    /// <summary>Connects the manifold from the device list unless it is connected, and waits until the app has read it.</summary>
    protected async Task ConnectManifold()
    {
        if (App.Manifold.IsConnected && (await Screen()).Contains("Connected to " + App.Manifold.Name))
            return;
        // The app reads preset three last: a value new to it tells when the reading is done.
        App.Manifold.SetPresetPsi(3, 20 + ++connections, 45);
        await Disconnect();
        await OpenDeviceList();
        await WaitFor(App.Manifold.Name + " | Tap to connect");
        await Do("tap " + App.Manifold.Name);
        await WaitFor("Connected to " + App.Manifold.Name);
        var device = MideVik.Services.BleManager.sharedInstance.ConnectedDevice;
        await WaitUntil(() => (device.PresetThree.Pressure.LeftValue, device.PresetThree.Pressure.RightValue) == App.Manifold.GetPresetPsi(3));
    }
}
