/*
 * Declares the single launcher activity that hosts the MAUI app on Android.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Firebase;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Plugin.Firebase.Bundled.Platforms.Android;
using Plugin.Firebase.Bundled.Shared;

namespace MideVik;

/// <summary>
/// Listed configuration changes are handled in place instead of recreating the activity, and
/// SingleTop reuses an instance already on top.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{

}
