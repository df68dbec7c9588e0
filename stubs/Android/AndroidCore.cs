// Stand-in for the Android OS (Mono.Android) on plain net10.0: the Android.App, Android.Content,
// Android.OS, Android.Runtime, Android.Views and Java.Lang members the app calls, with the main
// looper, system services and broadcasts that the phone would provide. Bluetooth is in Bluetooth.cs.
using System.Collections.Concurrent;
using System.Reflection;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Android.Content.Context
    {
        /// <summary>The application context; set when the application object is created.</summary>
        public static Android.Content.Context Context { get; private set; }

        public Application() { Context = this; }

        public virtual void OnCreate() { }
    }

    public class Activity : Android.Content.Context
    {
        public Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; } = Android.Content.PM.ScreenOrientation.Unspecified;
        public Android.Views.Window Window { get; } = new Android.Views.Window();

        /// <summary>Permissions the user has granted to the app.</summary>
        internal readonly HashSet<string> GrantedPermissions = new();

        /// <summary>The system's permission prompt; the host answers it for the user.</summary>
        internal static Func<string[], Task<bool>> PermissionPrompt = _ => Task.FromResult(false);

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }

        internal void PerformCreate(Android.OS.Bundle savedInstanceState) => OnCreate(savedInstanceState);

        public override Java.Lang.Object GetSystemService(string name) =>
            name == WindowService ? new Android.Views.WindowManager(this) : base.GetSystemService(name);
    }
}

namespace Android.Content
{
    public enum ReceiverFlags { Exported = 2, NotExported = 4 }

    public class Context : Java.Lang.Object
    {
        public const string WindowService = "window";
        public const string BluetoothService = "bluetooth";

        static readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new();

        /// <summary>
        /// Any other name gives null in this stub (an Activity adds only window), unlike Android,
        /// which returns a manager for each system service name it knows, such as location or
        /// connectivity.
        /// </summary>
        public virtual Java.Lang.Object GetSystemService(string name) =>
            name == BluetoothService ? Android.Bluetooth.BluetoothManager.Instance : null;

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers) receivers.Add((receiver, filter));
            // Always returns null here; Android returns the latest sticky broadcast matching the
            // filter, if any.
            return null;
        }

        /// <summary>
        /// The flags are ignored here; on Android they decide whether broadcasts from other apps
        /// reach the receiver.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, ReceiverFlags flags) => RegisterReceiver(receiver, filter);

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
            {
                // Throws .NET's ArgumentException, where Android raises
                // Java.Lang.IllegalArgumentException, so a catch written for one does not catch
                // the other.
                if (receivers.RemoveAll(r => r.receiver == receiver) == 0)
                    throw new ArgumentException("Receiver not registered: " + receiver);
            }
        }

        /// <summary>Delivers the intent on the main thread to every receiver whose filter has its action.</summary>
        public void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (receivers) targets = receivers.Where(r => r.filter.HasAction(intent.Action)).Select(r => r.receiver).ToList();
            foreach (var receiver in targets)
                Android.OS.Looper.MainLooper.Post(() => receiver.OnReceive(this, intent));
        }
    }

    public class IntentFilter
    {
        readonly List<string> actions = new();
        public IntentFilter(string action) { actions.Add(action); }
        public void AddAction(string action) => actions.Add(action);
        public bool HasAction(string action) => actions.Contains(action);
    }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, object> extras = new();
        public Intent(string action) { Action = action; }
        public string Action { get; }
        public Intent PutExtra(string name, int value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, Java.Lang.Object value) { extras[name] = value; return this; }
        public int GetIntExtra(string name, int defaultValue) => extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public Java.Lang.Object GetParcelableExtra(string name) => extras.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;
        public Java.Lang.Object GetParcelableExtra(string name, Java.Lang.Class clazz) => GetParcelableExtra(name);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
        /// <summary>Keeps an ordered broadcast from later receivers; no system receiver is here to keep it from.</summary>
        public void AbortBroadcast() { }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400,
        SmallestScreenSize = 0x800, Density = 0x1000
    }

    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, Sensor = 4 }
}

