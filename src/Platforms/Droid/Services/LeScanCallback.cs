/*
 * Sorts each BLE scan result into either a reconnect target or a newly seen supported device. A
 * result whose address equals ReconnectAddress, or whose name equals ReconnectName, starts a
 * connect on the main thread when nothing is connected; otherwise it is dropped. Other results are
 * kept only if the name contains "MideVik" or "WARemote". In that case their BleDeviceModel is
 * refreshed and passed to every listener through DeviceFound.
 */
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Runtime;
using Java.Util;
using System;
using MideVik.Interfaces;
using MideVik.Utils;
using Microsoft.Maui.ApplicationModel;
using MideVik.Models;

namespace MideVik.Platforms.Droid.Services
{
    public class LeScanCallback : ScanCallback
    {

        private BleService bleService;

        public LeScanCallback(BleService bleService)
        {
            this.bleService = bleService;
        }

        public override void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
        {
            try
            {
                ScanRecord scanRecord = result.ScanRecord;
                BluetoothDevice device = result.Device;

                // The advertised name from the scan record wins. The device's Name is the fallback
                // when the record has none or an empty one.
                String bluetoothName = scanRecord.DeviceName;
                if (bluetoothName == null || bluetoothName.Length == 0)
                {
                    bluetoothName = device.Name;
                }

                Boolean isReconnectDevice = false;
                if (!string.IsNullOrEmpty(bleService.ReconnectAddress))
                {
                    if (device.Address.Equals(bleService.ReconnectAddress))
                    {
                        isReconnectDevice = true;
                    }
                }
                // Either match is enough, so a device found by name still reconnects even if its
                // address differs from the saved one.
                if (!string.IsNullOrEmpty(bleService.ReconnectName))
                {
                    if (!string.IsNullOrEmpty(bluetoothName))
                    {
                        if (bluetoothName.Equals(bleService.ReconnectName))
                        {
                            isReconnectDevice = true;
                        }
                    }
                }
                if (isReconnectDevice == true)
                {
                    Logger.Debug("Found Reconnect Device: " + bluetoothName);
                    if (bleService.CommStatsModel().IsConnected() == false)
                    {
                        Logger.Debug("Attempting reconnection");
                        bleService.CommStatsModel().ConnectionState = ConnectionStateEnum.BLE_STATE_CONNECTING;
                        // The connect runs asynchronously on the main thread, so this callback
                        // returns at once. The state is already CONNECTING when it is queued.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            await bleService.ConnectToDevice(device.Address, null, null);
                        });
                    }
                    // Returning here means the reconnect device is never reported through
                    // DeviceFound, whether or not a connect was started.
                    return;
                }

                Boolean isAdvertising = false;
                Boolean isSupported = false;
                Boolean isRemote = false;
                if (bluetoothName != null && bluetoothName.Contains("MideVik"))
                {
                    isSupported = true;
                    isAdvertising = true;
                }
                // The two checks are independent. "WARemote-1" sets all three flags, "MideVik 2"
                // leaves isRemote false, and a name containing both ends up remote.
                if (bluetoothName != null && bluetoothName.Contains("WARemote"))
                {
                    isSupported = true;
                    isAdvertising = true;
                    isRemote = true;
                }
                if (isSupported)
                {
                    // add new device
                    BleDeviceModel bleDevice = bleService.bleDeviceForDevice(device);
                    bleDevice.BleAddress = device.Address;
                    bleDevice.BleName = bluetoothName;
                    bleDevice.Rssi = result.Rssi;
                    bleDevice.LastUpdate = DateTime.Now;
                    bleDevice.IsAdvertising = isAdvertising;
                    bleDevice.IsRemote = isRemote;
                    foreach (BleCallbackInterface bci in bleService.listeners.ToArray())
                    {
                        bci.DeviceFound(bleDevice);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Event("OnScanResult: " + ex);
            }

            base.OnScanResult(callbackType, result);
        }

    }

}
