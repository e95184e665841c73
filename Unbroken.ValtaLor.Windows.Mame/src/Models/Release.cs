using Newtonsoft.Json;

namespace Unbroken.ValtaLor.Windows.Mame.Models
{
    /// <summary>
    /// The parts of a GitHub release that the plugin reads.
    /// </summary>
    public class Release
    {
        [JsonProperty("assets")]
        public List<Asset>? Assets { get; set; }
    }

    public class Asset
    {
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("browser_download_url")]
        public string DownloadUrl { get; set; } = string.Empty;
    }
}
