// Stand-in for MetroLog.Maui (not served here): LogOperatorRetriever, which hands the app its log
// files as one zip archive. The logs are the files in MetroLog's folder, "MetroLogs" under the app's
// data directory.
using System.IO.Compression;

namespace MetroLog.Operators
{
    public interface ILogOperatorRetriever
    {
        Task<MemoryStream> GetLogCompressedArchive();
    }

    public class LogOperatorRetriever : ILogOperatorRetriever
    {
        public static LogOperatorRetriever Instance { get; } = new LogOperatorRetriever();

        public static string LogFolder => Path.Combine(FileSystem.AppDataDirectory, "MetroLogs");

        /// <summary>Zips every log file; null when there is none.</summary>
        public Task<MemoryStream> GetLogCompressedArchive()
        {
            var files = Directory.Exists(LogFolder) ? Directory.GetFiles(LogFolder, "*.log") : Array.Empty<string>();
            if (files.Length == 0)
                return Task.FromResult<MemoryStream>(null);

            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var file in files)
                {
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var entry = archive.CreateEntry(Path.GetFileName(file)).Open();
                    source.CopyTo(entry);
                }
            }
            stream.Position = 0;
            return Task.FromResult(stream);
        }
    }
}
