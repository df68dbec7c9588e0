/*
 * Sets fault codes on the shared fixture's manifold, reconnects so the app reads them, and checks
 * the Troubleshoot list with and without a tank.
 */
using Xunit;

namespace MideVik.Tests;

public class TroubleshootTests : AppTest
{
    public TroubleshootTests(AppFixture app) : base(app) { }

    [Fact]
    public async Task TheActiveAndDormantCodesAreListedWithTheTexts()
    {
        // The codes are set before reconnecting so the new connection reports them.
        App.Manifold.ActiveFaults = new byte[] { 2 };
        App.Manifold.DormantFaults = new byte[] { 1, 4 };
        try
        {
            App.Manifold.TankEnabled = false;
            await Disconnect();
            await ConnectManifold();
            await Do("tap Settings");
            await Do("tap Troubleshoot");
            await WaitFor("[2] Compressor run time exceeded #2 | Active\n[3] Left pressure sensor #1 | Dormant\n[4] Low supply voltage #4 | Dormant\n");

            // A device with a tank has the tank's texts.
            App.Manifold.TankEnabled = true;
            // The test goes Home before disconnecting, then returns to Troubleshoot on the new
            // connection.
            await Home();
            await Disconnect();
            await ConnectManifold();
            await Do("tap Settings");
            await Do("tap Troubleshoot");
            await WaitFor("[2] Tank fill time exceeded #2 | Active\n");
            // The first tap shows the entry's detail line and the second tap returns the plain
            // list line.
            await Do("tap Tank fill");
            await WaitFor("#2 | Active | The tank did not fill in the allowed time.");
            await Do("tap Tank fill");
            await WaitFor("[2] Tank fill time exceeded #2 | Active\n");
        }
        finally
        {
            // The fixture is shared with other tests, so its tank is switched back on even when an
            // assertion fails.
            App.Manifold.TankEnabled = true;
        }
    }
}
