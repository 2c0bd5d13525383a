using System.IO;
using System.Net.Http;

namespace EvmeRen.Helpers;

public static class FlagImageHelper
{
    /// <summary>
    /// Downloads a country flag PNG from flagcdn.com and saves it to data/img/flags/{code}.png.
    /// Returns the local file path. Returns the URL as fallback if download fails.
    /// </summary>
    public static async Task<string> DownloadFlagImageAsync(string countryCode)
    {
        string code = countryCode.ToLower().Trim();
        string flagsDir = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "data", "img", "flags");

        if (!Directory.Exists(flagsDir))
            Directory.CreateDirectory(flagsDir);

        string localPath = Path.Combine(flagsDir, $"{code}.png");
        if (File.Exists(localPath))
            return localPath;

        // Cache miss: try downloading.
        try
        {
            using var httpClient = new HttpClient();
            string url = $"https://flagcdn.com/w40/{code}.png";
            byte[] flagBytes = await httpClient.GetByteArrayAsync(url);
            await File.WriteAllBytesAsync(localPath, flagBytes);
            return localPath;
        }
        catch
        {
            return $"https://flagcdn.com/w40/{code}.png";
        }
    }
}
