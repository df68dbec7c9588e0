// Stand-in for Android's launcher: starts the phone with the simulated manifold and remote in range,
// then shows the app on the text screen and takes the user's commands from the keyboard.
using Stubs.Devices;

namespace Stubs.Host;

public static class Program
{
    public static void Main(string[] args)
    {
        string folder = Environment.GetEnvironmentVariable("MIDEVIK_PHONE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".midevik-phone");
        SimulatedRadio.Add(new SimulatedManifold());
        SimulatedRadio.Add(new SimulatedRemote());

        var screen = Console.Out;
        var phone = Phone.Start(folder, screen);
        phone.Show(TextScreen.Help);
        Thread.Sleep(500);
        phone.Print(phone.TextScreen.Render().Result + "> ");

        string line;
        while ((line = Console.In.ReadLine()) != null && line.Trim() != "quit")
        {
            string reply = phone.TextScreen.Execute(line).Result;
            if (reply != null)
                phone.Show(reply);
            Thread.Sleep(500);
            phone.Print(phone.TextScreen.Render().Result + "> ");
        }
    }
}
