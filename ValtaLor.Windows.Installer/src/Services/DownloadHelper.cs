using System.Net.Http;

namespace ValtaLor.Windows.Installer.Services;

public static class DownloadHelper
{
    private static readonly HttpClient Client = new();

    /// <summary>
    /// Downloads the url into the installer's temporary folder under fileName and returns the local
    /// path.
    /// </summary>
    public static async Task<string> DownloadFile(string fileName, string url)
    {
        var path = Path.Combine(EmbeddedResourceExtractor.TempDirectory, fileName);
        Directory.CreateDirectory(EmbeddedResourceExtractor.TempDirectory);
        using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using (var file = File.Create(path))
            await response.Content.CopyToAsync(file);
        LoggingService.Logger.Information("Downloaded {Url} to {Path}.", url, path);
        return path;
    }
}
