/*
 * Declares a two-value temperature unit enum, F and C.
 */
using Microsoft.Maui.Graphics;

using MideVik.Helpers;
using MideVik.Models;
using MideVik.Services;

namespace MideVik.Utils
{
    public enum TemperatureUnitTypes
    {
        F,
        C
    }
}
