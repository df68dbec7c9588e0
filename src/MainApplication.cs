/*
 * Android entry point that hands app construction to MauiProgram.
 */
using System;

using Android.App;
using Android.Content;
using Android.Runtime;

using Firebase;
using Firebase.Analytics;
using Firebase.Messaging;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;


namespace MideVik;

[Application]
public class MainApplication : MauiApplication
{
    /// <summary>
    /// The JNI handle constructor lets the Android runtime create this application object.
    /// </summary>
    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
