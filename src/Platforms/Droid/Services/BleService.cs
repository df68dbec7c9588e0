/*
 * Manages one Bluetooth Low Energy link on Android: scanning, bonding, connecting, service
 * discovery, notification setup, characteristic reads and writes, and disconnecting. The state
 * that coordinates everything is commStatsModel.ConnectionState. ConnectToDevice sets some states
 * itself, then polls through WaitForState for other states that are set from outside this class.
 * Reads, writes and descriptor writes work the same way: the method clears a flag (mReadChar,
 * mWriteChar, mDescriptorWrite), starts the operation and polls until something else sets the flag
 * or a timeout passes. Any connect attempt that ends in a state other than connected tears down
 * the GATT and restarts scanning, and scanning restarts itself every 15 seconds until it is
 * stopped or a connection is made.
 */
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Java.Util;
using Microsoft.Maui.ApplicationModel;
using MideVik.Interfaces;
using MideVik.Models;
using MideVik.Services;
using MideVik.Utils;

namespace MideVik.Platforms.Droid.Services
{
    public class BleService : BluetoothGattCallback, IBleService
    {
        /// <summary>
        /// Cached by getBluetoothAdapter on first use and reused after that.
        /// </summary>
        private BluetoothAdapter? bluetoothAdapter;
        /// <summary>
        /// Callback object passed to ConnectGatt; set to null whenever the GATT is torn down.
        /// </summary>
        public LeBluetoothGattCallback leBluetoothGattCallback;
        public BluetoothGatt? bluetoothGatt;
        public BluetoothDevice? bluetoothDevice;
        /// <summary>
        /// Name passed to the last ConnectToDevice call; IsRemote uses it when the device reports
        /// no name.
        /// </summary>
        private string? bluetoothDeviceName;
        /// <summary>
        /// A non-null value marks an active scan; StopScanning stops the scan only while this is
        /// set, then clears it.
        /// </summary>
        private LeScanCallback leScanCallback;
        /// <summary>
        /// Set after a successful connect, by SetReconnectInfo, and by Disconnect, which may clear
        /// it and restore it later.
        /// </summary>
        public string? ReconnectAddress;
        public string? ReconnectName;

        /// <summary>
        /// Device cache that bleDeviceForDevice searches and appends to under a lock on this list.
        /// </summary>
        public List<BleDeviceModel> BleDeviceModels = new List<BleDeviceModel>();

        /// <summary>
        /// Listeners told about a completed connection; ConnectToDevice iterates over a copy of
        /// this list.
        /// </summary>
        public List<BleCallbackInterface> listeners = new List<BleCallbackInterface>();

        public const uint EngineeringPasskey = 97593579;

        /// <summary>
        /// Read handshake: mReadCharUuid is set only while a read is pending, mReadChar is polled
        /// until it becomes true from outside, and mReadBytes is the value returned.
        /// </summary>
        public Java.Util.UUID? mReadCharUuid;
        public bool mReadChar;
        public byte[]? mReadBytes;
        /// <summary>
        /// Write handshake: WriteCharacteristic clears mWriteChar and waits for it to become true
        /// from outside.
        /// </summary>
        public Java.Util.UUID? mWriteCharUuid;
        public bool mWriteChar;
        /// <summary>
        /// Cleared by SetNotify before each CCCD write; SetNotify waits until it becomes true from
        /// outside.
        /// </summary>
        public bool mDescriptorWrite;

        public int servicesCount = 0;
        public int servicesDiscovered = 0;
        /// <summary>
        /// Holds the counters and the connection and scanning state that every wait loop in this
        /// class polls.
        /// </summary>
        private CommStatsModel commStatsModel;

        /// <summary>
        /// Poll step in milliseconds. Timeouts add these nominal values, so real elapsed time can
        /// be longer because Task.Delay rounds up to timer resolution.
        /// </summary>
        private int BLE_WRITE_DELAY = 1;
        private int BLE_READ_DELAY = 1;

        /// <summary>
        /// Cancels the pending 15-second rescan when a new scan replaces it.
        /// </summary>
        private CancellationTokenSource? ScanningCancellationTokenSource;

        public BleService()
        {
            // Every 30 seconds, a connected link asks for an RSSI reading. If the state says
            // connected but no GATT exists, an error is counted and returning false stops this
            // timer for good. Returning true keeps it running.
            commStatsModel = new CommStatsModel();

            Microsoft.Maui.Controls.Device.StartTimer(TimeSpan.FromSeconds(30), () =>
            {
                if (commStatsModel.ConnectionState == ConnectionStateEnum.BLE_STATE_CONNECTED)
                {
                    if (bluetoothGatt == null)
                    {
                        commStatsModel.Error++;
                        return false;
                    }
                    bluetoothGatt?.ReadRemoteRssi();
                }
                return true;
            });
        }

