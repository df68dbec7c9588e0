/*
 * Lets shared code lock or free the current Android activity's screen orientation, read back the
 * last requested mode, report the display's physical rotation and compute side insets around a
 * display cutout. SetRotation stores the mode and applies it to whichever activity is current at
 * that moment; GetRotation returns only the stored value. The window manager is captured once in
 * the constructor, so if no activity exists then, GetCurrentOrientation reports None from then on.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Layouts;
using MideVik.Interfaces;

namespace MideVik.Platforms.Droid.Services
{
    public class RotationService : IRotation
    {
        /// <summary>
        /// Null when no activity existed at construction; never refreshed afterwards.
        /// </summary>
        private readonly IWindowManager windowManager;
        /// <summary>
        /// Holds the last value passed to SetRotation and keeps the enum's default until the first
        /// call.
        /// </summary>
        private Rotation appRotation;
        public RotationService()
        {
            var activity = Platform.CurrentActivity;
            if(activity != null)
                windowManager = activity.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
        }
        public Rotation GetRotation()
        {
            return appRotation;
        }

        public void SetRotation(Rotation rotation)
        {
            // Stored before the activity check, so GetRotation reports the request even when there
            // was no activity to apply it to.
            appRotation = rotation;
            var activity = Platform.CurrentActivity;
            if (activity != null)
            {
                switch(rotation)
                {
                    case Rotation.PortraitLock:
                        activity.RequestedOrientation = ScreenOrientation.Portrait;
                        break;
                    case Rotation.LandscapeLock:
                        activity.RequestedOrientation = ScreenOrientation.Landscape;
                        break;
                    // Any other value lets the sensor pick the orientation freely.
                    default:
                        activity.RequestedOrientation = ScreenOrientation.Sensor;
                        break;
                }
            }
        }
        public Orientation GetCurrentOrientation() 
        {
            var orientation = windowManager?.DefaultDisplay?.Rotation;

            if (orientation != null)
            {
                // Rotation0 maps to PortraitUp, 90 to LandscapeLeft, 180 to PortraitDown and 270
                // to LandscapeRight; any other value falls through to None.
                switch(orientation)
                {
                    case SurfaceOrientation.Rotation0:
                        return Orientation.PortraitUp;
                    case SurfaceOrientation.Rotation90:
                        return Orientation.LandscapeLeft;
                    case SurfaceOrientation.Rotation180:
                        return Orientation.PortraitDown;
                    case SurfaceOrientation.Rotation270:
                        return Orientation.LandscapeRight;
                }
            }
            return Orientation.None;
            
        }

        public Thickness GetSafeArea()
        {
            var safeArea = new Thickness(0);
            // The DisplayCutout API exists only from API 28, so older versions get a zero
            // thickness.
            if ((int)Android.OS.Build.VERSION.SdkInt < 28)
            {
                return safeArea;
            }
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            var windowInsets = activity?.Window?.DecorView?.RootWindowInsets;
            var cutout = windowInsets?.DisplayCutout;

            // No activity, window or decor view leaves the insets null, which yields a zero
            // thickness.
            if (windowInsets == null)
                return safeArea;
            if (cutout != null)
            {
                safeArea.Left = cutout.SafeInsetLeft;
                safeArea.Right = cutout.SafeInsetRight;
                // Top is set to 0 while the other sides take the cutout's safe insets; without a
                // cutout, all four sides stay 0.
                safeArea.Top = 0;
                safeArea.Bottom = cutout.SafeInsetBottom;
            }
            return safeArea;
        }

        
    }
}
