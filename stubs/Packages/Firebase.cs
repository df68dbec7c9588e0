// Stand-in for Plugin.Firebase and the Firebase Android bindings (not served here): FirebaseApp,
// FirebaseAnalytics, FirebaseCrashlytics, CrossFirebase and CrossFirebaseSettings, the members the
// app calls. Nothing leaves the phone: logged events and recorded exceptions are kept in memory and
// can be read back.
using Android.OS;

namespace Firebase
{
    public class FirebaseApp : Java.Lang.Object
    {
        internal static FirebaseApp Instance { get; private set; }

        public static FirebaseApp InitializeApp(Android.Content.Context context) => Instance ??= new FirebaseApp();
    }
}

namespace Firebase.Messaging { }

namespace Firebase.Analytics
{
    public class FirebaseAnalytics : Java.Lang.Object
    {
        static readonly FirebaseAnalytics instance = new FirebaseAnalytics();

        /// <summary>Set by CrossFirebase from the app's settings.</summary>
        internal static bool CollectionEnabled { get; set; }

        /// <summary>The events logged while collection was on, oldest first.</summary>
        internal static List<(string Name, Bundle Parameters)> LoggedEvents { get; } = new();

        public static FirebaseAnalytics GetInstance(Android.Content.Context context)
        {
            if (FirebaseApp.Instance == null)
                throw new Java.Lang.Throwable("Default FirebaseApp is not initialized in this process.", null);
            return instance;
        }

        public void LogEvent(string name, Bundle parameters)
        {
            if (CollectionEnabled)
                lock (LoggedEvents) LoggedEvents.Add((name, parameters));
        }
    }
}

namespace Firebase.Crashlytics
{
    public class FirebaseCrashlytics : Java.Lang.Object
    {
        public static FirebaseCrashlytics Instance { get; } = new FirebaseCrashlytics();

        /// <summary>Set by CrossFirebase from the app's settings.</summary>
        internal bool CollectionEnabled { get; set; }

        /// <summary>The non-fatal exceptions recorded while collection was on.</summary>
        internal List<Java.Lang.Throwable> RecordedExceptions { get; } = new();

        public void RecordException(Java.Lang.Throwable throwable)
        {
            if (CollectionEnabled)
                lock (RecordedExceptions) RecordedExceptions.Add(throwable);
        }
    }
}

namespace Plugin.Firebase.Bundled.Shared
{
    public class CrossFirebaseSettings
    {
        public CrossFirebaseSettings(bool isAnalyticsEnabled, bool isAuthEnabled, bool isCloudMessagingEnabled, bool isCrashlyticsEnabled,
            bool isDynamicLinksEnabled, bool isFirestoreEnabled, bool isFunctionsEnabled, bool isRemoteConfigEnabled, bool isStorageEnabled,
            string googleRequestIdToken)
        {
            IsAnalyticsEnabled = isAnalyticsEnabled;
            IsCrashlyticsEnabled = isCrashlyticsEnabled;
        }

        public bool IsAnalyticsEnabled { get; }
        public bool IsCrashlyticsEnabled { get; }
    }
}

namespace Plugin.Firebase.Bundled.Platforms.Android
{
    using Plugin.Firebase.Bundled.Shared;

    public static class CrossFirebase
    {
        /// <summary>Turns on the Firebase features the settings name.</summary>
        public static void Initialize(global::Android.App.Activity activity, CrossFirebaseSettings settings)
        {
            global::Firebase.FirebaseApp.InitializeApp(activity);
            global::Firebase.Analytics.FirebaseAnalytics.CollectionEnabled = settings.IsAnalyticsEnabled;
            global::Firebase.Crashlytics.FirebaseCrashlytics.Instance.CollectionEnabled = settings.IsCrashlyticsEnabled;
        }
    }
}
