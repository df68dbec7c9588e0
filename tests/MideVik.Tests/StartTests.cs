using Xunit;

namespace MideVik.Tests;

public class StartTests : AppTest
{
    public StartTests(AppFixture app) : base(app) { }

    [Fact]
    public async Task ConnectFromTheDeviceList()
    {
        await ConnectManifold();
        var screen = await Screen();
        Assert.Contains("80", screen);
        Assert.Contains("60 psi", screen);
    }
}
