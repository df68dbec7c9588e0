namespace MideVik.Controls
{
    using Microsoft.Maui.Controls;

    /// <summary>
    ///     Custom entry class
    /// </summary>
    public class CustomEntry : Entry
    {
    }
}
