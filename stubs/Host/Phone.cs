// Stand-in for the phone around the app (Android's launcher, window system and touch screen): it
// starts the app as Android does (MainApplication and its OnCreate, MainActivity and its window,
// the app's start, sleep and resume), runs the main looper, answers alerts and permission prompts
// for the user, and shows the current page on the text screen (TextScreen.cs).
using System.Reflection;
using Android.OS;
using Android.Runtime;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace Stubs.Host;

public sealed class Phone
{
    public static Phone Current { get; private set; }

    /// <summary>A question on the screen waiting for the user: an alert or a system prompt.</summary>
    public sealed record Dialog(string Title, string Message, string Accept, string Cancel, TaskCompletionSource<bool> Answer);

    readonly List<Dialog> dialogs = new();
    readonly TextWriter screen;
    MideVik.MainActivity activity;
    internal Android.App.Activity Activity => activity;

    public TextScreen TextScreen { get; }
    public string Folder { get; }
    public Window Window { get; private set; }
    internal PhoneEmail Email { get; } = new();
    internal PhoneDialerApp Dialer { get; } = new();

    Phone(string folder, TextWriter screen)
    {
        Folder = folder;
        this.screen = screen;
        TextScreen = new TextScreen(this);
    }

    /// <summary>
    /// Boots the phone with its data in folder and starts the app; the app's console goes to the
    /// phone's log (logcat.txt in folder) and the screen to the given writer.
    /// </summary>
    public static Phone Start(string folder, TextWriter screen)
    {
        Directory.CreateDirectory(folder);
        Console.SetOut(TextWriter.Synchronized(new StreamWriter(Path.Combine(folder, "logcat.txt"), append: true) { AutoFlush = true }));
        var phone = Current = new Phone(folder, screen);

        Looper.PrepareMainLooper();
        // The committed App.xaml.sg.cs loads its merged dictionaries with SetAndLoadSource, which
        // MAUI's XAML assembly wires up only under the debugger's hot reload host that generated it.
        var load = typeof(Microsoft.Maui.Controls.Xaml.Extensions).Assembly.GetType("Microsoft.Maui.Controls.Xaml.ResourceDictionaryHelpers")!
            .GetMethod("SetAndLoadSource", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!;
        typeof(ResourceDictionary).GetField("s_setAndLoadSource", BindingFlags.Static | BindingFlags.NonPublic)!
            .SetValue(null, load.CreateDelegate(typeof(Action<ResourceDictionary, Uri, string, Assembly, System.Xml.IXmlLineInfo>)));
        SetInternal(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => Looper.MainLooper.IsCurrentThread), (Action<Action>)(a => Looper.MainLooper.Post(a)));
        DispatcherProvider.SetCurrent(new LooperDispatcherProvider());
        SetInternal(typeof(Preferences), "SetDefault", new PhonePreferences(Path.Combine(folder, "shared_prefs.json")));
        SetInternal(typeof(FileSystem), "SetCurrent", new PhoneFileSystem(folder));
        SetInternal(typeof(Email), "SetDefault", phone.Email);
        SetInternal(typeof(PhoneDialer), "SetDefault", phone.Dialer);
        SetInternal(typeof(AppInfo), "SetCurrent", new PhoneAppInfo());
        Android.App.Activity.PermissionPrompt = permissions => phone.Ask("Allow MideVik to use " + string.Join(", ", permissions.Select(p => p.Split('.').Last())) + "?", "", "Allow", "Don't allow");

        phone.OnMain(() =>
        {
            var application = new MideVik.MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            application.OnCreate();
            phone.activity = new MideVik.MainActivity();
            phone.activity.PerformCreate(null);
            phone.Window = (Window)phone.activity.MauiWindow;
            // The window's page gets a handler as the renderer would give it, so alerts can show.
            phone.Window.Page.Handler = new PageHandler(phone.Window.Handler.MauiContext);
            ((IWindow)phone.Window).Created();
            ((IWindow)phone.Window).Activated();

            // The root page is made and shown by the renderer, which this phone doesn't have.
            var shell = (Shell)phone.Window.Page;
            var page = ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            ((IPageController)page).SendAppearing();
        }).Wait();
        return phone;
    }

    static void SetInternal(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);

    /// <summary>Runs the action on the main thread and completes when it has.</summary>
    public Task OnMain(Action action) => OnMain(() => { action(); return true; });

    public Task<T> OnMain<T>(Func<T> func)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Looper.MainLooper.Post(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    /// <summary>Prints a line on the screen, as a notification of another app (mail, dialer).</summary>
    public void Show(string line)
    {
        lock (screen) screen.WriteLine(line);
    }

    public void Print(string text)
    {
        lock (screen) screen.Write(text);
    }

    internal Task<bool> Ask(string title, string message, string accept, string cancel)
    {
        var dialog = new Dialog(title, message, accept, cancel, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (dialogs) dialogs.Add(dialog);
        return dialog.Answer.Task;
    }

    /// <summary>The question on top of the screen, if one is waiting.</summary>
    public Dialog TopDialog
    {
        get { lock (dialogs) return dialogs.LastOrDefault(); }
    }

    /// <summary>
    /// Taps the top dialog's accept button (true), or its cancel button (false); "ok" on a dialog
    /// with only one button taps that button.
    /// </summary>
    public bool Answer(bool accept)
    {
        Dialog dialog;
        lock (dialogs)
        {
            dialog = dialogs.LastOrDefault();
            if (dialog == null || (!accept && (dialog.Accept == null || dialog.Cancel == null)))
                return false;
            dialogs.Remove(dialog);
        }
        dialog.Answer.SetResult(accept && dialog.Accept != null);
        return true;
    }

    public bool Asleep { get; private set; }

    /// <summary>The home button: the app goes to the background.</summary>
    public Task Sleep() => OnMain(() =>
    {
        if (Asleep)
            return;
        Asleep = true;
        ((IWindow)Window).Deactivated();
        ((IWindow)Window).Stopped();
    });

    /// <summary>The app is brought back to the foreground.</summary>
    public Task Resume() => OnMain(() =>
    {
        if (!Asleep)
            return;
        Asleep = false;
        ((IWindow)Window).Resumed();
        ((IWindow)Window).Activated();
    });

    /// <summary>The hardware back key: the page may take it, else the shell goes back one page.</summary>
    public Task Back() => OnMain(() => ((IWindow)Window).BackButtonClicked());

    /// <summary>A page's handler with no native view to render: it gives the page its MauiContext.</summary>
    sealed class PageHandler : Microsoft.Maui.Handlers.ViewHandler<IView, object>
    {
        public PageHandler(IMauiContext context) : base(new PropertyMapper<IView>())
        {
            SetMauiContext(context);
        }

        protected override object CreatePlatformView() => new object();
    }

    /// <summary>The services the window's MauiContext answers: the app's, and the phone's alert dialog.</summary>
    internal sealed class WindowServices : IServiceProvider, IKeyedServiceProvider
    {
        const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
        readonly IServiceProvider services;

        public WindowServices(IServiceProvider services) { this.services = services; }

        public object GetService(Type serviceType) => services.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey)
        {
            if (serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) && AlertKey.Equals(serviceKey))
                return (Func<Page, AlertArguments, Task<bool>>)((page, args) => Current.Ask(args.Title, args.Message, args.Accept, args.Cancel));
            return (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
        }

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("No service for " + serviceType);
    }
}
