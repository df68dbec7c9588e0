namespace MideVik.Utils
{
    /// <summary>
    /// Holder for shared enums, imported with using static.
    /// </summary>
    public static class Enums
    {
    }
}
