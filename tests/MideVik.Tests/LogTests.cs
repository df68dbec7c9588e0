/*
 * Checks that app lifecycle events reach the MetroLogs files, logcat and the stub Firebase
 * Analytics, and that turning Logger.AnalyticsEnabled off stops the analytics events. It also
 * checks that a failed firmware information download is recorded by the stub Crashlytics.
 */
using MideVik.Utils;
using Xunit;

namespace MideVik.Tests;

public class LogTests : AppTest
{
    public LogTests(AppFixture app) : base(app) { }

    /// <summary>
    /// Collects the message parameter of each app_event event, reading the list under its lock.
    /// </summary>
    static List<string> AnalyticsMessages()
    {
        lock (Firebase.Analytics.FirebaseAnalytics.LoggedEvents)
            return Firebase.Analytics.FirebaseAnalytics.LoggedEvents.Where(e => e.Name == "app_event").Select(e => e.Parameters.GetString("message")).ToList();
    }

    [Fact]
    public async Task WhatTheAppDoesIsLoggedAndItsEventsReachAnalyticsWhileEnabled()
    {
        await Phone.Sleep();
        await Phone.Resume();
        // The contents of all log files in the phone's MetroLogs folder are joined, so an event is
        // found whichever file it went to.
        string log = string.Concat(Directory.GetFiles(Path.Combine(Phone.Folder, "files", "MetroLogs"), "*.log").Select(File.ReadAllText));
        Assert.Contains("|EVENT|OnStart", log);
        Assert.Contains("|EVENT|OnResume", log);
        Assert.Contains("|EVENT|OnResume", File.ReadAllText(Path.Combine(Phone.Folder, "logcat.txt")));
        Assert.Contains("OnStart", AnalyticsMessages());

        // With analytics off, a further sleep and resume must add no events. The finally block
        // turns analytics back on for later tests.
        int count = AnalyticsMessages().Count;
        Logger.AnalyticsEnabled = false;
        try
        {
            await Phone.Sleep();
            await Phone.Resume();
            Assert.Equal(count, AnalyticsMessages().Count);
        }
        finally
        {
            Logger.AnalyticsEnabled = true;
        }
    }

    [Fact]
    public async Task AnErrorIsRecordedByCrashlytics()
    {
        int count = Firebase.Crashlytics.FirebaseCrashlytics.Instance.RecordedExceptions.Count;
        App.BucketFolder = null;
        try
        {
            await Do("tap Settings");
            await Do("tap Firmware Update");
            await WaitFor("*** Error Unable to download firmware information.");
            // Skip(count) keeps only the exceptions recorded during this test.
            Assert.Contains(Firebase.Crashlytics.FirebaseCrashlytics.Instance.RecordedExceptions.Skip(count), e => e.InnerException is HttpRequestException);
        }
        finally
        {
            App.BucketFolder = AppFixture.FirmwareFolder;
        }
    }
}
