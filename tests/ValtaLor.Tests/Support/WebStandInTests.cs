namespace ValtaLor.Tests.Support;

[Collection(StandIns.Web)]
public class WebStandInTests
{
    [Fact]
    public async Task ReleaseJsonAndItsDownloadAreBuiltFromTheRunsFolder()
    {
        using var web = StandIns.StartWeb();
        web.Put("github.com/owner/repo/v1.9.0/app-windows.zip", "old");
        web.Put("github.com/owner/repo/v1.10.0/app-windows.zip", "new");
        using var client = new HttpClient();

        var release = System.Text.Json.JsonDocument.Parse(await client.GetStringAsync("https://api.github.com/repos/owner/repo/releases/latest")).RootElement;
        var asset = release.GetProperty("assets")[0];

        Assert.Equal("v1.10.0", release.GetProperty("tag_name").GetString());
        Assert.Equal("app-windows.zip", asset.GetProperty("name").GetString());
        Assert.Equal("new", await client.GetStringAsync(asset.GetProperty("browser_download_url").GetString()));
    }
}
