using Android.OS;
using Firebase.Crashlytics;
using System;
using System.Collections.Generic;
using MideVik.Interfaces;
using MideVik.Services;
using Microsoft.Maui.ApplicationModel;

namespace MideVik.Services
{
    public class FirebaseAnalyticsService : IFirebaseAnalyticsService
    {
        // Log different type of events
        public void Log(string value, string eventName = "screen_view", string paramName = "screen_name")
        {
            // With the defaults this records a screen view, with "ViewModel" removed from the
            // name, so "HomeViewModel" is logged as "Home".
            Log(eventName, new Dictionary<string, string> { { paramName, value.Replace("ViewModel", "", StringComparison.InvariantCulture) } });
        }

        /// <summary>
        /// A parameterised log analytics method
        /// <para>
        /// E.g. you can log different types of events, such as login, viewing pages, etc.
        /// Set parameterName as "screen_name" to track views
        /// </para>
        /// </summary>
        /// <param name="eventName">Name of event</param>
        /// <param name="parameters">Parameters to track</param>
        public void Log(string eventName, IDictionary<string, string> parameters)
        {
            // Needs Platform.CurrentActivity, so it is meant to be called while an activity is in
            // front.
            var firebaseAnalytics = Firebase.Analytics.FirebaseAnalytics.GetInstance(Platform.CurrentActivity);
            // A null dictionary logs the event with no parameters and no bundle.
            if (parameters == null)
            {
                firebaseAnalytics.LogEvent(eventName, null);
                return;
            }
            var bundle = new Bundle();
            foreach (var param in parameters)
                bundle.PutString(param.Key, param.Value);
            firebaseAnalytics.LogEvent(eventName, bundle);
        }

        /// <summary>
        /// The .NET exception is converted to a Java Throwable because Crashlytics on Android
        /// records only Throwables.
        /// </summary>
        public void LogException(Exception ex)
        {
            FirebaseCrashlytics.Instance.RecordException(Java.Lang.Throwable.FromException(ex));
        }
    }
}
