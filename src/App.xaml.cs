using MideVik.Utils;
using MideVik.Helpers;
using MideVik.PageModels;
using MideVik.Interfaces;
using MideVik.Services;
using MideVik.Models;

namespace MideVik
{

    public partial class App : Application
    {
        /// <summary>
        /// Holds the pending delayed disconnect; OnResume and a later OnSleep cancel it.
        /// </summary>
        CancellationTokenSource? DisconnectCancellationTokenSource;
        public static bool IsBackground { get; set; }
        bool restartScanning;
        /// <summary>
        /// Set by the background disconnect so OnResume returns to the root page, because device
        /// pages would be stale.
        /// </summary>
        bool popToRoot;

        public AppShellPageModel pageModel;
        public App(AppShellPageModel _pageModel)
        {
            pageModel = _pageModel;
            InitializeComponent();
            // Handler mappings are appended here, before any window is created, so every control
            // picks them up.
#if ANDROID
            var customHandler = new CustomHandlers();
            customHandler.ModifyScrollView();
            customHandler.ModifyEntry();
            customHandler.ModifyButton();
            customHandler.ModifyImageButton();
#endif

            Logger.Init();
            Logger.LoggerEnabled = true;
            Logger.AnalyticsEnabled = true;
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(new AppShell(pageModel));
        }

        protected override void OnStart()
        {
            Logger.Event("OnStart");
            base.OnStart();
        }

        protected override void OnSleep()
        {
            Logger.Event("OnSleep");
            IsBackground = true;

            if (BleManager.sharedInstance.ConnectedDevice.IsConnected())
            {
                // Cancels any earlier pending disconnect so that only the newest one is active.
                DisconnectCancellationTokenSource?.Cancel();
                DisconnectCancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = DisconnectCancellationTokenSource.Token;

                Task.Run(async () =>
                {
                    Logger.Event("Scheduled disconnect on sleep");

                    try
                    {
                        // cancel this task is OnResume is called quickly
                        await Task.Delay(30000, cancellationToken);
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        Logger.Event("Disconnect on sleep after delay");
                        restartScanning = true;
                        popToRoot = true;
                        // Listeners are told about the disconnect before the link actually drops.
                        MessagingCenter.Send<BleManager>(BleManager.sharedInstance, BleManager.MC_DEVICE_DISCONNECTED);
                        await BleManager.sharedInstance.ConnectedDevice.Disconnect();
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.Event("Disconnect canceled");
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Disconnect on sleep", e);
                    }
                });
            }

            var bleService = ServiceHelper.GetService<IBleService>();
            // Scanning is stopped in the background and remembered so that OnResume can start it
            // again.
            if (bleService.CommStatsModel()?.IsScanning == true)
            {
                restartScanning = true;
                bleService.StopScanning();
            }
            
            base.OnSleep();
        }

        protected override void OnResume()
        {
            // Cancelling first keeps a delayed disconnect from firing after the app is back in the
            // foreground.
            DisconnectCancellationTokenSource?.Cancel();
            Logger.Event("OnResume");
            IsBackground = false;

            if (popToRoot)
            {
                popToRoot = false;
                // The returned task is not awaited, so the pop runs while resume continues.
                Shell.Current.Navigation.PopToRootAsync(true);
            }
            if (restartScanning)
            {
                restartScanning = false;
                Logger.Event("Start scanning on resume");
                BleManager.sharedInstance.SetReconnectInfo(AppPreferences.ReconnectAddress, AppPreferences.ReconnectName);
                Task.Run(async () => 
                {
                   var bleService = ServiceHelper.GetService<IBleService>();
                   var cmdstats = bleService.CommStatsModel();
                   int count = 0;
                   // Polls about every 1 ms, up to 500 times, for a pending disconnect to finish
                   // before scanning starts; in practice each Task.Delay takes longer than that.
                   while( cmdstats.ConnectionState == ConnectionStateEnum.BLE_STATE_CONNECTED)
                   {
                       Logger.Debug("Waiting for resume disconnect: " + count);
                       await Task.Delay(1);
                       if(count++ >= 500)
                       {
                           Logger.Debug("Timeout waiting for resume disconnect");
                           break;
                       }
                   }
                    bleService.StartScanning();
                });
            }
            // Handle when your app resumes
            base.OnResume();
        }
    }

}
