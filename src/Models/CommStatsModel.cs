/*
 * Bindable connection state and counters for one link. ConnectionState and every counter raise
 * PropertyChanged on set. IsConnected and ConnectionStateString are methods computed from
 * ConnectionState on each call, so no change notification exists for them. A binding that needs
 * the text or the connected flag must re-read it after ConnectionState changes. IsScanning is a
 * plain property and announces nothing.
 */
using System.Runtime.CompilerServices;

namespace MideVik.Models
{
    public class CommStatsModel : BaseModel
    {
        /// <summary>
        /// Holds the enum's default value of 0 until first set, so a new instance reports
        /// BLE_STATE_DISCONNECTED and "Disconnected".
        /// </summary>
        private ConnectionStateEnum connectionState;
        public ConnectionStateEnum ConnectionState
        {
            get => connectionState;
            set
            {
                connectionState = value;
                OnPropertyChanged(nameof(ConnectionState));
            }
        }

        /// <summary>
        /// Returns true for every in-progress or established stage: connecting, discovering,
        /// bonding, bonded and connected. It returns false for BLE_STATE_DISCONNECTED, for
        /// BLE_STATE_CONNECTION_FAILED, and for any integer cast to the enum outside its declared
        /// members.
        /// </summary>
        public bool IsConnected()
        {
            switch (ConnectionState)
            {
                case ConnectionStateEnum.BLE_STATE_CONNECTING:
                case ConnectionStateEnum.BLE_STATE_CONNECTED:
                case ConnectionStateEnum.BLE_STATE_BONDED:
                case ConnectionStateEnum.BLE_STATE_DISCOVERING_SERVICES:
                case ConnectionStateEnum.BLE_STATE_DISCOVERING_CHARS:
                case ConnectionStateEnum.BLE_STATE_DISCOVERING_CHARS_DONE:
                case ConnectionStateEnum.BLE_STATE_DISCOVERING_SERVICES_DONE:
                case ConnectionStateEnum.BLE_STATE_BONDING:
                    return true;
            }
            return false;
        }

        public bool IsScanning { get; set; }

        /// <summary>
        /// Maps each declared state to display text. Any value outside the enum, for example
        /// (ConnectionStateEnum)42, falls to default and yields "Error". A new enum member also
        /// needs a case here, or it will show as "Error" too.
        /// </summary>
        public string ConnectionStateString()
        {
            string conState = "";
            switch (ConnectionState)
            {
                case ConnectionStateEnum.BLE_STATE_DISCONNECTED:
                    conState = "Disconnected";
                    break;
                case ConnectionStateEnum.BLE_STATE_CONNECTING:
                    conState = "Connecting";
                    break;
                case ConnectionStateEnum.BLE_STATE_DISCOVERING_SERVICES:
                    conState = "Discovering services";
                    break;
                case ConnectionStateEnum.BLE_STATE_DISCOVERING_SERVICES_DONE:
                    conState = "Discovering services done";
                    break;
                case ConnectionStateEnum.BLE_STATE_DISCOVERING_CHARS:
                    conState = "Discovering characteristics";
                    break;
                case ConnectionStateEnum.BLE_STATE_DISCOVERING_CHARS_DONE:
                    conState = "Discovering characteristics done";
                    break;
                case ConnectionStateEnum.BLE_STATE_BONDING:
                    conState = "Bonding";
                    break;
                case ConnectionStateEnum.BLE_STATE_BONDED:
                    conState = "Bonded";
                    break;
                case ConnectionStateEnum.BLE_STATE_CONNECTED:
                    conState = "Connected";
                    break;
                case ConnectionStateEnum.BLE_STATE_CONNECTION_FAILED:
                    conState = "Connection Failed";
                    break;
                default:
                    conState = "Error";
                    break;
            }
            return conState;
        }

        /// <summary>
        /// Each counter setter only stores the value and notifies, with no increment of its own. A
        /// caller writing Connect++ goes through the getter and then the setter, raising one
        /// PropertyChanged per step. Nothing here bounds or resets these values.
        /// </summary>
        private int connect;
        public int Connect
        {
            get => connect;
            set
            {
                connect = value;
                OnPropertyChanged(nameof(Connect));
            }
        }

        private int connectFailed;
        public int ConnectFailed
        {
            get => connectFailed;
            set
            {
                connectFailed = value;
                OnPropertyChanged(nameof(ConnectFailed));
            }
        }

        private int disconnect;
        public int Disconnect
        {
            get => disconnect;
            set
            {
                disconnect = value;
                OnPropertyChanged(nameof(Disconnect));
            }
        }

        private int write;
        public int Write
        {
            get => write;
            set
            {
                write = value;
                OnPropertyChanged(nameof(Write));
            }
        }

        private int read;
        public int Read
        {
            get => read;
            set
            {
                read = value;
                OnPropertyChanged(nameof(Read));
            }
        }

        private int update;
        public int Update
        {
            get => update;
            set
            {
                update = value;
                OnPropertyChanged(nameof(Update));
            }
        }

        private int rx;
        public int Rx
        {
            get => rx;
            set
            {
                rx = value;
                OnPropertyChanged(nameof(Rx));
            }
        }

        private int retry;
        public int Retry
        {
            get => retry;
            set
            {
                retry = value;
                OnPropertyChanged(nameof(Retry));
            }
        }

        private int error;
        public int Error
        {
            get => error;
            set
            {
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// This RSSI value is separate from BleDeviceModel.Rssi, and nothing in this class copies
        /// one into the other.
        /// </summary>
        private int rssi;
        public int RSSI
        {
            get => rssi;
            set
            {
                rssi = value;
                OnPropertyChanged(nameof(RSSI));
            }
        }
    }
}
