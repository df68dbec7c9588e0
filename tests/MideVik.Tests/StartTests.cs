/*
 * Runs the app as a separate HostProcess in its own temporary folder, sending it commands and
 * waiting for text to appear. NewFolder records each folder it hands out, so Dispose can delete
 * them all recursively after the test. The reconnect test starts two processes on the same folder,
 * so whatever the first run leaves there is what the second run starts from.
 */
using Xunit;

namespace MideVik.Tests;

/// <summary>Starting the app the README's way, each run in its own process.</summary>
public sealed class StartTests : IDisposable
{
    readonly List<string> folders = new();

    string NewFolder()
    {
        folders.Add(Path.Combine(Path.GetTempPath(), "midevik-start-" + Guid.NewGuid().ToString("N")));
        return folders[^1];
    }

    public void Dispose() => folders.ForEach(folder => Directory.Delete(folder, true));

    [Fact]
    public async Task TheLastConnectedManifoldIsReconnectedAtTheNextStart()
    {
        string folder = NewFolder();
        // The using block ends the first process before the second one opens the same folder.
        using (var first = new HostProcess(folder))
        {
            await first.WaitFor("Allow MideVik");
            first.Send("ok");
            first.Send("tap Settings");
            first.Send("tap Devices");
            await first.WaitFor("MideVik-4F21 | Tap to connect");
            first.Send("tap MideVik-4F21");
            await first.WaitFor("Connected to MideVik-4F21");
        }

        using var second = new HostProcess(folder);
        await second.WaitFor("Allow MideVik");
        // Nothing is tapped here, so the connection has to come from the first run's folder.
        second.Send("ok");
        await second.WaitFor("Connected to MideVik-4F21");
        await second.WaitFor("60 psi | | | 60 psi");
    }

    [Fact]
    public async Task ARefusedBluetoothPermissionIsReportedAndNothingIsScanned()
    {
        using var host = new HostProcess(NewFolder());
        await host.WaitFor("Allow MideVik");
        host.Send("cancel");
        await host.WaitFor("*** Error requesting BLE permission");
        // The log file in the host folder is checked only after the error text has appeared.
        Assert.DoesNotContain("Scanning started", File.ReadAllText(Path.Combine(host.Folder, "logcat.txt")));
    }
}