namespace Android.OS
{
    public enum BuildVersionCodes { JellyBean = 16, P = 28, S = 31, SV2 = 32, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>Android 12L: below 33, as OperatingSystem.IsAndroidVersionAtLeast(33) is false here.</summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.SV2;
        }
    }

    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, string> strings = new();
        public void PutString(string key, string value) => strings[key] = value;
        public string GetString(string key) => strings.TryGetValue(key, out var v) ? v : null;
        public ICollection<string> KeySet() => strings.Keys;
    }

    /// <summary>The main thread's message loop: everything posted runs in order on one thread.</summary>
    public sealed class Looper
    {
        public static Looper MainLooper { get; private set; }

        readonly BlockingCollection<Action> queue = new();
        Thread thread;

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        /// <summary>Starts the main thread, as the system does when it starts the app's process.</summary>
        public static Looper PrepareMainLooper()
        {
            var looper = new Looper();
            looper.thread = new Thread(looper.Loop) { IsBackground = true, Name = "main" };
            // Calling this again starts a second loop thread and replaces MainLooper, where
            // Android throws because the main looper is already prepared.
            MainLooper = looper;
            looper.thread.Start();
            return looper;
        }

        public void Post(Action action) => queue.Add(action);

        public void PostDelayed(Action action, long delayMillis) =>
            Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => Post(action));

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainSynchronizationContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                // An exception thrown by a posted action is printed and the loop goes on; on
                // Android an uncaught exception on the main thread ends the app's process.
                try { action(); }
                catch (Exception ex) { Console.Error.WriteLine("[main thread] unhandled: " + ex); }
            }
        }

        sealed class MainSynchronizationContext : SynchronizationContext
        {
            readonly Looper looper;
            public MainSynchronizationContext(Looper looper) { this.looper = looper; }
            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (looper.IsCurrentThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                looper.Post(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    public static class Extensions
    {
        /// <summary>
        /// Gives null when the object is not a T, where the Android runtime's JavaCast throws
        /// InvalidCastException.
        /// </summary>
        public static T JavaCast<T>(this Java.Lang.Object instance) where T : class => instance as T;
    }
}

namespace Android.Util { }

namespace Android.Views
{
    public enum SurfaceOrientation { Rotation0 = 0, Rotation90 = 1, Rotation180 = 2, Rotation270 = 3 }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    public class Display : Java.Lang.Object
    {
        readonly Android.App.Activity activity;
        internal Display(Android.App.Activity activity) { this.activity = activity; }

        /// <summary>The screen is a phone held upright unless the activity asks for landscape.</summary>
        public SurfaceOrientation Rotation =>
            activity.RequestedOrientation == Android.Content.PM.ScreenOrientation.Landscape ? SurfaceOrientation.Rotation90 : SurfaceOrientation.Rotation0;
    }

    internal sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public WindowManager(Android.App.Activity activity) { DefaultDisplay = new Display(activity); }
        public Display DefaultDisplay { get; }
    }

    public class Window : Java.Lang.Object
    {
        public View DecorView { get; } = new View();
    }

    public class View : Java.Lang.Object
    {
        /// <summary>A plain screen with no display cutout.</summary>
        public WindowInsets RootWindowInsets { get; } = new WindowInsets();
    }

    public class WindowInsets : Java.Lang.Object
    {
        public DisplayCutout DisplayCutout => null;
    }

    public class DisplayCutout : Java.Lang.Object
    {
        public int SafeInsetLeft { get; }
        public int SafeInsetRight { get; }
        public int SafeInsetBottom { get; }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string Camera = "android.permission.CAMERA";
            public const string Flashlight = "android.permission.FLASHLIGHT";
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }
}

namespace Java.Lang
{
    public class Object
    {
        public Class Class => new Class(GetType());
    }

    public sealed class Class : Object
    {
        internal Class(Type type) { Type = type; }
        internal Type Type { get; }

        public static Class FromType(Type type) => new Class(type);

        /// <summary>Finds a method by its Java name, hidden ones included, as reflection on the Java class does.</summary>
        public Java.Lang.Reflect.Method GetMethod(string name, params Class[] parameterTypes)
        {
            // Matches the name ignoring case and checks only the parameter count; Java's getMethod
            // wants the exact name and parameter types.
            var method = Type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == parameterTypes.Length);
            if (method == null)
                throw new NoSuchMethodException(name);
            return new Java.Lang.Reflect.Method(method);
        }
    }

    public sealed class Boolean : Object
    {
        readonly bool value;
        public Boolean(bool value) { this.value = value; }
        public bool BooleanValue() => value;
    }

    public class Throwable : System.Exception
    {
        public Throwable(string message, System.Exception inner) : base(message, inner) { }

        public static Throwable FromException(System.Exception e) => e as Throwable ?? new Throwable(e.Message, e);
    }

    public class NoSuchMethodException : Throwable
    {
        public NoSuchMethodException(string name) : base(name, null) { }
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method : Java.Lang.Object
    {
        readonly MethodInfo method;
        internal Method(MethodInfo method) { this.method = method; }

        public Java.Lang.Object Invoke(Java.Lang.Object obj, params Java.Lang.Object[] args)
        {
            // Only a bool result is wrapped; any other result that is not a Java.Lang.Object comes
            // back null, and a thrown exception arrives as TargetInvocationException, not Java's
            // InvocationTargetException.
            var result = method.Invoke(obj, args);
            return result is bool b ? new Java.Lang.Boolean(b) : result as Java.Lang.Object;
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>The resource ids aapt would generate; no Android resources are built here.</summary>
    public class ResourceConstant { }
}