        /// <summary>
        /// Looks up a device by a case-insensitive substring match of its address and returns the
        /// first match. If there is no match, it adds a new entry with Rssi 0. Example: address
        /// "AA:BB" matches a stored "aa:bb:cc".
        /// </summary>
        public BleDeviceModel bleDeviceForDevice(BluetoothDevice bluetoothDevice)
        {
            lock (BleDeviceModels)
            {
                var bleDeviceModels = BleDeviceModels.Where(x => x.BleAddress.ToLower().Contains(bluetoothDevice.Address!.ToLower()));
                if (bleDeviceModels.Count() >= 1)
                {
                    return bleDeviceModels.First();
                }
                BleDeviceModel bleDeviceModel = new BleDeviceModel()
                {
                    BleName = bluetoothDevice.Name,
                    BleAddress = bluetoothDevice.Address,
                    Rssi = 0
                };
                BleDeviceModels.Add(bleDeviceModel);
                return bleDeviceModel;
            }
        }

        /// <summary>
        /// Creates the adapter once from the "bluetooth" system service, then returns the cached
        /// value.
        /// </summary>
        private BluetoothAdapter getBluetoothAdapter()
        {
            if (bluetoothAdapter == null)
            {
                var btMan = (BluetoothManager?)Android.App.Application.Context.GetSystemService("bluetooth");
                bluetoothAdapter = btMan!.Adapter!;
            }
            return bluetoothAdapter;
        }

        /// <summary>
        /// Get Communication statistics data
        /// </summary>
        /// <returns></returns>
        public CommStatsModel CommStatsModel()
        {
            return commStatsModel;
        }

        /// <summary>
        /// Reset all communication statisctical data
        /// </summary>
        public void ClearCommStats()
        {
            // Only the counters are reset; ConnectionState and IsScanning are left unchanged.
            commStatsModel.Read = 0;
            commStatsModel.Write = 0;
            commStatsModel.Update = 0;
            commStatsModel.Error = 0;
            commStatsModel.Connect = 0;
            commStatsModel.ConnectFailed = 0;
            commStatsModel.Disconnect = 0;
        }

        /// <summary>
        /// Adds listener to the BLE device, watches for connect/disconnect responses
        /// </summary>
        public void AddCallbackListener(BleCallbackInterface bleCallbackInterface)
        {
            // No duplicate check, so a listener added twice is called twice on each connect.
            listeners.Add(bleCallbackInterface);
        }

        /// <summary>
        /// Removes listener from the BLE device hander, no longer watches for connect/disconnect responses
        /// </summary>
        public void RemoveCallbackListener(BleCallbackInterface bleCallbackInterface)
        {
            listeners.Remove(bleCallbackInterface);
        }

