using Newtonsoft.Json.Linq;
using MideVik.Utils;

namespace MideVik.Services
{
    /// <summary>
    /// Downloads objects of the firmware bucket over HTTP. The bucket's base address is the
    /// FirmwareBucketUrl setting in the app's appsettings.json.
    /// </summary>
    public class AwsService
    {
        /// <summary>
        /// Saves the object to the cache folder and returns its path, or an empty string when the
        /// download fails or takes longer than timeoutSeconds.
        /// </summary>
        public async Task<string> DownloadFile(string key, int timeoutSeconds)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
                byte[] bytes = await client.GetByteArrayAsync(new Uri(new Uri(await BucketUrl()), key));
                string path = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(key));
                await File.WriteAllBytesAsync(path, bytes);
                return path;
            }
            catch (Exception ex)
            {
                Logger.Error("DownloadFile " + key, ex);
            }
            return "";
        }

        static async Task<string> BucketUrl()
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync("appsettings.json");
            using var reader = new StreamReader(stream);
            return JObject.Parse(await reader.ReadToEndAsync()).Value<string>("FirmwareBucketUrl");
        }
    }
}
