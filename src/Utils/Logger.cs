using MetroLog.Operators;
using MideVik.Helpers;
using MideVik.Services;

namespace MideVik.Utils
{
    /// <summary>
    /// Writes the app's log lines to a daily file in the MetroLogs folder under the app's data
    /// directory and to the console; while analytics is on, events and errors also go to Firebase.
    /// </summary>
    public static class Logger
    {
        public static bool LoggerEnabled { get; set; }
        public static bool AnalyticsEnabled { get; set; }

        static readonly object fileLock = new object();
        static string logFolder;

        public static void Init()
        {
            logFolder = Path.Combine(FileSystem.AppDataDirectory, "MetroLogs");
            Directory.CreateDirectory(logFolder);
        }

        public static void Debug(string message) => Write("DEBUG", message);

        public static void Event(string message)
        {
            Write("EVENT", message);
            if (AnalyticsEnabled)
                Analytics(a => a.Log(message, "app_event", "message"));
        }

        public static void Error(string message, Exception ex)
        {
            Write("ERROR", $"{message}: {ex}");
            if (AnalyticsEnabled)
                Analytics(a => a.LogException(ex));
        }

        public static void Console(string message) => System.Console.WriteLine(message);

        /// <summary>
        /// The log files zipped, or null when there are none.
        /// </summary>
        public static Task<MemoryStream> LogFiles() => ServiceHelper.GetService<ILogOperatorRetriever>().GetLogCompressedArchive();

        static void Write(string level, string message)
        {
            if (!LoggerEnabled)
                return;
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{level}|{message}";
            System.Console.WriteLine(line);
            if (logFolder == null)
                return;
            try
            {
                lock (fileLock)
                    File.AppendAllText(Path.Combine(logFolder, $"MideVik-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
            catch (IOException)
            {
                // A log line that cannot be written is dropped; logging never stops the app.
            }
        }

        static void Analytics(Action<IFirebaseAnalyticsService> log)
        {
            try
            {
                log(ServiceHelper.GetService<IFirebaseAnalyticsService>());
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Analytics failed: " + ex.Message);
            }
        }
    }
}
