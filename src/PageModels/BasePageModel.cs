/*
 * Holds the observable UI state that pages bind to, such as busy and refreshing flags, status
 * text, title and paddings, along with the current device, which the constructor reads from the
 * BLE manager's connected device. The navigation and appearance hooks come in sync and async forms
 * and do nothing by default, so subclasses override only what they need. Disposal runs through a
 * protected virtual Dispose(bool) under a static semaphore. Two static helpers show alerts on the
 * application's main page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui;
using System;
using System.Threading;
using System.Threading.Tasks;
using MideVik.Controllers;
using MideVik.Services;
using MideVik.Utils;

namespace MideVik.PageModels
{
    public abstract partial class BasePageModel : ObservableValidator, IDisposable
    {
        private bool _disposed;

        [ObservableProperty]
        private MideVikDevice _myDevice;

        [ObservableProperty]
        private bool _isBusy;
        [ObservableProperty]
        private bool _isRefreshing;
        [ObservableProperty]
        private bool _isConnecting;
        [ObservableProperty]
        private bool _isEnabled = true;
        [ObservableProperty]
        private string _status = "Please Wait";
        [ObservableProperty]
        private string _titleString = string.Empty;
        [ObservableProperty]
        private Thickness _leftPadding = new Thickness(0, 0, 0, 0);
        [ObservableProperty]
        private Thickness _rightPadding = new Thickness(0, 0, 0, 0);
        [ObservableProperty]
        private Thickness _topPadding;
        [ObservableProperty]
        private Thickness _bottomPadding;
        /// <summary>
        /// Static with a single slot, so every page model instance shares it and their Dispose
        /// calls run one at a time.
        /// </summary>
        private static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1);

        public BasePageModel()
        {
            MyDevice = BleManager.sharedInstance.ConnectedDevice; // do not remove this needed by tabbed pages
        }

        public virtual void OnNavigatedTo(Microsoft.Maui.Controls.NavigatedToEventArgs args) { }
        public virtual void OnNavigatedFrom(Microsoft.Maui.Controls.NavigatedFromEventArgs args) { }
        public virtual void OnNavigatingFrom(Microsoft.Maui.Controls.NavigatingFromEventArgs args) { }
        public virtual void OnAppearing() { }
        public virtual void OnDisappearing() { }
        public virtual Task OnNavigatedToAsync(Microsoft.Maui.Controls.NavigatedToEventArgs args) { return Task.CompletedTask; }
        public virtual Task OnNavigatedFromAsync(Microsoft.Maui.Controls.NavigatedFromEventArgs args) { return Task.CompletedTask; }
        public virtual Task OnNavigatingFromAsync(Microsoft.Maui.Controls.NavigatingFromEventArgs args) { return Task.CompletedTask; }
        public virtual Task OnAppearingAsync() { return Task.CompletedTask; }
        public virtual Task OnDisappearingAsync() { return Task.CompletedTask; }
        /// <summary>
        /// Waits at most 100 ms for the shared semaphore. If it is not obtained, the call returns
        /// without disposing or suppressing finalization, so a later call can still do both. The
        /// _disposed flag makes repeat calls skip Dispose(true), and exceptions are logged instead
        /// of rethrown.
        /// </summary>
        public void Dispose()
        {
            Logger.Console("BaseViewModel Dispose");
            try
            {
                if (semaphoreSlim.Wait(100))
                {
                    if (!_disposed)
                    {
                        Dispose(disposing: true);
                        _disposed = true;
                    }

                    GC.SuppressFinalize(this);
                    semaphoreSlim.Release();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("BaseViewModel Dispose", ex);
            }
        }

        /// <summary>
        /// Override this to release subclass resources. The public Dispose calls it with true at
        /// most once per instance.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Shows nothing when there is no application or main page yet, and logs the error instead
        /// of throwing if the alert fails.
        /// </summary>
        public static async Task DisplayAlert(string title, string message, string okButton)
        {
            try
            {
                if (Microsoft.Maui.Controls.Application.Current == null || Microsoft.Maui.Controls.Application.Current.MainPage == null)
                {
                    return;
                }

                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(title, message, okButton);
            }
            catch (Exception exp)
            {
                Logger.Error("DisplayAlert", exp);
            }
        }

        /// <summary>
        /// Returns true when the user picks the OK button and false for the cancel button, as the
        /// MAUI page alert does.
        /// </summary>
        public static async Task<bool> DisplayAlert(string title, string message, string okButton, string cancelButton)
        {
            return await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(title, message, okButton, cancelButton);
        }
    }
}
