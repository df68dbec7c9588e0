using Microsoft.Maui.Graphics;
using MideVik.Helpers;
using MideVik.Interfaces;

namespace MideVik.Utils
{
    /// <summary>
    /// Unit for showing and entering pressure; values are stored in psi.
    /// </summary>
    public enum PressureUnitTypes
    {
        Psi,
        Bar
    }
    /// <summary>
    /// Role of a sensor device; Unknown is the default.
    /// </summary>
    public enum AirSenseDeviceTypes
    {
        Unknown,
        Left,
        Right,
        Tank
    };
}
