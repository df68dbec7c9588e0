/*
 * Receives Android GATT events for the one connection held by BleService and turns them into state
 * changes on that service. Connection events move CommStatsModel().ConnectionState. On a
 * disconnect they tear down the gatt and restart scanning when a live link drops and a reconnect
 * address is set. Reads, writes and descriptor writes raise flags on BleService (mReadChar,
 * mWriteChar, mDescriptorWrite), and read bytes are stored first in mReadBytes. Other reads,
 * notifications and RSSI updates go to each registered listener. Every handler calls its base
 * implementation last.
 */
using Android.Bluetooth;
using Android.OS;
using Android.Runtime;
using System;
using MideVik.Interfaces;
using MideVik.Models;
using MideVik.Utils;
using System.Timers;
using Microsoft.Maui.ApplicationModel;

namespace MideVik.Platforms.Droid.Services
{
    public class LeBluetoothGattCallback : BluetoothGattCallback
    {
        BleService bleService;

        public LeBluetoothGattCallback(BleService bleService)
        {
            this.bleService = bleService;
        }

        public override void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState)
        {
            Logger.Debug("OnConnectionStateChange state: " + newState.ToString());
            try
            {
                if (newState == ProfileState.Connected)
                {
                    // connected, now discover sevices
                    Logger.Debug("Connected to GATT server");

                    // This only marks the state. The discovery result arrives in
                    // OnServicesDiscovered, which moves it on to the _DONE value.
                    bleService.CommStatsModel().ConnectionState = ConnectionStateEnum.BLE_STATE_DISCOVERING_SERVICES;
                }
                else if (newState == ProfileState.Disconnected)
                {
                    // The drop is counted before cleanup, so the tally still rises if Disconnect
                    // or Close throws into the catch below.
                    bleService.CommStatsModel().Disconnect++;
                    // disconnected, clean up
                    if (bleService.bluetoothGatt != null)
                    {
                        // Disconnect, then Close, then both references are cleared, so BleService
                        // no longer points at this closed gatt or at this callback.
                        bleService.bluetoothGatt.Disconnect();
                        bleService.bluetoothGatt.Close();
                        bleService.bluetoothGatt = null;
                        bleService.leBluetoothGattCallback = null;
                    }
                    Logger.Debug("Disconnected from GATT server. Status=" + status.ToString());
                    // ToArray takes a snapshot, so a listener that adds or removes listeners
                    // inside DeviceDisconnected does not disturb this loop.
                    foreach (BleCallbackInterface bci in bleService.listeners.ToArray())
                    {
                        bci.DeviceDisconnected();
                    }
                    // This reads the state from before this event, which is why the check sits
                    // ahead of the assignment to DISCONNECTED. Only a drop from a fully connected
                    // link with a saved ReconnectAddress restarts scanning, and LeScanCallback
                    // then reconnects when that device shows up.
                    if (bleService.CommStatsModel().ConnectionState == ConnectionStateEnum.BLE_STATE_CONNECTED)
                    {
                        if (string.IsNullOrEmpty(bleService.ReconnectAddress) == false)
                        {
                            bleService.StartScanning();
                        }
                    }
                    bleService.CommStatsModel().ConnectionState = ConnectionStateEnum.BLE_STATE_DISCONNECTED;
                }
                else
                {
                    Logger.Debug("Unhandled BLE State = " + newState.ToString());
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps a cleanup or listener failure from skipping the base call
                // below.
                Logger.Event("OnConnectionStateChange: " + ex);
            }

            base.OnConnectionStateChange(gatt, status, newState);
        }

        public override void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status)
        {
            Logger.Debug("onServicesDiscovered status: " + status);

            foreach (BluetoothGattService service in gatt.Services)
            {
                Logger.Debug("Discovered service: " + service.Uuid);
            }

            // A failed discovery leaves the state at DISCOVERING_SERVICES, while the services are
            // still logged either way.
            if (status == GattStatus.Success)
            {
                bleService.CommStatsModel().ConnectionState = ConnectionStateEnum.BLE_STATE_DISCOVERING_SERVICES_DONE;
            }

            base.OnServicesDiscovered(gatt, status);
        }

        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value, [GeneratedEnum] GattStatus status)
        {
            Logger.Debug("OnCharacteristicRead: " + characteristic.Uuid.ToString().ToUpper() + " status: " + status.ToString());
            // A read of BleService's requested UUID fills mReadBytes before mReadChar is set, so
            // code that sees the flag finds the bytes already stored. Any other read goes to
            // listeners under an uppercased UUID string.
            if (characteristic.Uuid.Equals(bleService.mReadCharUuid))
            {
                bleService.mReadBytes = value;
                bleService.mReadChar = true;
            }
            else
            {
                foreach (BleCallbackInterface bci in bleService.listeners.ToArray())
                {
                    bci.CharacteristicValueChanged(characteristic.Uuid.ToString().ToUpper(), value);
                }
            }
            base.OnCharacteristicRead(gatt, characteristic, value, status);
        }

        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
        {
            // this callback deprecated in API 33
            if ((int)Build.VERSION.SdkInt < 33)
            {
#pragma warning disable CS0618 // Type or member is obsolete
                // This overload acts only below API 33, per the guard above. From 33 on, the
                // value-taking overload handles reads, so one read is not stored or forwarded
                // twice. GetValue supplies the bytes that this older callback does not pass in.
                byte[] bytes = characteristic.GetValue();
#pragma warning restore CS0618 // Type or member is obsolete
                Logger.Debug("OnCharacteristicRead: " + characteristic.Uuid.ToString().ToUpper() + " status: " + status.ToString());
                if (characteristic.Uuid.Equals(bleService.mReadCharUuid))
                {
                    bleService.mReadBytes = bytes;
                    bleService.mReadChar = true;
                }
                else
                {
                    foreach (BleCallbackInterface bci in bleService.listeners.ToArray())
                    {
                        bci.CharacteristicValueChanged(characteristic.Uuid.ToString().ToUpper(), bytes);
                    }
                }
            }
            base.OnCharacteristicRead(gatt, characteristic, status);
        }

        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
        {
            Logger.Debug("OnCharacteristicWrite: " + characteristic.Uuid.ToString().ToUpper() + " status: " + status.ToString());
            // mWriteChar is raised only for a successful write to mWriteCharUuid. A failed write,
            // or a write to another characteristic, leaves it unchanged, and failures are logged.
            if (((status == GattStatus.Success) && (characteristic.Uuid.Equals(bleService.mWriteCharUuid))))
            {
                bleService.mWriteChar = true;
            }
            else
            {
                if (status != GattStatus.Success)
                {
                    Logger.Debug("OnCharacteristicWrite: " + characteristic.Uuid.ToString().ToUpper() + " status: " + status.ToString());
                }
            }
            base.OnCharacteristicWrite(gatt, characteristic, status);
        }

        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value)
        {
            // Update counts each notification. The UUID is uppercased so it matches BleManager's
            // uppercase constants such as PresetAndUsageDataUuid.
            bleService.CommStatsModel().Update++;
            foreach (BleCallbackInterface bci in bleService?.listeners?.ToArray())
            {
                bci.CharacteristicValueChanged(characteristic.Uuid.ToString().ToUpper(), value);
            }
            base.OnCharacteristicChanged(gatt, characteristic, value);
        }

        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            // this callback deprecated in API 33
            if ((int)Build.VERSION.SdkInt < 33)
            {
                // This is the same below-API-33 split as the read overloads, so each notification
                // is counted and forwarded once.
                bleService.CommStatsModel().Update++;
                foreach (BleCallbackInterface bci in bleService?.listeners?.ToArray())
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    bci.CharacteristicValueChanged(characteristic.Uuid.ToString().ToUpper(), characteristic.GetValue());
#pragma warning restore CS0618 // Type or member is obsolete
                }
            }
            base.OnCharacteristicChanged(gatt, characteristic);
        }

        public override void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, [GeneratedEnum] GattStatus status)
        {
            // The RSSI is stored on the connected device's model and mirrored into CommStatsModel.
            // It is then reported through DeviceFound, so listeners refresh the signal reading.
            BleDeviceModel bleDevice = bleService.bleDeviceForDevice(bleService.bluetoothDevice);
            bleDevice.Rssi = rssi;
            bleService.CommStatsModel().RSSI = bleDevice.Rssi;
            Logger.Debug("RSSI: " + bleDevice.Rssi);
            foreach (BleCallbackInterface bci in bleService?.listeners?.ToArray())
            {
                bci.DeviceFound(bleDevice);
            }
            base.OnReadRemoteRssi(gatt, rssi, status);
        }

        public override void OnMtuChanged(BluetoothGatt gatt, int mtu, [GeneratedEnum] GattStatus status)
        {
            Logger.Debug("mtu: " + mtu);
            base.OnMtuChanged(gatt, mtu, status);
        }

        public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [GeneratedEnum] GattStatus status)
        {
            Logger.Debug("OnDescriptorWrite: " + status);
            // The flag is raised whatever the status, so a failed descriptor write sets
            // mDescriptorWrite just as a successful one does.
            bleService.mDescriptorWrite = true;
            base.OnDescriptorWrite(gatt, descriptor, status);
        }

        public override void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [GeneratedEnum] GattStatus status)
        {
            Logger.Debug("OnDescriptorRead: " + status);
            base.OnDescriptorRead(gatt, descriptor, status);
        }
    }
}
