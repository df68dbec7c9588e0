/*
 * Serves as the app-wide entry point to BLE: it wraps the platform IBleService obtained from
 * ServiceHelper and registers itself as that service's listener. Most calls pass straight through.
 * ReadCharacteristic and PerformQuery are serialized by the DeviceBusy flag, which GetBleLock
 * takes and each of their normal returns releases. PerformQuery writes an index byte, then waits
 * for the reply notification, which arrives through CharacteristicValueChanged and is kept in
 * QueryBytes. Listener events are re-sent on the main thread through MessagingCenter for
 * subscribers.
 */
using System;
using System.Threading.Tasks;
using MideVik.Controllers;
using MideVik.Helpers;
using MideVik.Interfaces;
using MideVik.Models;
using MideVik.Utils;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using System.Threading;

namespace MideVik.Services
{
    public class BleManager : IBleManager, BleCallbackInterface
    {
        /// <summary>
        /// The instance is built when the type is first used, so ServiceHelper must already supply
        /// IBleService by then. The constructor registers this instance as a listener.
        /// </summary>
        public static BleManager sharedInstance = new BleManager();

        public const string BLE_API_VERSION = "1";

        public const string MC_DEVICE_FOUND = "MC_DEVICE_FOUND";
        public const string MC_AIRSENSE_DEVICE_FOUND = "MC_AIRSENSE_DEVICE_FOUND";
        public const string MC_DEVICE_REMOVED = "MC_DEVICE_REMOVED";
        public const string MC_DEVICE_CONNECTED = "MC_DEVICE_CONNECTED";
        public const string MC_DEVICE_DISCONNECTED = "MC_DEVICE_DISCONNECTED";
        public const string MC_UPDATED_CHARACTERISTIC = "MC_UPDATED_CHARACTERISTIC";
        public const string TargetPressureServiceUuid = "0003ABCD-0000-1000-8000-00805F9B0131";
        public const string TargetPressureUuid = "00031234-0000-1000-8000-00805F9B0131";
        public const string BagTypeUuid = "8070D7A0-8C69-47FC-81E3-3F76DC93BAC6";
        public const string DutyCycleUuid = "E1FC2CA1-7E10-4F98-A8B3-0764F70AD668";
        public const string ManifoldDataServiceUuid = "00000000-0000-1000-8000-00805F9B34FB";
        public const string CurrentPressureUuid = "00000000-0000-1000-8000-00805F9B34FB";
        public const string FirmwareVersionUuid = "8C6BDECE-42C0-44CB-8903-D5E865373B43";
        public const string ActiveFaultsUuid = "E41646AA-1F1A-4D02-9931-636BF2B28909";
        public const string DormantFaultsUuid = "29C4D7E3-C0C4-4CB3-A341-6F5FCD2B0AB7";
        public const string PresetAndUsageDataUuid = "DD9C9E81-40C0-4918-BDFD-5DA9B5D9E5F7";
        public const string ManifoldControlServiceUuid = "A3F4E619-1E81-4806-A0B6-FB73713A49E9";
        public const string BootloaderResetUuid = "CB16F1A5-0E7A-45AE-9B0A-36B1CCF059A9";

        public const string BootloaderServiceUuid = "00060000-F8CE-11E4-ABF4-0002A5D5C51B";
        public const string BootloaderCommandUuid = "00060001-F8CE-11E4-ABF4-0002A5D5C51B";

        public MideVikDevice ConnectedDevice { get; set; }

        private IBleService appBleService;

        /// <summary>
        /// This is the total number of read attempts ReadCharacteristic makes, not extra retries
        /// after the first.
        /// </summary>
        public const byte MaxRetries = 7;

        /// <summary>
        /// Set by GetBleLock and cleared by ReleaseBleLock, so one read or query runs at a time.
        /// </summary>
        private bool DeviceBusy;
        /// <summary>
        /// CharacteristicValueChanged sets this when the PresetAndUsageDataUuid reply arrives.
        /// PerformQuery clears it before writing and then polls it.
        /// </summary>
        private bool QueryReceived;
        private byte[] QueryBytes;

        public BleManager()
        {
            appBleService = ServiceHelper.GetService<IBleService>();
            ConnectedDevice = new MideVikDevice();
            appBleService.AddCallbackListener(this);
            Logger.Debug("BleService init");
        }

        public Boolean StartScanning()
        {
            return appBleService.StartScanning();
        }

        public void SetReconnectInfo(string reconnectAddress, string reconnectName)
        {
            appBleService.SetReconnectInfo(reconnectAddress, reconnectName);
        }

        public Boolean IsBootloader()
        {
            return appBleService.IsBootloader();
        }

        public Boolean IsRemote()
        {
            return appBleService.IsRemote();
        }

        public bool DeviceIsBonded(string address)
        {
            return appBleService.DeviceIsBonded(address);
        }

        public async Task<byte[]> ReadCharacteristic(String serviceUuidString, String charUuidString)
        {
            // A null here means the lock could not be taken within GetBleLock's wait, and no read
            // was attempted.
            if (await GetBleLock() == false)
            {
                return null;
            }

            // With MaxRetries at 7, retries runs 0 through 6 and the loop makes seven reads. After
            // the seventh null, ++retries becomes 7 and the loop ends.
            int retries = 0;
            do
            {
                byte[] bytes = await appBleService.ReadCharacteristic(serviceUuidString, charUuidString);
                if (bytes != null)
                {
                    // The lock is released before each return, success or failure. Leaving it set
                    // would make later reads and queries wait out GetBleLock and fail.
                    ReleaseBleLock();
                    return bytes;
                }
                else
                {
                    Logger.Event("Read retry: " + charUuidString);
                }
            }
            while (++retries < MaxRetries);
            Logger.Event("Read failed: " + charUuidString);
            ReleaseBleLock();
            return null;
        }