        /// <summary>
        /// Starts scanning for devices.
        /// </summary>
        public bool StartScanning()
        {
            // Stopping first means only one scan callback is registered at a time.
            StopScanning();

            Logger.Debug("Scanning started");

            // Set before the scan starts so the rescan task below sees scanning as active.
            commStatsModel.IsScanning = true;
            try
            {
                // A new callback object is made for each scan; StopScanning uses it to stop
                // exactly this scan.
                leScanCallback = new LeScanCallback(this);
                ScanSettings settings = new ScanSettings.Builder()
                    .SetScanMode(Android.Bluetooth.LE.ScanMode.LowLatency)
                    .Build();

                // Starts both classic discovery and an LE scan. The null filter list reports every
                // advertiser, using low-latency mode.
                getBluetoothAdapter()!.StartDiscovery();
                getBluetoothAdapter()!.BluetoothLeScanner!.StartScan(null, settings, leScanCallback);


            }
            catch (Exception ex)
            {
                Logger.Event("StartScanning: " + ex);
                // A failed scan start reports false and sets the state to disconnected.
                commStatsModel.ConnectionState = ConnectionStateEnum.BLE_STATE_DISCONNECTED;
                return false;
            }

            // Cancels the rescan timer from any earlier call so only one restart is pending.
            ScanningCancellationTokenSource?.Cancel();
            ScanningCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = ScanningCancellationTokenSource.Token;

            // After 15 seconds the scan restarts, provided it is still marked active and no
            // connection exists. Each restart schedules the next, which gives a 15-second cycle
            // until StopScanning or a connection ends it.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(15000, ScanningCancellationTokenSource.Token);

                    // Guards the case where the token was cancelled just as the delay finished.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (commStatsModel.IsScanning && commStatsModel.ConnectionState != ConnectionStateEnum.BLE_STATE_CONNECTED)
                    {
                        Logger.Debug("Scanning re-started");

                        StartScanning();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Ignore this
                }
            });
            return true;
        }

        /// <summary>
        /// Stops scanning for devices
        /// </summary>
        /// <returns></returns>
        public bool StopScanning()
        {
            try
            {
                commStatsModel.IsScanning = false;

                // If no scan is active, only the flag is cleared and the method still returns
                // true.
                if (leScanCallback != null)
                {

                    Logger.Debug("Scanning stopped");

                    getBluetoothAdapter()!.BluetoothLeScanner!.StopScan(leScanCallback);
                    getBluetoothAdapter()!.CancelDiscovery();

                    leScanCallback = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Event("StopScanning: " + ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Determines if the manifold is in bootloader FW update mode
        /// </summary>
        /// <returns></returns>
        public bool IsBootloader()
        {
            // A remote is in bootloader mode when its normal service is missing. A manifold is
            // in bootloader mode when the bootloader service is present. With no GATT connection,
            // a remote reads as bootloader and a manifold does not.
            if (IsRemote())
            {
                // Returning true here means the control service is absent. With no GATT, the
                // null-conditional gives null, so this is true as well.
                if (bluetoothGatt?.GetService(UUID.FromString(BleManager.ManifoldControlServiceUuid)) == null)
                {
                    return true;
                }
            }
            if (!IsRemote())
            {
                // Outside the remote case, only a present bootloader service counts as bootloader
                // mode.
                if (bluetoothGatt?.GetService(UUID.FromString(BleManager.BootloaderServiceUuid)) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines if device is a remote (vs a manifold)
        /// </summary>
        /// <returns></returns>
        public bool IsRemote()
        {
            // The name given to ConnectToDevice stands in while the device's name is not cached yet.
            // This throws if no device has been chosen yet or if neither gives a name.
            return (bluetoothDevice!.Name ?? bluetoothDeviceName)!.Contains("WARemote");
        }

        /// <summary>
        /// Determines if the manifold is already bonded to android
        /// </summary>
        /// <returns></returns>
        public bool DeviceIsBonded(string address)
        {
            // Asks the adapter for the device at this address and reports whether its bond state
            // is Bonded.
            return getBluetoothAdapter().GetRemoteDevice(address).BondState == Bond.Bonded;
        }

        /// <summary>
        /// Connects to remote device
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public async Task<BleConnectResponseEnum> ConnectToDevice(string address, string name, CancellationTokenSource? cancellationTokenSource)
        {
            // The application context is used both to register the bond receivers and for
            // ConnectGatt.
            var context = Android.App.Application.Context;

            LeBroadcastReceiver? leBroadcastReceiver = null;
            LePairingRequest? lePairingRequest = null;
            try
            {
                Logger.Event("Initiate connection state: " + commStatsModel.ConnectionState);

                // stop any scanning that's happening
                this.StopScanning();

                // The device and name are stored before anything else because IsRemote and
                // IsBootloader read them throughout the connect.
                bluetoothDevice = getBluetoothAdapter().GetRemoteDevice(address);
                bluetoothDeviceName = name;
                if (bluetoothDevice == null)
                {
                    // Device not found
                    Logger.Event("Bluetooth device not found.");
                    return BleConnectResponseEnum.Error;
                }

                // If not bonded, bond before connecting
                bool remote = IsRemote();

                // Only manifolds are bonded before connecting; remotes connect without pairing.
                if (!remote && bluetoothDevice.BondState != Bond.Bonded)
                {
                    // Step 1: register for bonding events before starting the bonding process
                    leBroadcastReceiver = new LeBroadcastReceiver(this);
                    // The bond receiver and the pairing receiver are built, registered and later
                    // unregistered together.
                    IntentFilter filter = new IntentFilter("android.bluetooth.device.action.BOND_STATE_CHANGED");
                    // The pairing request is answered with the PIN by LePairingRequest.
                    lePairingRequest = new LePairingRequest(this);
                    IntentFilter pairingFilter = new IntentFilter(BluetoothDevice.ActionPairingRequest);
                    // From API 33 a registration flag can be passed, and Exported is used. Earlier
                    // versions use the overload without flags.
                    if (OperatingSystem.IsAndroidVersionAtLeast(33))
                    {
                        context.RegisterReceiver(leBroadcastReceiver, filter, ReceiverFlags.Exported);
                        context.RegisterReceiver(lePairingRequest, pairingFilter, ReceiverFlags.Exported);
                    }
                    else
                    {
                        context.RegisterReceiver(leBroadcastReceiver, filter);
                        context.RegisterReceiver(lePairingRequest, pairingFilter);
                    }

                    // Moving to BONDING means the wait below ends only when BONDED is set from
                    // outside, or on timeout or cancel.
                    commStatsModel.ConnectionState = ConnectionStateEnum.BLE_STATE_BONDING;

                    // Step 2: start the bonding (pairing) process
                    if (!bluetoothDevice.CreateBond())
                    {
                        Logger.Event("Error starting bonding");
                    }

                    // Step 3: wait for the BONDED state
                    var response = await WaitForState(ConnectionStateEnum.BLE_STATE_BONDED, 30000, cancellationTokenSource);
                    if (response != BleConnectResponseEnum.NoError)
                    {
                        Logger.Event($"Timeout waiting for bonding");
                        return BleConnectResponseEnum.PairingError;
                    }
                }

                Logger.Debug("Attempting Connection");
                commStatsModel.ConnectionState = ConnectionStateEnum.BLE_STATE_CONNECTING;

                // A fresh callback object is created for each connect attempt.
                leBluetoothGattCallback = new LeBluetoothGattCallback(this);

                // autoConnect is false, which asks for a direct connection, and the LE transport
                // is requested explicitly.
                bluetoothGatt = bluetoothDevice.ConnectGatt(context, false, leBluetoothGattCallback, BluetoothTransports.Le);

                if (bluetoothGatt == null)
                {
                    Logger.Event("bluetoothGatt is null.");
                    return BleConnectResponseEnum.Error;
                }

                // wait for the state to change to get services available, wait max 10 secs.
                var response1 = await WaitForState(ConnectionStateEnum.BLE_STATE_DISCOVERING_SERVICES, 10000, cancellationTokenSource);
                if (response1 != BleConnectResponseEnum.NoError)
                {
                    Logger.Event($"Timeout waiting for connection");
                    return response1;
                }

                try
                {
                    // The "refresh" method is looked up by reflection and called only if found.
                    // Any failure is logged and the connect continues.
                    var method = bluetoothGatt.Class.GetMethod("refresh");
                    if (method != null)
                    {
                        var result = ((Java.Lang.Boolean)method.Invoke(bluetoothGatt)!).BooleanValue();
                        Logger.Debug("result: " + result);
                        await Task.Delay(50);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Event("Connect ex: " + ex);
                }

                // wait 3 seconds before discovering services.
                await Task.Delay(3000);

                // Discovery must be started before waiting, and a refused start ends the attempt
                // with Error.
                if (bluetoothGatt.DiscoverServices() == false)
                {
                    Logger.Event("Discover services failed");
                    return BleConnectResponseEnum.Error;
                }

                // wait for service discovery to finish, wait max 30secs.
                var response2 = await WaitForState(ConnectionStateEnum.BLE_STATE_DISCOVERING_SERVICES_DONE, 30000, cancellationTokenSource);
                if (response2 != BleConnectResponseEnum.NoError)
                {
                    Logger.Event($"Timeout waiting for service discovery");
                    return response2;
                }

                // From here the code itself sets DISCOVERING_CHARS while notifications are being
                // enabled.
                commStatsModel.ConnectionState = ConnectionStateEnum.BLE_STATE_DISCOVERING_CHARS;

                // SetAllNotify checks for cancellation and disconnection after each
                // characteristic, so its result can be Canceled or PairingError as well as
                // NoError.
                var response3 = await SetAllNotify(cancellationTokenSource);
                if (response3 != BleConnectResponseEnum.NoError)
                {
                    Logger.Event($"Timeout waiting for set all notify");
                    return response3;
                }

                // validate the device can communicate
                var gattChar = getCharacteristic(BleManager.ManifoldDataServiceUuid, BleManager.FirmwareVersionUuid);
                if (gattChar == null)
                {
                    gattChar = getCharacteristic(BleManager.BootloaderServiceUuid, BleManager.BootloaderCommandUuid);
                }
                if (gattChar == null)
                {
                    // fail!
                    Logger.Event("Error connecting, no services avail");
                    return BleConnectResponseEnum.Error;
                }

                // CONNECTED must be set before the finally block runs, because that block tears
                // down any link whose state is not CONNECTED.
                commStatsModel.ConnectionState = ConnectionStateEnum.BLE_STATE_CONNECTED;

                // we're connected
                foreach (BleCallbackInterface listener in listeners.ToArray())
                {
                    listener.DeviceConnected(bleDeviceForDevice(bluetoothDevice));
                }

                commStatsModel.Connect++;

                // The reconnect address is recorded only after a fully successful connect.
                ReconnectAddress = address;
            }
            catch (Exception ex)
            {
                Logger.Event("Connect ex: " + ex);
                return BleConnectResponseEnum.Error;
            }
            finally
            {
                Logger.Debug("Finally");

                // The bond receivers serve only this connect's bonding, so they are unregistered
                // whatever the result.
                try
                {
                    // The two receivers are always registered together, so testing one of them is
                    // enough.
                    if (leBroadcastReceiver != null)
                    {
                        context.UnregisterReceiver(leBroadcastReceiver);
                        context.UnregisterReceiver(lePairingRequest);
                    }
                }
                catch (Exception ex)
                {
                    MideVik.Utils.Util.LogException(ex);
                }

                // Any result other than connected, including early returns and exceptions, closes
                // the GATT, sets the state to disconnected and starts scanning again.
                if (commStatsModel.ConnectionState != ConnectionStateEnum.BLE_STATE_CONNECTED)
                {
                    try
                    {
                        leBluetoothGattCallback = null;
                        if (bluetoothGatt != null)
                        {
                            bluetoothGatt.Disconnect();
                            bluetoothGatt.Close();
                            bluetoothGatt = null;
                            // bluetoothGatt is already null, so this wait ends after at most one
                            // 10 ms step unless the state is already disconnected.
                            await WaitForState(ConnectionStateEnum.BLE_STATE_DISCONNECTED, 500, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        MideVik.Utils.Util.LogException(ex);
                    }
                    commStatsModel.ConnectionState = ConnectionStateEnum.BLE_STATE_DISCONNECTED;

                    // A failed attempt, whether it returned early or threw, goes back to scanning.
                    StartScanning();
                }
            }
            Logger.Debug($"Connected: {commStatsModel.ConnectionState == ConnectionStateEnum.BLE_STATE_CONNECTED}");
            // Only reached when the try block runs to its end without returning. Early returns
            // keep their own value, but their state was still reset by the finally block.
            return commStatsModel.ConnectionState == ConnectionStateEnum.BLE_STATE_CONNECTED ? BleConnectResponseEnum.NoError : BleConnectResponseEnum.Error;
        }
        /// <summary>
        /// Tears down the link. If reconnectDelay is positive, the reconnect address is hidden for
        /// that many milliseconds and then restored, and scanning is restarted.
        /// </summary>
        public async Task<bool> Disconnect(bool clearReconnect, int reconnectDelay)
        {
            // The old address is kept so that a delayed reconnect can bring it back, unless
            // clearReconnect forgets it.
            var oldReconnectAddress = ReconnectAddress;
            if (clearReconnect)
            {
                // forget device and clear reconnect
                ReconnectAddress = null;
                oldReconnectAddress = null;
            }

            Logger.Debug("disconnected " + DateTime.Now.ToString());

            // Clearing the address during the delay keeps it from being used until the delayed
            // task restores it.
            if (reconnectDelay > 0)
            {
                ReconnectAddress = null;
            }

            if (bluetoothGatt != null)
            {
                bluetoothGatt.Disconnect();
                bluetoothGatt.Close();

                // wait briefly for the link to report disconnected
                int count = 0;
                // Polls in 10 ms steps and gives up at 50 nominal ms, which is five steps,
                // whatever the state is by then.
                while (commStatsModel.ConnectionState != ConnectionStateEnum.BLE_STATE_DISCONNECTED)
                {
                    await Task.Delay(BLE_WRITE_DELAY * 10);
                    count += BLE_WRITE_DELAY * 10;
                    if (count >= 50)
                    {
                        bluetoothGatt = null;
                        break;
                    }
                }

                bluetoothGatt = null;

                leBluetoothGattCallback = null;
            }
            // The state is forced to disconnected even if the poll above gave up first.
            commStatsModel.ConnectionState = ConnectionStateEnum.BLE_STATE_DISCONNECTED;

            if (reconnectDelay > 0)
            {
                // This is awaited, so the returned task completes only after the delay has passed
                // and scanning has restarted.
                await Task.Run(async () =>
                {
                    await Task.Delay(reconnectDelay);
                    ReconnectAddress = oldReconnectAddress;
                    // re-start scanning
                    Logger.Debug("scanning started " + DateTime.Now.ToString());
                    StartScanning();
                });
            }
            return true;
        }
        /// <summary>
        /// Writes Characteristic
        /// </summary>
        /// <param name="serviceUuidString"></param>
        /// <param name="charUuidString"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public async Task<bool> WriteCharacteristic(string serviceUuidString, string charUuidString, byte[] value)
        {
            if (bluetoothGatt == null)
            {
                commStatsModel.Error++;
                return false;
            }

            BluetoothGattCharacteristic? gattChar = getCharacteristic(serviceUuidString, charUuidString);
            if (gattChar == null)
            {
                commStatsModel.Error++;
                Logger.Event("Characteristic not found");
                return false;
            }

            // The flag is cleared before the write starts so that a stale true cannot end the
            // completion wait below.
            mWriteChar = false;
            mWriteCharUuid = gattChar.Uuid;

            // WriteNoResponse is used when the characteristic supports it. Writes to the
            // bootloader and control services always use the acknowledged Default type.
            GattWriteType writeType = gattChar.Properties.HasFlag(GattProperty.WriteNoResponse) ? GattWriteType.NoResponse : GattWriteType.Default;
            if (serviceUuidString.Equals(BleManager.BootloaderServiceUuid) || serviceUuidString.Equals(BleManager.ManifoldControlServiceUuid))
            {
                writeType = GattWriteType.Default;
            }
            // From API 33 the write takes the value directly and returns a status code; it is
            // retried in 1 ms steps until Success, giving up once more than 500 nominal ms have
            // passed.
            if (OperatingSystem.IsAndroidVersionAtLeast(33))
            {
                int timeout = 0;
                CurrentBluetoothStatusCodes result = CurrentBluetoothStatusCodes.ErrorUnknown;
                do
                {
                    result = (CurrentBluetoothStatusCodes)bluetoothGatt.WriteCharacteristic(gattChar, value, (int)writeType);
                    if (result != CurrentBluetoothStatusCodes.Success)
                    {
                        Logger.Event($"Write error: {result}");
                        await Task.Delay(BLE_WRITE_DELAY);
                        timeout += BLE_WRITE_DELAY;
                        if (timeout > 500)
                        {
                            Logger.Event("Timeout waiting to write characteristic");
                            commStatsModel.Error++;
                            return false;
                        }
                    }
                } while (result != CurrentBluetoothStatusCodes.Success);
            }
            else
            {
                // Before API 33 the type and value are stored on the characteristic itself, and
                // the write call returns only whether the write was queued.
                gattChar.WriteType = writeType;
                gattChar.SetValue(value);

                int timeout = 0;
                while (!bluetoothGatt.WriteCharacteristic(gattChar))
                {
                    Logger.Debug($"write delayed: " + timeout);
                    await Task.Delay(BLE_WRITE_DELAY);
                    timeout += BLE_WRITE_DELAY;
                    if (timeout > 500)
                    {
                        Logger.Event("Timeout waiting to write characteristic");
                        commStatsModel.Error++;
                        return false;
                    }
                }
            }
            // After the write is queued, the method waits up to 3000 nominal ms for mWriteChar to
            // become true. Write is counted only on success.
            int count = 0;
            while (!mWriteChar)
            {
                await Task.Delay(BLE_WRITE_DELAY);
                count += BLE_WRITE_DELAY;
                if (count >= 3000)
                {
                    commStatsModel.Error++;
                    Logger.Event("Timeout writing characteristic");
                    return false;
                }
            }

            commStatsModel.Write++;

            return true;
        }

        /// <summary>
        /// Reads Characteristic
        /// </summary>
        /// <param name="serviceUuidString"></param>
        /// <param name="charUuidString"></param>
        /// <returns></returns>
        public async Task<byte[]?> ReadCharacteristic(string serviceUuidString, string charUuidString)
        {
            if (bluetoothGatt == null)
            {
                commStatsModel.Error++;
                return null;
            }

            BluetoothGattCharacteristic? gattChar = getCharacteristic(serviceUuidString, charUuidString);
            if (gattChar == null)
            {
                commStatsModel.Error++;

                Logger.Event("Characteristic not found");
                return null;
            }

            // The UUID stays set for as long as the read is pending and is cleared on every exit
            // from here on.
            mReadCharUuid = gattChar.Uuid;
            mReadChar = false;

            int timeout = 0;
            // A refused read is retried every 5 ms. The check is timeout > 500, so the limit is
            // 101 attempts, with timeout reaching 505 on the last.
            while (bluetoothGatt.ReadCharacteristic(gattChar) == false)
            {
                await Task.Delay(5);
                timeout += 5;
                if (timeout > 500)
                {
                    Logger.Event("Timeout waiting to read characteristic");
                    commStatsModel.Error++;
                    mReadCharUuid = null;
                    return null;
                }
            }

            int count = 0;
            // Waits up to 1500 nominal ms for mReadChar to become true from outside.
            while (!mReadChar)
            {
                await Task.Delay(BLE_READ_DELAY);
                count += BLE_READ_DELAY;
                if (count >= 1500)
                {
                    commStatsModel.Error++;
                    Logger.Event("Timeout reading characteristic");
                    mReadCharUuid = null;
                    return null;
                }
            }

            commStatsModel.Read++;

            mReadCharUuid = null;
            // Returns whatever was stored in mReadBytes when the read completed.
            return mReadBytes;
        }

        /// <summary>
        /// Enables notify or indicate on every characteristic that supports it, skipping the listed
        /// exceptions. A characteristic that fails six times in a row is logged and passed over, so
        /// a single failure does not abort the connect.
        /// </summary>
        public async Task<BleConnectResponseEnum> SetAllNotify(CancellationTokenSource cancellationTokenSource)
        {
            foreach (BluetoothGattService bluetoothGattService in bluetoothGatt!.Services!)
            {
                foreach (BluetoothGattCharacteristic characteristic in bluetoothGattService.Characteristics!)
                {
                    // Java UUID strings are lower case, so each one is upper-cased before
                    // comparing with these upper-case literals.
                    if (characteristic.Uuid.ToString().ToUpper().Equals("FAE7191F-4BA3-4E9A-A391-E3E75C6EF486"))
                    {
                        // skip the camera log service (rejects set notify
                        continue;
                    }
                    if (characteristic.Uuid.ToString().ToUpper().Equals("00002A05-0000-1000-8000-00805F9B34FB"))
                    {
                        // its ok to skip this ble service that's unecessary, 
                        // never seems to be able to set it notify without it failing.
                        continue;
                    }
                    // outside bootloader mode, skip this characteristic
                    if (!IsBootloader() && characteristic.Uuid.ToString().ToUpper().Equals(BleManager.BootloaderCommandUuid))
                    {
                        continue;
                    }

                    if (characteristic.Properties.HasFlag(GattProperty.Indicate) || characteristic.Properties.HasFlag(GattProperty.Notify))
                    {
                        bool notifySuccess = false;

                        int retryCount = 0;
                        do
                        {
                            notifySuccess = await SetNotify(characteristic, true);
                            if (!notifySuccess)
                            {
                                Logger.Event("Retry set notify");
                                await Task.Delay(100);
                                // retryCount reaches 6 after the sixth failed attempt. Setting
                                // notifySuccess then ends the loop without any further attempt.
                                if (++retryCount > 5)
                                {
                                    Logger.Event("Failed set notify");
                                    notifySuccess = true;
                                }
                            }
                        }
                        while (!notifySuccess);
                    }

                    // Cancellation is checked only between characteristics, never during a
                    // SetNotify call.
                    if (cancellationTokenSource != null)
                    {
                        if (cancellationTokenSource.IsCancellationRequested)
                        {
                            Logger.Debug("Canceled");
                            return BleConnectResponseEnum.Canceled;
                        }
                    }

                    if (bluetoothGatt == null || commStatsModel.ConnectionState == ConnectionStateEnum.BLE_STATE_DISCONNECTED)
                    {
                        Logger.Event("Disconnected setting notify");
                        return BleConnectResponseEnum.PairingError;
                    }
                }
            }

            return BleConnectResponseEnum.NoError;
        }
        /// <summary>
        /// Turns on the local notification, then writes the CCCD and waits up to 500 nominal ms for
        /// mDescriptorWrite to be set. Returns false if the local set fails, the write is refused,
        /// or the wait times out.
        /// </summary>
        public async Task<bool> SetNotify(BluetoothGattCharacteristic gattChar, bool notify)
        {

            Logger.Debug($"SetNotify {gattChar.Uuid}");

            if (bluetoothGatt == null)
            {
                return false;
            }

            mDescriptorWrite = false;
            // The local flag must be set before the descriptor write; if it is refused, no
            // descriptor is written.
            bool r = bluetoothGatt.SetCharacteristicNotification(gattChar, notify);
            if (r)
            {
                var clientUuid = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

                // The CCCD, the standard 0x2902 descriptor, is written with the disable value when
                // notify is false, and with the indication value for a characteristic that only
                // indicates. The code assumes the descriptor exists.
                BluetoothGattDescriptor descriptor = gattChar.GetDescriptor(clientUuid)!;
                var cccdValue = !notify ? BluetoothGattDescriptor.DisableNotificationValue
                    : gattChar.Properties.HasFlag(GattProperty.Notify) ? BluetoothGattDescriptor.EnableNotificationValue : BluetoothGattDescriptor.EnableIndicationValue;
                // The platform value is a byte list, so it is copied into an array for both write
                // overloads.
                byte[] value = new byte[cccdValue.Count];
                cccdValue.CopyTo(value, 0);

                if (OperatingSystem.IsAndroidVersionAtLeast(33))
                {
                    // On API 33 and later, success means the call returned the Success status
                    // code.
                    r = bluetoothGatt.WriteDescriptor(descriptor, value) == (int)CurrentBluetoothStatusCodes.Success;
                }
                else
                {
                    descriptor.SetValue(value);
                    r = bluetoothGatt.WriteDescriptor(descriptor);
                }

                if (r)
                {
                    int count = 0;
                    while (!mDescriptorWrite)
                    {
                        await Task.Delay(BLE_WRITE_DELAY);
                        count += BLE_WRITE_DELAY;
                        if (count >= 500)
                        {
                            commStatsModel.Error++;
                            Logger.Event("Timeout setting notify");
                            return false;
                        }
                    } // end while loop

                    // good to go
                }
                else
                {
                    Logger.Event("Error setting notify");
                }
                return r;
            }
            else
            {
                Logger.Event("Error setting notify");
            }
            return r;
        }

        /// <summary>
        /// Stores the address and name without validating them.
        /// </summary>
        public void SetReconnectInfo(string reconnectAddress, string reconnectName)
        {
            ReconnectAddress = reconnectAddress;
            ReconnectName = reconnectName;
        }

        /// <summary>
        /// Disables only characteristics with the Notify flag; indicate-only ones are left as they
        /// are. The result of each SetNotify is ignored, so this returns true whenever a GATT
        /// exists.
        /// </summary>
        public async Task<bool> ClearNotifications()
        {
            if (bluetoothGatt == null)
            {
                return false;
            }
            // iterate all the services
            foreach (var service in bluetoothGatt.Services!)
            {
                // iterate all the characteristics
                foreach (var characteristic in service.Characteristics!)
                {
                    // only process characteristics that have the notify flag
                    if (characteristic.Properties.HasFlag(GattProperty.Notify))
                    {
                        await SetNotify(characteristic!, false);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// gets a gatt characteristic
        /// </summary>
        /// <param name="serviceUuidString"></param>
        /// <param name="charUuidString"></param>
        /// <returns></returns>
        private BluetoothGattCharacteristic? getCharacteristic(string serviceUuidString, string charUuidString)
        {
            // Returns null if there is no GATT, the service is missing, or the characteristic is
            // missing. UUID.FromString throws on a malformed string.
            BluetoothGattService? gattService = bluetoothGatt?.GetService(UUID.FromString(serviceUuidString));
            if (gattService == null)
            {
                Logger.Debug("Service not found: " + serviceUuidString);
                return null;
            }
            BluetoothGattCharacteristic? gattChar = gattService.GetCharacteristic(UUID.FromString(charUuidString));
            if (gattChar == null)
            {
                Logger.Debug("Char not found: " + charUuidString);
                return null;
            }
            return gattChar;
        }

        /// <summary>
        /// Waits for a specific state, will timeout if waitMs exceeded.
        /// </summary>
        /// <param name="newState"></param>
        /// <param name="waitMs"></param>
        /// <returns></returns>
        private async Task<BleConnectResponseEnum> WaitForState(ConnectionStateEnum newState, int waitMs, CancellationTokenSource? cancellationTokenSource)
        {
            int count = 0;
            while (commStatsModel.ConnectionState != newState)
            {
                await Task.Delay(10);
                count += 10;
                // While bonding, no GATT exists yet, so the disconnect check is applied only when
                // waiting for other states.
                if (newState != ConnectionStateEnum.BLE_STATE_BONDED)
                {
                    // no need to keep waiting once the link is disconnected
                    if (bluetoothGatt == null || commStatsModel.ConnectionState == ConnectionStateEnum.BLE_STATE_DISCONNECTED)
                    {
                        Logger.Event($"Disconnected waiting for {newState}");
                        return BleConnectResponseEnum.PairingError;
                    }
                }

                if (cancellationTokenSource != null)
                {
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        Logger.Debug("Canceled");
                        return BleConnectResponseEnum.Canceled;
                    }
                }

                // The timeout is checked last, so a disconnect or cancel that happens on the final
                // step is reported instead of Error.
                if (count >= waitMs)
                {
                    return BleConnectResponseEnum.Error;
                }
            }
            return BleConnectResponseEnum.NoError;
        }

    }
}
