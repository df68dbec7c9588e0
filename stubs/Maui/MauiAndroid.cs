// Stand-in for MAUI's Android-only members, which plain net10.0 lacks: MauiApplication,
// MauiAppCompatActivity, the Android lifecycle events (AddAndroid, OnCreate),
// Platform.CurrentActivity and Permissions with BasePlatformPermission.RequiredPermissions.
// A type declared here under a MAUI namespace wins over MAUI's own inside this assembly (CS0436).
using Android.Runtime;
using Microsoft.Maui.LifecycleEvents;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        /// <summary>
        /// The handle and ownership are ignored here, while MAUI's constructor passes them on to
        /// the Android Application base.
        /// </summary>
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) { }

        public IServiceProvider Services { get; private set; }
        public IApplication Application { get; private set; }

        protected abstract MauiApp CreateMauiApp();

        /// <summary>Builds the MAUI app and resolves its IApplication, with Current set first, as MAUI's Android host does.</summary>
        public override void OnCreate()
        {
            // No application lifecycle events (OnApplicationCreating, OnApplicationCreate) are
            // fired here, unlike MAUI's OnCreate.
            Services = CreateMauiApp().Services;
            IPlatformApplication.Current = this;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        /// <summary>The activity's MAUI window.</summary>
        internal IWindow MauiWindow { get; private set; }

        /// <summary>Fires the Android OnCreate lifecycle events, then makes the app's window with a handler.</summary>
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            Microsoft.Maui.ApplicationModel.Platform.CurrentActivity = this;
            base.OnCreate(savedInstanceState);
            var services = IPlatformApplication.Current.Services;
            foreach (var onCreate in services.GetRequiredService<ILifecycleEventService>().GetEventDelegates<AndroidLifecycle.OnCreate>(nameof(AndroidLifecycle.OnCreate)))
                onCreate(this, savedInstanceState);

            var context = new MauiContext(new Stubs.Host.Phone.WindowServices(services));
            MauiWindow = IPlatformApplication.Current.Application.CreateWindow(new ActivationState(context));
            MauiWindow.Handler = new ActivityWindowHandler(context);
        }

        /// <summary>The window's handler: no native view to render, but it gives the window its MauiContext.</summary>
        sealed class ActivityWindowHandler : Microsoft.Maui.Handlers.ElementHandler<IWindow, object>
        {
            public ActivityWindowHandler(IMauiContext context) : base(new PropertyMapper<IWindow>(), new CommandMapper<IWindow>())
            {
                SetMauiContext(context);
            }

            protected override object CreatePlatformElement() => new object();
        }
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public static class AndroidLifecycle
    {
        public delegate void OnCreate(Android.App.Activity activity, Android.OS.Bundle savedInstanceState);
    }

    public interface IAndroidLifecycleBuilder : ILifecycleBuilder { }

    public static class AndroidLifecycleExtensions
    {
        public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configureDelegate)
        {
            configureDelegate?.Invoke(new AndroidLifecycleBuilder(builder));
            return builder;
        }

        public static IAndroidLifecycleBuilder OnCreate(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnCreate del)
        {
            lifecycle.AddEvent(nameof(AndroidLifecycle.OnCreate), del);
            return lifecycle;
        }

        sealed class AndroidLifecycleBuilder : IAndroidLifecycleBuilder
        {
            readonly ILifecycleBuilder builder;
            public AndroidLifecycleBuilder(ILifecycleBuilder builder) { this.builder = builder; }
            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => builder.AddEvent(eventName, action);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class Platform
    {
        public static Android.App.Activity CurrentActivity { get; internal set; }
    }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePlatformPermission, new() =>
            new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePlatformPermission, new() =>
            new TPermission().RequestAsync();

        public class BasePlatformPermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => Array.Empty<(string, bool)>();

            /// <summary>
            /// The isRuntime flag is ignored here and every listed permission is looked up among
            /// those granted, whereas MAUI checks only the runtime ones at run time and needs the
            /// rest only to be declared in the manifest.
            /// </summary>
            public virtual Task<PermissionStatus> CheckStatusAsync() =>
                Task.FromResult(RequiredPermissions.All(p => Platform.CurrentActivity.GrantedPermissions.Contains(p.androidPermission))
                    ? PermissionStatus.Granted : PermissionStatus.Denied);

            /// <summary>Asks the user through the system prompt for the permissions not granted yet.</summary>
            public virtual async Task<PermissionStatus> RequestAsync()
            {
                var activity = Platform.CurrentActivity;
                var missing = RequiredPermissions.Select(p => p.androidPermission).Where(p => !activity.GrantedPermissions.Contains(p)).ToArray();
                if (missing.Length == 0)
                    return PermissionStatus.Granted;
                if (!await Android.App.Activity.PermissionPrompt(missing))
                    return PermissionStatus.Denied;
                activity.GrantedPermissions.UnionWith(missing);
                return PermissionStatus.Granted;
            }
        }
    }
}
