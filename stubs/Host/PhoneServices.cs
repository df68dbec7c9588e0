// Stand-in for what the phone gives the app through MAUI Essentials and the dispatcher on plain
// net10.0: the main-thread dispatcher over Android's main looper, preferences kept in a file,
// the app's data and cache folders, the app package's files, the mail composer and the dialer
// (which show on the text screen) and the app's name and version.
using System.Collections.Concurrent;
using Android.OS;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Dispatching;
using Newtonsoft.Json;

namespace Stubs.Host;

/// <summary>
/// Gives the app a main-thread dispatcher, preferences, data folders, mail, dialer and app info;
/// dispatch and timers post to Android's main looper, and preferences are rewritten to their JSON
/// file after each change.
/// </summary>
sealed class LooperDispatcherProvider : IDispatcherProvider
{
    readonly LooperDispatcher dispatcher = new();
    /// <summary>
    /// Every thread gets the main looper's dispatcher here, whereas MAUI gives a thread without a
    /// looper no dispatcher (null).
    /// </summary>
    public IDispatcher GetForCurrentThread() => dispatcher;
}

sealed class LooperDispatcher : IDispatcher
{
    public bool IsDispatchRequired => !Looper.MainLooper.IsCurrentThread;

    public bool Dispatch(Action action)
    {
        Looper.MainLooper.Post(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Looper.MainLooper.PostDelayed(action, (long)delay.TotalMilliseconds);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LooperTimer();

    sealed class LooperTimer : IDispatcherTimer
    {
        Timer timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            timer = new Timer(_ => Looper.MainLooper.Post(() =>
            {
                if (!IsRunning)
                    return;
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

/// <summary>The app's shared preferences, written through to a JSON file in its folder.</summary>
sealed class PhonePreferences : IPreferences
{
    readonly string file;
    readonly ConcurrentDictionary<string, string> values;

    public PhonePreferences(string file)
    {
        this.file = file;
        values = File.Exists(file)
            ? JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(File.ReadAllText(file))
            : new ConcurrentDictionary<string, string>();
    }

    static string Key(string key, string sharedName) => (sharedName ?? "") + "/" + key;

    public bool ContainsKey(string key, string sharedName = null) => values.ContainsKey(Key(key, sharedName));

    public void Remove(string key, string sharedName = null)
    {
        values.TryRemove(Key(key, sharedName), out _);
        Save();
    }

    public void Clear(string sharedName = null)
    {
        foreach (var key in values.Keys.Where(k => k.StartsWith((sharedName ?? "") + "/")))
            values.TryRemove(key, out _);
        Save();
    }

    /// <summary>
    /// Any type is stored as JSON here, while MAUI's Preferences throws NotSupportedException for
    /// types it does not support.
    /// </summary>
    public void Set<T>(string key, T value, string sharedName = null)
    {
        if (value == null)
            values.TryRemove(Key(key, sharedName), out _);
        else
            values[Key(key, sharedName)] = JsonConvert.SerializeObject(value);
        Save();
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null) =>
        values.TryGetValue(Key(key, sharedName), out var json) ? JsonConvert.DeserializeObject<T>(json) : defaultValue;

    void Save()
    {
        lock (this)
            File.WriteAllText(file, JsonConvert.SerializeObject(values));
    }
}

/// <summary>The app's private folders under the phone's folder; its package files are those shipped beside the app.</summary>
sealed class PhoneFileSystem : IFileSystem
{
    public PhoneFileSystem(string phoneFolder)
    {
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(phoneFolder, "files")).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(phoneFolder, "cache")).FullName;
    }

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>The phone's mail app: shows the composed mail with its attachments.</summary>
sealed class PhoneEmail : IEmail
{
    public EmailMessage LastMessage { get; private set; }
    public bool IsComposeSupported => true;

    public Task ComposeAsync(EmailMessage message)
    {
        LastMessage = message;
        var attachments = message.Attachments?.Select(a => $"{a.FullPath} ({new FileInfo(a.FullPath).Length} bytes)") ?? Enumerable.Empty<string>();
        Phone.Current.Show($"[mail] to: {string.Join(", ", message.To ?? new List<string>())}; subject: {message.Subject}; body: {message.Body}; attachments: {string.Join(", ", attachments)}");
        return Task.CompletedTask;
    }
}

/// <summary>The phone's dialer: shows the number it calls.</summary>
sealed class PhoneDialerApp : IPhoneDialer
{
    public string LastNumber { get; private set; }
    public bool IsSupported => true;

    public void Open(string number)
    {
        LastNumber = number;
        Phone.Current.Show($"[dialer] calling {number}");
    }
}

sealed class PhoneAppInfo : IAppInfo
{
    static readonly Version version = typeof(PhoneAppInfo).Assembly.GetName().Version;

    public string PackageName => "com.midevik.app";
    public string Name => "MideVik";
    public string VersionString => version.ToString(3);
    public Version Version => version;
    public string BuildString => version.Revision.ToString();
    /// <summary>
    /// Does nothing here, unlike MAUI, which opens the app's settings page.
    /// </summary>
    public void ShowSettingsUI() { }
    /// <summary>
    /// Always Light here, whereas MAUI reports the system's theme.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}
