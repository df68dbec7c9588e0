namespace MideVik.Utils
{
    public static class AppVersion
    {
        /// <summary>
        /// The installed app's version and build, as shown on the about page.
        /// </summary>
        public static string DisplayValue() => $"Version {AppInfo.VersionString} ({AppInfo.BuildString})";
    }
}
