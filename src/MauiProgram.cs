/*
 * Builds the MAUI app: chained extension methods register services, page models and pages in the
 * dependency container, hook Firebase into Android lifecycle events, and map font files to
 * aliases. Singletons are shared for the app's lifetime, while transient pages and page models are
 * created anew on each resolve, so per-page state does not carry over between visits. Pages are
 * also registered as Shell routes under their type names.
 */
using CommunityToolkit.Maui;
using MetroLog.Operators;
using Microsoft.Maui.LifecycleEvents;
using Firebase.Analytics;
using Plugin.Firebase.Bundled.Platforms.Android;
using Plugin.Firebase.Bundled.Shared;
using Android.OS;
using Firebase;
using MideVik.Interfaces;
using MideVik.PageModels;
using MideVik.Pages;
using MideVik.Services;
using MideVik.Platforms.Droid.Services;
namespace MideVik;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .RegisterAppServices()
            .RegisterViewModels()
            .RegisterViews()
            .RegisterFirebaseServices()
			.ConfigureFonts(fonts =>
			{
                // The second argument is the alias that styles and markup use as FontFamily;
                // renaming it breaks every reference by that name.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("Roboto-Bold.ttf", "RobotoBold");
                fonts.AddFont("Roboto-Medium.ttf", "RobotoMedium");
                fonts.AddFont("Roboto-Regular.ttf", "RobotoRegular");
                fonts.AddFont("Roboto-Light.ttf", "RobotoLight");
                fonts.AddFont("fa-regular-400.ttf", "FontAwesomeRegular");
                fonts.AddFont("fa-light-300.ttf", "FontAwesomeLight");
                fonts.AddFont("fa-solid-900.ttf", "FontAwesomeSolid");
                fonts.AddFont("MaterialIcons-Regular.ttf", "MaterialIconsRegular");
                fonts.AddFont("Calibri-Regular.ttf", "CalibriRegular");
            });

		var builtApp = builder.Build();

		return builtApp;
	}

	public static MauiAppBuilder RegisterAppServices(this MauiAppBuilder builder)
	{
        // An existing instance is registered, so the container hands out that same object rather
        // than creating one.
        builder.Services.AddSingleton<ILogOperatorRetriever>(LogOperatorRetriever.Instance);
        builder.Services.AddSingleton<IFirebaseAnalyticsService, FirebaseAnalyticsService>();
        // One BleService is shared, so scan and connection state seen through IBleService is the
        // same wherever it is resolved.
        builder.Services.AddSingleton<IBleService, BleService>();
        builder.Services.AddSingleton<IPermission, Permission>();
        builder.Services.AddSingleton<IRotation, RotationService>();
		return builder;
	}

	public static MauiAppBuilder RegisterViews(this MauiAppBuilder builder)
	{

        builder.Services.AddSingleton<AppShell>();
        builder.Services.AddTransient<MainPage>();
        // Routes use the type name, so navigating by nameof(MainPage) resolves to this page, and
        // the container supplies a new transient instance.
        Routing.RegisterRoute(nameof(MainPage), typeof(MainPage));
        builder.Services.AddTransient<SettingsPage>();
        Routing.RegisterRoute(nameof(SettingsPage), typeof(SettingsPage));

        builder.Services.AddTransient<SettingsMenuPage>();
        Routing.RegisterRoute(nameof(SettingsMenuPage), typeof(SettingsMenuPage));

        builder.Services.AddTransient<AboutPage>();
        Routing.RegisterRoute(nameof(AboutPage), typeof(AboutPage));

        builder.Services.AddTransient<DeviceListPage>();
        Routing.RegisterRoute(nameof(DeviceListPage), typeof(DeviceListPage));

        builder.Services.AddTransient<FirmwarePage>();
        Routing.RegisterRoute(nameof(FirmwarePage), typeof(FirmwarePage));

        builder.Services.AddTransient<TroubleshootPage>();
        Routing.RegisterRoute(nameof(TroubleshootPage), typeof(TroubleshootPage));

        builder.Services.AddTransient<WebViewPage>();
        Routing.RegisterRoute(nameof(WebViewPage), typeof(WebViewPage));

        return builder;
	}

	public static MauiAppBuilder RegisterViewModels(this MauiAppBuilder builder)
	{
        // AppShellPageModel is injected into App's constructor, so as a singleton it lives as long
        // as the app; MainPageModel likewise keeps one instance for the whole run.
        builder.Services.AddSingleton<AppShellPageModel>();
        builder.Services.AddSingleton<MainPageModel>();
        builder.Services.AddTransient<SettingsPageModel>();
        builder.Services.AddTransient<SettingsMenuPageModel>();
        builder.Services.AddTransient<AboutPageModel>();
        builder.Services.AddTransient<DeviceListPageModel>();
        builder.Services.AddTransient<FirmwarePageModel>();
        builder.Services.AddTransient<TroubleshootPageModel>();
        builder.Services.AddTransient<WebViewPageModel>();

        return builder;
	}

    private static MauiAppBuilder RegisterFirebaseServices(this MauiAppBuilder builder)
    {
        // InitializeApp runs when this configuration delegate runs, while CrossFirebase.Initialize
        // runs in every Android activity OnCreate with freshly built settings.
        builder.ConfigureLifecycleEvents(events =>
        {
            Firebase.FirebaseApp.InitializeApp(Android.App.Application.Context);
            events.AddAndroid(android => android.OnCreate((activity, _) => CrossFirebase.Initialize(activity, CreateCrossFirebaseSettings())));
        });

        return builder;
    }

    private static CrossFirebaseSettings CreateCrossFirebaseSettings()
    {
        // The arguments follow the constructor's parameter order, so reordering or inserting one
        // silently changes which feature it controls.
        return new CrossFirebaseSettings(true, false, false, true, false, false, false, false, false, null);
    }
}
