/*
 * Deserialization targets for a JSON download listing: the short revision becomes Version, and
 * each artifact entry gives a system and URL.
 */
using System.Text.Json.Serialization;

namespace Unbroken.ValtaLor.Windows.Dolphin.Models;

public class Release
{
	[JsonPropertyName("system")]
	public string? System { get; set; }

	[JsonPropertyName("url")]
	public string? Url { get; set; }
}

public class DownloadResults
{
	[JsonPropertyName("shortrev")]
	public string? Version { get; set; }

	[JsonPropertyName("artifacts")]
	public List<Release>? Releases { get; set; }
}
