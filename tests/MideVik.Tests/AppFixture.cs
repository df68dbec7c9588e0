using System.Net;
using Stubs.Devices;
using Stubs.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MideVik.Tests;

/// <summary>
/// One phone per test run, started as the host starts it, with the simulated manifold and remote
/// in range and the firmware bucket served on a free port of 127.0.0.1, which the app's
/// FirmwareBucketUrl setting is pointed at.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public SimulatedManifold Manifold { get; } = new();
    public SimulatedRemote Remote { get; } = new();
    public Phone Phone { get; }

    /// <summary>
    /// The folder the bucket serves; null makes the bucket unreachable: it stops listening (an
    /// aborted response of the managed HttpListener still reaches the client as an empty 200).
    /// </summary>
    public string BucketFolder
    {
        get => bucketFolder;
        set
        {
            bucketFolder = value;
            if (value == null)
                bucket.Stop();
            else if (!bucket.IsListening && bucket.Prefixes.Count > 0)
            {
                bucket.Start();
                _ = Serve();
            }
        }
    }

    string bucketFolder;

    readonly HttpListener bucket = new();

    public AppFixture()
    {
        BucketFolder = FirmwareFolder;
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), $"{{ \"FirmwareBucketUrl\": \"{url}\" }}");
        bucket.Prefixes.Add(url);
        bucket.Start();
        _ = Serve();

        SimulatedRadio.Add(Manifold);
        SimulatedRadio.Add(Remote);
        Phone = Phone.Start(Path.Combine(Path.GetTempPath(), "midevik-tests-" + Guid.NewGuid().ToString("N")), TextWriter.Null);
    }

    public static string FirmwareFolder
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "firmware")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "firmware");
        }
    }

    async Task Serve()
    {
        while (bucket.IsListening)
        {
            var context = await bucket.GetContextAsync();
            string file = BucketFolder == null ? null : Path.Combine(BucketFolder, context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (file != null && File.Exists(file))
                await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        bucket.Close();
        try
        {
            Directory.Delete(Phone.Folder, true);
        }
        catch (IOException)
        {
            // The app may still be writing its log; the folder is left for the system to clear.
        }
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }
