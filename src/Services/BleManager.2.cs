using System.Threading;
using System.Threading.Tasks;
using MideVik.Controllers;
using MideVik.Helpers;
using MideVik.Interfaces;
using MideVik.Utils;

namespace MideVik.Services
{
    /// <summary>
    /// App-level connection state; Limited is a separate state from Connected.
    /// </summary>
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
        /// <summary>
        /// Queries the connected device by index and returns the raw reply bytes.
        /// </summary>
        Task<byte[]> PerformQuery(byte index);
        Task<byte[]> ReadCharacteristic(string serviceUuidString, string charUuidString);
        /// <summary>
        /// Returns whether the permissions needed for BLE were granted.
        /// </summary>
        Task<bool> RequestPermission();
        bool StartScanning();
    }

}
