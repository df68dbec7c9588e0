/*
 * Declares the BLE contracts: a callback interface for found, connected and disconnected devices
 * and for characteristic value changes; a result enum for connection attempts; and a scanning
 * interface. The main service registers listeners, scans, connects with cancellation, stores
 * reconnect info, keeps communication statistics, and reads or writes characteristics addressed by
 * service and characteristic UUID strings.
 */
using System.Threading.Tasks;
using System.Threading;
using MideVik.Models;

namespace MideVik.Interfaces
{
    public interface BleCallbackInterface
    {
        void DeviceFound(BleDeviceModel bleDeviceModel);
        void DeviceConnected(BleDeviceModel bleDeviceModel);
        void DeviceDisconnected();
        void CharacteristicValueChanged(string uuid, byte[] value);
    }
    public enum BleConnectResponseEnum
    {
        NoError = 0,
        Error,
        PairingError,
        Canceled,
    }

    public interface IBleScanningService
    {
        bool StartScanning();
        bool StopScanning();
    }

    public interface IBleService
    {
        void AddCallbackListener(BleCallbackInterface bleCallbackInterface);
        void RemoveCallbackListener(BleCallbackInterface bleCallbackInterface);
        bool StartScanning();
        bool StopScanning();
        bool IsBootloader();
        bool IsRemote();
        void SetReconnectInfo(string reconnectAddress, string reconnectName);
        CommStatsModel CommStatsModel();
        void ClearCommStats();
        bool DeviceIsBonded(string address);
        Task<BleConnectResponseEnum> ConnectToDevice(string uuidString, string bleName, CancellationTokenSource cancellationTokenSource);
        Task<bool> Disconnect(bool clearReconnect, int reconnectDelay);
        /// <summary>
        /// The preset controller treats false as a failed write and leaves its stored pressure
        /// unchanged.
        /// </summary>
        Task<bool> WriteCharacteristic(string serviceUuidString, string charUuidString, byte[] value);
        Task<byte[]> ReadCharacteristic(string serviceUuidString, string charUuidString);
    }
}
