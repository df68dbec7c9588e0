/*
 * Declares rotation-lock modes and device orientations, plus a platform interface that reads and
 * sets the lock, reads the orientation and returns safe-area insets.
 */
using Microsoft.Maui;

namespace MideVik.Interfaces
{
    public enum Rotation
    {
        PortraitLock,
        LandscapeLock,
        Enabled,
    }

     public enum Orientation
    {
        None,
        PortraitUp,
        PortraitDown,
        LandscapeLeft,
        LandscapeRight,
    }

    public interface IRotation
    {
        Rotation GetRotation();
        void SetRotation(Rotation rotation);
        Orientation GetCurrentOrientation();
        Thickness GetSafeArea();
    }
}
