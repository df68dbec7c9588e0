/*
 * Asks the Android user for runtime permissions covering Bluetooth, notifications and the camera,
 * choosing the permission set by OS version where Android changed it. Each request method checks
 * the current status first and shows a system prompt only when the set is not already granted. It
 * returns true when granted, and false on denial or on any exception, which is logged. The four
 * BasePlatformPermission subclasses at the end list the manifest permissions that MAUI's
 * CheckStatusAsync and RequestAsync act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using MideVik.Interfaces;
using MideVik.Utils;
using static Microsoft.Maui.ApplicationModel.Permissions;
using PermissionStatus = Microsoft.Maui.ApplicationModel.PermissionStatus;

namespace MideVik.Platforms.Droid.Services
{
    public class Permission : Interfaces.IPermission
    {

        /// <summary>
        /// Android 12 (API 31, S) moved Bluetooth scanning and connecting to BLUETOOTH_SCAN and
        /// BLUETOOTH_CONNECT, so newer versions use that pair and older versions use location plus
        /// the legacy Bluetooth permissions.
        /// </summary>
        public async Task<bool> RequestBLEPermission()
        {
            try 
            {
                if(Build.VERSION.SdkInt >= BuildVersionCodes.S)
                {
                    var android12BLEStatus = await CheckStatusAsync<Android12BLEPermission>();

                    if (android12BLEStatus != PermissionStatus.Granted)
                    {
                        // The prompt appears only after a non-granted check, so a user who already
                        // granted the set sees no dialog; the returned status decides the result.
                        android12BLEStatus = await RequestAsync<Android12BLEPermission>();

                        if (android12BLEStatus != PermissionStatus.Granted)
                        {
                            Logger.Debug("Error requesting BLE permission");
                            return false; //permission denied
                        }
                    }
                }
                else 
                {
                    var androidBLEStatus = await CheckStatusAsync<BLEPermission>();
                    
                    if (androidBLEStatus != PermissionStatus.Granted)
                    {
                        androidBLEStatus = await RequestAsync<BLEPermission>();

                        if (androidBLEStatus != PermissionStatus.Granted)
                        {
                            Logger.Debug("Error requesting BLE permission");
                            return false; //permission denied
                        }
                    }
                }
                
                // Reached both when the set was already granted and when the prompt succeeded.
                return true; //permission Granted
            }
            catch (Exception e)
            {
                // Any exception from the check, the prompt or the logging ends here, and the
                // method falls through to return false rather than propagating.
                Logger.Error("RequestPermission", e);
            }

            return false;
        }

        public async Task<bool> RequestNotificationPermission()
        {
            try 
            {
                // The POST_NOTIFICATIONS runtime permission exists only from Android 13 (Tiramisu,
                // API 33); older versions skip the prompt and are treated as granted.
                if(Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                {
                    var notificationStatus = await CheckStatusAsync<Android13Notifications>();

                    if (notificationStatus != PermissionStatus.Granted)
                    {
                        notificationStatus = await RequestAsync<Android13Notifications>();

                        if (notificationStatus != PermissionStatus.Granted)
                        {
                            Logger.Debug("Error requesting notification permission");
                            return false; //permission denied
                        }
                    }
                }
                // Runs for both version paths, so below API 33 the notification service is told it
                // has permission without any prompt; if no implementation is registered, the
                // resulting exception lands in the catch and the method returns false.
                DependencyService.Get<NotificationsInterface>().HasPermission(true);
                return true; //permission Granted
            }
            catch (Exception e)
            {
                Logger.Error("RequestPermission", e);
            }

            return false;
        }
        
        public async Task<bool> RequestQRPermission()
        {
            try 
            {
                // Camera and flashlight are checked and requested as one group, so the status
                // reflects the set as a whole.
                var androidQRStatus = await CheckStatusAsync<AndroidQRPermission>();
                    
                if (androidQRStatus != PermissionStatus.Granted)
                {
                    androidQRStatus = await RequestAsync<AndroidQRPermission>();

                    if (androidQRStatus != PermissionStatus.Granted)
                    {
                        Logger.Debug("Error requesting BLE permission");
                        return false; //permission denied
                    }
                }
                
                return true; //permission Granted
            }
            catch (Exception e)
            {
                Logger.Error("RequestPermission", e);
            }

            return false;
        }
        
     
    }
    /// <summary>
    /// Permission set used below Android 12; every entry is marked runtime, so MAUI includes each
    /// in the runtime check and prompt.
    /// </summary>
    public class BLEPermission : BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new List<(string androidPermission, bool isRuntime)>
        {
            (Android.Manifest.Permission.AccessCoarseLocation, true),
            (Android.Manifest.Permission.AccessFineLocation, true),
            (Android.Manifest.Permission.Bluetooth, true),
            (Android.Manifest.Permission.BluetoothAdmin, true)

        }.ToArray();
    }
    /// <summary>
    /// Permission set used from API 31 on, replacing the location and legacy Bluetooth entries.
    /// </summary>
    public class Android12BLEPermission : BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new List<(string androidPermission, bool isRuntime)>
        {
            (Android.Manifest.Permission.BluetoothScan, true),
            (Android.Manifest.Permission.BluetoothConnect, true)
        }.ToArray();
    }
    public class AndroidQRPermission : BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new List<(string androidPermission, bool isRuntime)>
        {
            (Android.Manifest.Permission.Camera, true),
            (Android.Manifest.Permission.Flashlight, true)
        }.ToArray();
    }
    /// <summary>
    /// Used only on API 33 and later, where notification posting needs a runtime grant.
    /// </summary>
    public class Android13Notifications : BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new List<(string androidPermission, bool isRuntime)>
        {
            (Android.Manifest.Permission.PostNotifications, true)
        }.ToArray();
    }
}
