/*
 * Defines the pressure-unit and device-type enums and static settings properties. Each key comes
 * from nameof, so renaming a property changes its key and orphans any stored value. Enums are
 * stored as int and cast back on read, so reordering enum members changes what existing stored
 * values mean.
 */
using Microsoft.Maui.Graphics;
using MideVik.Helpers;
using MideVik.Interfaces;

namespace MideVik.Utils
{
    public enum PressureUnitTypes
    {
        Psi,
        Bar
    }
    public enum AirSenseDeviceTypes
    {
        Unknown,
        Left,
        Right,
        Tank
    };

    /// <summary>
    /// The app's saved settings, kept in MAUI Preferences under their own names.
    /// </summary>
    public static class AppPreferences
    {
        public static string PresetOneName
        {
            // Returns an empty string when nothing has been saved, and the preset controller then
            // shows its edit prompt for that slot.
            get => Preferences.Get(nameof(PresetOneName), "");
            set => Preferences.Set(nameof(PresetOneName), value);
        }

        public static string PresetTwoName
        {
            get => Preferences.Get(nameof(PresetTwoName), "");
            set => Preferences.Set(nameof(PresetTwoName), value);
        }

        public static string PresetThreeName
        {
            get => Preferences.Get(nameof(PresetThreeName), "");
            set => Preferences.Set(nameof(PresetThreeName), value);
        }

        public static PressureUnitTypes PressureUnits
        {
            // Defaults to Psi when nothing is stored; an int matching no member is still cast
            // without complaint.
            get => (PressureUnitTypes)Preferences.Get(nameof(PressureUnits), (int)PressureUnitTypes.Psi);
            set => Preferences.Set(nameof(PressureUnits), (int)value);
        }

        /// <summary>
        /// Any value other than Bar, including an unrecognised stored int, displays as psi.
        /// </summary>
        public static string PressureUnitsDisplayValue => PressureUnits == PressureUnitTypes.Bar ? "bar" : "psi";

        public static Rotation ScreenLock
        {
            // Defaults to Rotation.Enabled when nothing is stored.
            get => (Rotation)Preferences.Get(nameof(ScreenLock), (int)Rotation.Enabled);
            set => Preferences.Set(nameof(ScreenLock), (int)value);
        }

        /// <summary>
        /// The last connected device, reconnected to when it is found again.
        /// </summary>
        public static string ReconnectAddress
        {
            get => Preferences.Get(nameof(ReconnectAddress), "");
            set => Preferences.Set(nameof(ReconnectAddress), value);
        }

        public static string ReconnectName
        {
            get => Preferences.Get(nameof(ReconnectName), "");
            set => Preferences.Set(nameof(ReconnectName), value);
        }

        public static bool ReconnectAddressIsRemote
        {
            // Defaults to false, so a saved address is treated as not remote unless this was
            // explicitly set.
            get => Preferences.Get(nameof(ReconnectAddressIsRemote), false);
            set => Preferences.Set(nameof(ReconnectAddressIsRemote), value);
        }
    }
}
