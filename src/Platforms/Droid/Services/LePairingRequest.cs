/*
 * Answers Bluetooth pairing requests by supplying a fixed PIN when the request is the PIN variant,
 * then stops the broadcast from reaching other receivers. Other variants are only logged. Failures
 * are logged both around SetPin and around the whole handler.
 */
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Util;
using System;
using System.Text;
using MideVik.Utils;

using Application = Android.App.Application;

namespace MideVik.Platforms.Droid.Services
{
    public class LePairingRequest : BroadcastReceiver
    {
        BleService bleService;

        public LePairingRequest(BleService bleService)
        {
            this.bleService = bleService;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action.Equals(BluetoothDevice.ActionPairingRequest))
            {
                try
                {
                    BluetoothDevice bluetoothDevice = null;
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
                    // A missing variant extra gives int.MinValue, which falls to the
                    // unexpected-type branch.
                    int type = intent.GetIntExtra(BluetoothDevice.ExtraPairingVariant, int.MinValue);

                    if (type == 0) // Do not use BluetoothDevice.PAIRING_VARIANT_PIN, which requires API level 10
                    {
                        try
                        {
                            // The PIN is sent as ASCII bytes. SetPin's result is only logged, and
                            // a failure does not change what follows.
                            bool result = bluetoothDevice.SetPin(Encoding.ASCII.GetBytes("123456"));
                            Logger.Debug("setPin: " + (result ? "success" : "failed"));
                        }
                        catch (Exception ex)
                        {
                            Logger.Event("OnReceive: " + ex);
                        }
                        // This runs whether or not SetPin succeeded, so later receivers of this
                        // ordered broadcast do not get it.
                        AbortBroadcast();
                    }
                    else
                    {
                        Logger.Debug("Unexpected pairing type: " + type);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Event("OnReceive: " + ex);
                }
            }
        }

    }

}