        public async Task<BleConnectResponseEnum> ConnectToDevice(String address, String bleName, CancellationTokenSource cancellationTokenSource)
        {
            return await appBleService.ConnectToDevice(address, bleName, cancellationTokenSource);
        }

        public async Task<byte[]> PerformQuery(byte index)
        {
            if (await GetBleLock() == false)
            {
                return null;
            }

            try
            {
                // The flag is cleared before the write so an earlier reply cannot end this wait.
                // The flag is set by the listener callback, not by WriteCharacteristic.
                QueryReceived = false;
                await appBleService.WriteCharacteristic(ManifoldDataServiceUuid, PresetAndUsageDataUuid, new byte[] { index });
                int count = 0;
                // wait for response
                while (QueryReceived == false)
                {
                    await Task.Delay(1);
                    // The wait gives up after 501 polls of Task.Delay(1), so at least about half a
                    // second, and returns null. A reply arriving later still updates QueryBytes
                    // and is broadcast.
                    if (++count > 500)
                    {
                        Logger.Event("PerformQuery timeout");
                        ReleaseBleLock();
                        return null;
                    }
                }
                ReleaseBleLock();
                return QueryBytes;
            }
            catch (Exception ex)
            {
                // A failing write is logged and falls through to the release and null return
                // below.
                Logger.Event("PerformQuery ex:" + ex);
            }
            ReleaseBleLock();
            return null;
        }

        #region setup

        public async Task<bool> RequestPermission()
        {
            Logger.Debug("RequestPermission");
            if(!await ServiceHelper.GetService<IPermission>().RequestBLEPermission())
            {
                Logger.Debug("Error requesting BLE permission");
                // On a denied or failed request, the user sees an alert on the current MainPage
                // before false is returned.
                await Application.Current.MainPage.DisplayAlert("", "Error requesting BLE permission", "OK");
                return false;
            }
            Logger.Debug("BLE permission granted");

            return true;
        }

        #endregion

        #region private

        /// <summary>
        /// Polls DeviceBusy up to 1000 times at 1 ms delays, returning false when it stays set, and
        /// taking the lock once it is clear.
        /// </summary>
        private async Task<bool> GetBleLock()
        {
            int timeout = 0;
            while (DeviceBusy == true)
            {
                await Task.Delay(1);
                if (++timeout > 1000)
                {
                    Logger.Event("Failed to get ble lock");
                    return false;
                }
            }
            DeviceBusy = true;
            return true;
        }

        private void ReleaseBleLock()
        {
            // Clearing the flag lets a waiting or later GetBleLock take the lock.
            DeviceBusy = false;
        }

        #endregion

        #region BleCallbackInterface

        void BleCallbackInterface.DeviceFound(BleDeviceModel bleDevice)
        {
            // Platform callbacks can arrive on other threads, so each message is posted to the
            // main thread before MessagingCenter sends it.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                MessagingCenter.Send(this, MC_DEVICE_FOUND, bleDevice);
            });
        }

        void BleCallbackInterface.DeviceConnected(BleDeviceModel bleDevice)
        {
            // These values are stored before the message is posted, so subscribers to
            // MC_DEVICE_CONNECTED already find them in AppPreferences and ConnectedDevice.
            AppPreferences.ReconnectAddress = bleDevice.BleAddress;
            AppPreferences.ReconnectName = bleDevice.BleName;

            ConnectedDevice.BleAddress = bleDevice.BleAddress;
            ConnectedDevice.BleName = bleDevice.BleName;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                MessagingCenter.Send(this, MC_DEVICE_CONNECTED, bleDevice);
            });
        }

        void BleCallbackInterface.DeviceDisconnected()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                MessagingCenter.Send(this, MC_DEVICE_DISCONNECTED);
            });
        }

        void BleCallbackInterface.CharacteristicValueChanged(string uuid, byte[] bytes)
        {
            // The incoming UUID is uppercased again before comparing, so a lowercase UUID from any
            // caller still matches the uppercase constant.
            if (uuid.ToUpper().Equals(PresetAndUsageDataUuid))
            {
                // This is the reply that ends the PerformQuery wait, kept before the flag is set;
                // it is also passed on to screens below like any other update.
                QueryBytes = bytes;
                QueryReceived = true;
            }
            MainThread.BeginInvokeOnMainThread(() =>
            {
                MessagingCenter.Send(this, MC_UPDATED_CHARACTERISTIC, new UpdatedChar { CharUuid = uuid, Bytes = bytes });
            });
        }

        #endregion

    }

    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected,
        Limited
    }

    public interface IBleManager
    {
        MideVikDevice ConnectedDevice { get; set; }
        Task<BleConnectResponseEnum> ConnectToDevice(string address, string bleName, CancellationTokenSource cancellationTokenSource);
        bool DeviceIsBonded(string address);
        Task<byte[]> PerformQuery(byte index);
        Task<byte[]> ReadCharacteristic(string serviceUuidString, string charUuidString);
        Task<bool> RequestPermission();
        bool StartScanning();
    }

}
