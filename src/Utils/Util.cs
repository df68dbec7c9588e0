using System.Globalization;

namespace MideVik.Utils
{
    public static class Util
    {
        public const double PsiPerBar = 14.5038;

        static DateTime lastNavigationAccess = DateTime.MinValue;

        /// <summary>
        /// Psi as whole numbers, bar with one decimal. Example: 80 psi shows "80", or "5.5" in bar.
        /// </summary>
        public static string PressurePsiToDisplayValue(double psi, PressureUnitTypes units)
        {
            return units == PressureUnitTypes.Bar
                ? (psi / PsiPerBar).ToString("0.0", CultureInfo.InvariantCulture)
                : psi.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Throws FormatException when the text is not a number.
        /// </summary>
        public static double DisplayValueToPressurePsi(string displayValue, PressureUnitTypes units)
        {
            double value = double.Parse(displayValue, NumberStyles.Float, CultureInfo.InvariantCulture);
            return units == PressureUnitTypes.Bar ? value * PsiPerBar : value;
        }

        /// <summary>
        /// The manifold counts pressure in tenths of psi. Example: 80 psi is 800.
        /// </summary>
        public static ushort ConvertPsiToManifoldFormat(double psi) => (ushort)Math.Round(psi * 10);

        public static double ConvertManifoldFormatToPsi(ushort value) => value / 10.0;

        /// <summary>
        /// Trims the text, drops control characters and cuts it to maxLength.
        /// </summary>
        public static string CleanString(string text, int maxLength)
        {
            var clean = new string((text ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            return clean.Length > maxLength ? clean.Substring(0, maxLength) : clean;
        }

        /// <summary>
        /// Grants one hand-off to another app (dialer, mail) at a time: a second request within a
        /// second of the last is refused, so a double tap does not open it twice.
        /// </summary>
        public static bool RequestNavigationAccess()
        {
            var now = DateTime.UtcNow;
            if (now - lastNavigationAccess < TimeSpan.FromSeconds(1))
                return false;
            lastNavigationAccess = now;
            return true;
        }

        public static void LogException(Exception ex) => Logger.Error("Exception", ex);
    }
}
