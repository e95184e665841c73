/*
 * Classes for reading GitHub's latest-release JSON with System.Text.Json: DownloadResults holds
 * the release tag and its assets, and each Asset holds a file name and a download link.
 */
using System.Text.Json.Serialization;

namespace Unbroken.ValtaLor.Windows.Xemu
{
    /// <summary>
    /// The parts of GitHub's latest-release answer that the plugin reads.
    /// </summary>
    public class XemuReleasesModel
    {
        public class DownloadResults
        {
            /// <summary>
            /// Name is filled from the release tag, not from the release title. Every property is
            /// nullable because a field missing from the JSON stays null.
            /// </summary>
            [JsonPropertyName("tag_name")]
            public string? Name { get; set; }

            [JsonPropertyName("assets")]
            public List<Asset>? Assets { get; set; }
        }

        public class Asset
        {
            [JsonPropertyName("name")]
            public string? Name { get; set; }

            [JsonPropertyName("browser_download_url")]
            public string? BrowserDownloadUrl { get; set; }
        }
    }
}
