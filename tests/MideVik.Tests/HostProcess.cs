using System.Diagnostics;
using System.Text;
using Xunit;

namespace MideVik.Tests;

/// <summary>
/// The app started the README's way, in its own process with its own phone folder and simulated
/// devices, driven through the text screen on its standard input and output.
/// </summary>
public sealed class HostProcess : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new();

    public HostProcess(string folder)
    {
        Folder = folder;
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "MideVikMaui.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.Environment["MIDEVIK_PHONE"] = folder;
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    public string Folder { get; }

    public string Output
    {
        get { lock (output) return output.ToString(); }
    }

    public void Send(string command) => process.StandardInput.WriteLine(command);

    /// <summary>Sends "show" until the screen has the text.</summary>
    public async Task WaitFor(string text, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!Output.Contains(text))
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), $"'{text}' not shown:\n{Output}");
            await Task.Delay(500);
            Send("show");
        }
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            Send("quit");
            if (!process.WaitForExit(5000))
                process.Kill();
        }
    }
}
