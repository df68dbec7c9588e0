/*
 * Holds a left and a right pressure in psi for one device, plus text forms in the user's chosen
 * units. ProcessManifoldPressure decodes raw bytes into the two values. Each value setter then
 * announces the value, both text forms and DisplayUnits. This way a units preference change
 * reaches the view on the next pressure update. ConfirmMinMax clamps both values to the limits
 * taken from the device passed to the constructor.
 */
using MideVik.Utils;
using MideVik.Controllers;

namespace MideVik.Models
{
    public class PressureModel : BaseModel
    {
        private MideVikDevice BaseDevice { get; set; }
        public PressureModel(MideVikDevice mideVikDevice)
        {
            BaseDevice = mideVikDevice;
        }

        private double leftValue;
        public double LeftValue
        {
            get => leftValue;
            set
            {
                // The text properties are computed on each read, so announcing them here is what
                // makes bound labels re-read them.
                leftValue = value;
                OnPropertyChanged(nameof(LeftValue));
                OnPropertyChanged(nameof(LeftDisplayValue));
                OnPropertyChanged(nameof(LeftDisplayValueNoUnits));
                OnPropertyChanged(nameof(DisplayUnits));
            }
        }

        public string LeftDisplayValue
        {
            get
            {
                // An exact zero shows "---" instead of a converted number. A tiny nonzero reading
                // is still converted.
                if (LeftValue == 0) return "---";
                return Util.PressurePsiToDisplayValue(LeftValue, AppPreferences.PressureUnits)
                    + " " + AppPreferences.PressureUnitsDisplayValue;
            }
        }
        public string LeftDisplayValueNoUnits
        {
            get
            {
                if (LeftValue == 0) return "---";
                return Util.PressurePsiToDisplayValue(LeftValue, AppPreferences.PressureUnits);
            }
        }

        public string DisplayUnits => AppPreferences.PressureUnitsDisplayValue;

        private double rightValue;
        public double RightValue
        {
            get => rightValue;
            set
            {
                rightValue = value;
                OnPropertyChanged(nameof(RightValue));
                OnPropertyChanged(nameof(RightDisplayValue));
                OnPropertyChanged(nameof(RightDisplayValueNoUnits));
                OnPropertyChanged(nameof(DisplayUnits));
            }
        }
        public string RightDisplayValue
        {
            get
            {
                if (RightValue == 0) return "---";
                return Util.PressurePsiToDisplayValue(RightValue, AppPreferences.PressureUnits)
                    + " " + AppPreferences.PressureUnitsDisplayValue;
            }
        }
        public string RightDisplayValueNoUnits
        {
            get
            {
                if (RightValue == 0) return "---";
                return Util.PressurePsiToDisplayValue(RightValue, AppPreferences.PressureUnits);
            }
        }

        public void ProcessManifoldPressure(byte[] data, byte startIndex)
        {
            try
            {
                // startIndex is a byte, so the decode can begin no later than offset 255. Four
                // bytes from it must exist, or the method only logs.
                if (data.Length >= startIndex + 4)
                {
                    // Each reading is two bytes, high byte first. For example, bytes 0x01 0x2C
                    // give raw value 300, which then goes through the manifold-to-psi conversion.
                    ushort pressureLeft = (ushort)(data[startIndex] << 8 | data[startIndex + 1]);
                    ushort pressureRight = (ushort)(data[startIndex + 2] << 8 | data[startIndex + 3]);

                    LeftValue = Util.ConvertManifoldFormatToPsi(pressureLeft);
                    RightValue = Util.ConvertManifoldFormatToPsi(pressureRight);
                }
                else
                {
                    Logger.Debug($"Insufficient pressure data length: {data.Length}");
                }
            }
            catch (Exception e)
            {
                // Any exception in decoding or conversion is logged and swallowed, leaving both
                // previous values in place.
                Logger.Debug("Error processing manifold pressure: " + e.Message);
                return;
            }
        }

        public void ConfirmMinMax()
        {
            // The value is first raised to the static minimum and then lowered to this device's
            // maximum. The cast to ushort then drops any fraction, so 45.7 inside the range
            // becomes 45. Each assignment re-raises all the change notifications.
            LeftValue = (ushort)Math.Min(Math.Max(LeftValue, MideVikDevice.PressureMinPsi), BaseDevice.PressureMaxPsi);
            RightValue = (ushort)Math.Min(Math.Max(RightValue, MideVikDevice.PressureMinPsi), BaseDevice.PressureMaxPsi);
        }
    }
}
