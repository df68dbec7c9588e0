/*
 * Lists nearby BLE devices for one mode, local or remote, which is set by the IsRemote navigation
 * query, and connects to the device the user taps. While the page is visible it scans and handles
 * device-found messages: it adds new advertising devices of the matching mode at the top of the
 * list and updates the signal data of devices already listed. A tap runs MenuSelected, which
 * disconnects any current device and then calls ConnectToDevice. ConnectToDevice connects with a
 * cancellable token, saves the mode and navigates away on success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MideVik.Interfaces;
using MideVik.Models;
using MideVik.Services;
using MideVik.Utils;

namespace MideVik.PageModels {
    [QueryProperty("IsRemote", "IsRemote")]
    public partial class DeviceListPageModel : BasePageModel {
        IBleService _bleService;
        public ListView DeviceListView;
        /// <summary>
        /// Replaced on each attempt in ConnectToDevice and cancelled by CancelCommand. MenuSelected
        /// checks it after the attempt to tell a user cancel apart from a failure.
        /// </summary>
        private CancellationTokenSource ConnectCancellationTokenSource;

        [ObservableProperty]
        private bool _isRemote;
        private bool isHelpVisible;

        public ObservableCollection<BleDeviceModel> ListDevices { get; set; }

        public DeviceListPageModel(IBleService bleService) {
            _bleService = bleService;
            ListDevices = new ObservableCollection<BleDeviceModel>();
            IsHelpVisible = true;
        }

        public override void OnNavigatedTo(Microsoft.Maui.Controls.NavigatedToEventArgs args) {
            base.OnNavigatedTo(args);

            // Rebuilt on every arrival, so the list starts with at most the connected device and
            // scanning adds the rest.
            ReloadDeviceList();
        }

        public override async Task OnAppearingAsync() {
            await base.OnAppearingAsync();

            // No new scan starts while a connection attempt is in progress.
            if (!IsConnecting) {
                _bleService.StartScanning();
            }

            // Existing entries are updated in place. New entries are inserted only on the main
            // thread, because the collection feeds the bound list.
            Microsoft.Maui.Controls.MessagingCenter.Subscribe<BleManager, BleDeviceModel>(this, BleManager.MC_DEVICE_FOUND, (sender, bleDevice) => {
                try {
                    if (!bleDevice.IsAdvertising) {
                        return;
                    }

                    if (bleDevice.IsRemote != IsRemote) {
                        return;
                    }

                    lock (ListDevices) {
                        // Matches by a case-insensitive substring test on the address, so a found
                        // address of aa:bb:cc matches a stored entry of AA:BB:CC.
                        var devices = ListDevices.Where(x => x.BleAddress.ToLower().Contains(bleDevice.BleAddress.ToLower()));

                        if (devices.Count() == 0) {
                            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => {
                                // Checked again inside the queued action, because another found
                                // message for the same address can queue its own insert before
                                // this one runs. Without this check the device would be listed
                                // twice.
                                lock (ListDevices) {
                                    if (ListDevices.Where(x => x.BleAddress.ToLower().Contains(bleDevice.BleAddress.ToLower())).Count() == 0) {
                                        bleDevice.Status = "Tap to connect";

                                        ListDevices.Insert(0, bleDevice);
                                        IsHelpVisible = false;
                                        Logger.Debug($"Added: {bleDevice.BleAddress}");
                                    }
                                }
                            });
                        } else {
                            // Signal strength and timestamp are copied on every message. Address
                            // and name are filled in only when the stored entry has none.
                            foreach (var device in devices) {
                                if (string.IsNullOrEmpty(device.BleAddress)) {
                                    device.BleAddress = bleDevice.BleAddress;
                                }
                                if (string.IsNullOrEmpty(device.BleName)) {
                                    device.BleName = "New Device";
                                }
                                device.Rssi = bleDevice.Rssi;
                                device.LastUpdate = bleDevice.LastUpdate;
                            }
                        }
                    }
                } catch (Exception ex) {
                    Logger.Event($"MC_DEVICE_FOUND ex: {ex}");
                }
            });

            // A connection reported by the manager rebuilds the list, so the connected device
            // shows as Connected.
            Microsoft.Maui.Controls.MessagingCenter.Subscribe<BleManager, BleDeviceModel>(this, BleManager.MC_DEVICE_CONNECTED, (sender, bleDevice) => {
                ReloadDeviceList();
            });
        }

        public override void OnDisappearing() {
            base.OnDisappearing();
            Microsoft.Maui.Controls.MessagingCenter.Unsubscribe<BleManager, BleDeviceModel>(this, BleManager.MC_DEVICE_FOUND);
            Microsoft.Maui.Controls.MessagingCenter.Unsubscribe<BleManager, BleDeviceModel>(this, BleManager.MC_DEVICE_CONNECTED);

            // Scanning is stopped only while a device is connected; otherwise it is left as it is.
            if (_bleService.CommStatsModel().IsConnected()) {
                _bleService.StopScanning();
            }
        }

        public Command BackCommand {
            get {
                return new Command(async () => {
                    await Microsoft.Maui.Controls.Shell.Current.GoToAsync("..");
                });
            }
        }

        public Command RefreshCommand {
            get {
                return new Command(() => {
                    if (IsBusy) {
                        return;
                    }

                    // Both are set within one synchronous call, which also ends the
                    // pull-to-refresh indicator. The whole reload is skipped while a connection
                    // attempt holds IsBusy.
                    IsRefreshing = true;
                    ReloadDeviceList();
                    IsRefreshing = false;
                });
            }
        }

        public Command CancelCommand {
            get {
                return new Command(() => {
                    // Cancelling makes MenuSelected return right after the connect attempt,
                    // skipping its error alerts.
                    if (ConnectCancellationTokenSource != null && !ConnectCancellationTokenSource.IsCancellationRequested) {
                        ConnectCancellationTokenSource.Cancel();
                    }
                    IsBusy = false;
                });
            }
        }

        public bool IsHelpVisible {
            get { return isHelpVisible; }
            set { SetProperty(ref isHelpVisible, value); }
        }

        /// <summary>
        /// The generated command will not run again while an execution is still in progress, so
        /// double taps cannot start parallel connects.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = false)]
        async Task MenuSelected(object obj) {
            var bleDevice = obj as BleDeviceModel;

            if (bleDevice == null) {
                return;
            }

            // Tapping the row of a connected or reconnecting device disconnects it instead of
            // connecting again.
            if (bleDevice.Status.Equals("Connected") || bleDevice.Status.Equals("Reconnecting")) {
                bleDevice.Status = "Tap to connect";
                await MyDevice.Disconnect();
                return;
            }

            // Before connecting to another device, the current device's rows are marked as not
            // connected and that device is disconnected, so only one link is open at a time.
            if (_bleService.CommStatsModel().ConnectionState == ConnectionStateEnum.BLE_STATE_CONNECTED) {
                foreach (var device in ListDevices) {
                    if (device.BleAddress.Equals(MyDevice.BleAddress)) {
                        device.Status = "Tap to connect";
                    }
                }

                await MyDevice.Disconnect();
            }

            IsConnecting = true;
            bleDevice.Status = "Connecting";

            var result = await ConnectToDevice(bleDevice);

            // IsConnecting is cleared on a cancelled attempt as well, so the next appearance of
            // the page can start scanning.
            if (ConnectCancellationTokenSource?.IsCancellationRequested ?? false) {
                IsConnecting = false;
                return;
            }

            if (result == BleConnectResponseEnum.Error) {
                await DisplayAlert("Error Connecting", "Please try again. You can also try restarting the device, your phone or both.", "OK");
            } else if (result == BleConnectResponseEnum.PairingError) {
                await DisplayAlert("Error Connecting", "Please ensure that the device is in pairing mode. Pairing mode is enabled with the display or by power cycling the device.", "OK");
            }

            IsConnecting = false;
        }

        /// <summary>
        /// Leaves at most one entry: the connected device, marked Connected, and only when its
        /// remote flag equals this page's mode. Otherwise the list stays empty until scanning fills
        /// it.
        /// </summary>
        void ReloadDeviceList() {
            lock (ListDevices) {
                ListDevices.Clear();

                if (_bleService.CommStatsModel().ConnectionState == ConnectionStateEnum.BLE_STATE_CONNECTED) {
                    if (MyDevice.IsRemote == IsRemote) {
                        ListDevices.Add(new BleDeviceModel { BleAddress = MyDevice.BleAddress, BleName = MyDevice.BleName, Status = "Connected" });
                        IsHelpVisible = false;
                    }
                }
            }
        }

        async Task<BleConnectResponseEnum> ConnectToDevice(BleDeviceModel bleDevice) {
            // A second call during an attempt returns Error at once and leaves the token source
            // unchanged.
            if (IsBusy) {
                return BleConnectResponseEnum.Error;
            }

            Status = "Connecting";
            IsBusy = true;

            // Each attempt gets a new source, so a cancel from an earlier attempt cannot stop this
            // one.
            ConnectCancellationTokenSource = new CancellationTokenSource();
            var response = await MyDevice.Connect(bleDevice.BleAddress, bleDevice.BleName, ConnectCancellationTokenSource);

            if (response == BleConnectResponseEnum.NoError) {
                MyDevice.FirmwareVersion = "";
                MyDevice.BootloaderVersion = "";
                MyDevice.BleAddress = bleDevice.BleAddress;
                MyDevice.BleAddress = bleDevice.BleAddress;
                MyDevice.BleName = bleDevice.BleName;
                IsBusy = false;

                // The mode is stored on the device and in preferences for reconnects. Remote mode
                // goes back one page with IsRemote=true in the query, and local mode pops to the
                // root page.
                if (IsRemote) {
                    MyDevice.IsRemote = true;
                    AppPreferences.ReconnectAddressIsRemote = true;
                    await Microsoft.Maui.Controls.Shell.Current.GoToAsync($"..?IsRemote={true}");
                } else {
                    AppPreferences.ReconnectAddressIsRemote = false;
                    MyDevice.IsRemote = false;
                    await Microsoft.Maui.Controls.Shell.Current.Navigation.PopToRootAsync();
                }
            } else {
                // On failure the row shows the error and scanning starts again, so the list keeps
                // updating.
                bleDevice.Status = "Error connecting";
                _bleService.StartScanning();
                IsBusy = false;
            }

            return response;
        }
    }
}
