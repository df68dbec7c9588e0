/*
 * Watches bond-state broadcasts and maps them onto the connection state of BleService's current
 * device. Broadcasts for other devices, or ones arriving while CommStatsModel reports no
 * connection, are ignored. Bonded sets BLE_STATE_BONDED, None sets BLE_STATE_CONNECTION_FAILED,
 * and Bonding is only logged.
 */
using System;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Util;
using MideVik.Models;
using MideVik.Utils;

using Application = Android.App.Application;

namespace MideVik.Platforms.Droid.Services
{
    public class LeBroadcastReceiver : BroadcastReceiver
    {
        BleService bleService;

        public LeBroadcastReceiver(BleService bleService)
        {
            this.bleService = bleService;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                if (intent.Action.Equals(BluetoothDevice.ActionBondStateChanged))
                {
                    // A missing extra yields int.MinValue, which matches none of the Bond cases
                    // below, so such a broadcast changes nothing.
                    var state = (Bond)intent.GetIntExtra(BluetoothDevice.ExtraBondState, int.MinValue);
                    Logger.Debug($"state: {state}");

                    BluetoothDevice bluetoothDevice = null;
                    // API 33 and later use the typed GetParcelableExtra overload. Older releases
                    // use the untyped one that 33 marks obsolete.
                    if ((int)Build.VERSION.SdkInt >= 33)
                    {
                        bluetoothDevice = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice, Java.Lang.Class.FromType(typeof(BluetoothDevice)));
                    }
                    else
                    {
#pragma warning disable CS0618 // Type or member is obsolete
                        bluetoothDevice = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
#pragma warning restore CS0618 // Type or member is obsolete
                    }

                    if (bluetoothDevice != null)
                    {
                        // The comparison is against the device BleService is handling, so bonding
                        // of another device never changes this connection's state.
                        if (bluetoothDevice.Address.Equals(bleService.bluetoothDevice.Address) == false)
                        {
                            return;
                        }
                        if (bleService.CommStatsModel().IsConnected() == false)
                        {
                            return;
                        }
                        switch (state)
                        {
                            case Bond.Bonding:
                                Logger.Debug("Bond.Bonding");
                                break;
                            case Bond.Bonded:
                                Logger.Debug($"Bond.Bonded");
                                bleService.CommStatsModel().ConnectionState = ConnectionStateEnum.BLE_STATE_BONDED;
                                break;
                            case Bond.None:
                                Logger.Event($"Bond.None");
                                bleService.CommStatsModel().ConnectionState = ConnectionStateEnum.BLE_STATE_CONNECTION_FAILED;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from reading the device or service fields, is
                // logged here rather than leaving OnReceive.
                Util.LogException(ex);
            }
        }

    }

}
