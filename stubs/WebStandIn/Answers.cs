// Stand-in (not part of ValtaLor): computes each answer of the web stand-in from the run's folder,
// which holds one folder per host (<folder>/<host>/<path>):
// - a path that names a file returns the file; a folder returns an HTML listing of it, unless the
//   request's query or form has a parameter whose "<name>=<value>" file is in that folder;
// - api.github.com's tags and releases of {owner}/{repo} are built from github.com/{owner}/{repo}/{tag}/
//   folders (each file is an asset; the highest tag by version order is the latest), and
//   github.com/{owner}/{repo}/releases/download/{tag}/{file} (or releases/latest/download/{file})
//   serves that file;
// - dolphin-emu.org/update/latest/{track}/ is the update feed built from that folder: its highest
//   {revision}/ subfolder gives shortrev, and each {revision}/{system}/{file} an artifact;
// - gamesdb.example/valtalor/{sign-in, token and statistics endpoints} are answered by CloudAccounts.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace WebStandIn;

public sealed partial class Answers(string rootFolder)
{
    private readonly CloudAccounts cloud = new();

    /// <summary>The folder the answers are read from; a test may point a running stand-in at a new one.</summary>
    public string RootFolder { get; set; } = rootFolder;

    public Response Answer(string host, Request request)
    {
        var queryStart = request.Target.IndexOf('?');
        var path = queryStart < 0 ? request.Target : request.Target[..queryStart];
        var parameters = HttpUtility.ParseQueryString(queryStart < 0 ? string.Empty : request.Target[(queryStart + 1)..]);
        if (request.Header("Content-Type")?.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) == true)
            parameters.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(request.Body)));

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        if (segments.Any(s => s is "." or ".." || s.Contains('/') || s.Contains('\\')))
            return NotFound();

        return (host, segments) switch
        {
            ("api.github.com", ["repos", var owner, var repo, .. var rest]) => GitHubApi(owner, repo, rest),
            ("github.com", [var owner, var repo, "releases", "download", var tag, var file]) => FromFiles("github.com", [owner, repo, tag, file], parameters),
            ("github.com", [var owner, var repo, "releases", "latest", "download", var file]) =>
                GetTags(owner, repo) is [var latest, ..] ? FromFiles("github.com", [owner, repo, latest, file], parameters) : NotFound(),
            ("dolphin-emu.org", ["update", "latest", var track]) => DolphinFeed(track),
            ("gamesdb.example", ["valtalor", var endpoint]) when CloudAccounts.Handles(endpoint) => Json(cloud.Answer(endpoint, parameters)),
            _ => FromFiles(host, segments, parameters),
        };
    }

    private Response FromFiles(string host, string[] segments, NameValueCollection parameters)
    {
        var fullPath = Path.Combine([RootFolder, host, .. segments]);
        if (File.Exists(fullPath))
            return new Response(200, GetContentType(fullPath), File.ReadAllBytes(fullPath));
        if (!Directory.Exists(fullPath))
            return NotFound();

        foreach (var name in parameters.AllKeys.OfType<string>())
        {
            var parameterFile = Path.Combine(fullPath, $"{name}={parameters[name]}");
            if (!string.IsNullOrEmpty(parameters[name]) && File.Exists(parameterFile))
                return new Response(200, GetContentType(parameterFile), File.ReadAllBytes(parameterFile));
        }

        var prefix = "/" + string.Concat(segments.Select(s => Uri.EscapeDataString(s) + "/"));
        var html = new StringBuilder($"<html><head><title>Index of {WebUtility.HtmlEncode(prefix)}</title></head><body>\n<h1>Index of {WebUtility.HtmlEncode(prefix)}</h1>\n");
        foreach (var folder in Directory.GetDirectories(fullPath).Select(Path.GetFileName).Order(StringComparer.Ordinal))
            html.Append($"<a href=\"{prefix}{Uri.EscapeDataString(folder!)}/\">{WebUtility.HtmlEncode(folder)}/</a><br>\n");
        foreach (var file in Directory.GetFiles(fullPath).Select(Path.GetFileName).Order(StringComparer.Ordinal))
            html.Append($"<a href=\"{prefix}{Uri.EscapeDataString(file!)}\">{WebUtility.HtmlEncode(file)}</a><br>\n");
        html.Append("</body></html>\n");
        return new Response(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html.ToString()));
    }

    private Response GitHubApi(string owner, string repo, string[] rest)
    {
        var tags = GetTags(owner, repo);
        return rest switch
        {
            ["tags"] when Directory.Exists(RepositoryFolder(owner, repo)) => Json(new JsonArray([.. tags.Select(t => new JsonObject { ["name"] = t })])),
            ["releases", "latest"] when tags.Length > 0 => Json(GetRelease(owner, repo, tags[0])),
            ["releases", "tags", var tag] when tags.Contains(tag) => Json(GetRelease(owner, repo, tag)),
            _ => Json(new JsonObject { ["message"] = "Not Found" }, 404),
        };
    }

    private JsonObject GetRelease(string owner, string repo, string tag)
    {
        var assets = Directory.GetFiles(Path.Combine(RepositoryFolder(owner, repo), tag)).Order(StringComparer.Ordinal).Select(file => new JsonObject
        {
            ["name"] = Path.GetFileName(file),
            ["size"] = new FileInfo(file).Length,
            ["browser_download_url"] = $"https://github.com/{owner}/{repo}/releases/download/{Uri.EscapeDataString(tag)}/{Uri.EscapeDataString(Path.GetFileName(file))}",
        });
        return new JsonObject { ["tag_name"] = tag, ["name"] = tag, ["assets"] = new JsonArray([.. assets]) };
    }

    private string RepositoryFolder(string owner, string repo) => Path.Combine(RootFolder, "github.com", owner, repo);

    /// <summary>The repository's tag folders, highest version first (as the callers take the first as the latest).</summary>
    private string[] GetTags(string owner, string repo)
    {
        var folder = RepositoryFolder(owner, repo);
        return Directory.Exists(folder) ? SortNewestFirst(Directory.GetDirectories(folder).Select(Path.GetFileName)!) : [];
    }

    private Response DolphinFeed(string track)
    {
        var trackFolder = Path.Combine(RootFolder, "dolphin-emu.org", "update", "latest", track);
        if (!Directory.Exists(trackFolder) || SortNewestFirst(Directory.GetDirectories(trackFolder).Select(Path.GetFileName)!) is not [var revision, ..])
            return NotFound();

        var artifacts = Directory.GetDirectories(Path.Combine(trackFolder, revision)).Order(StringComparer.Ordinal).SelectMany(systemFolder =>
            Directory.GetFiles(systemFolder).Order(StringComparer.Ordinal).Select(file => new JsonObject
            {
                ["system"] = Path.GetFileName(systemFolder),
                ["url"] = $"https://dolphin-emu.org/update/latest/{Uri.EscapeDataString(track)}/{Uri.EscapeDataString(revision)}/" +
                          $"{Uri.EscapeDataString(Path.GetFileName(systemFolder))}/{Uri.EscapeDataString(Path.GetFileName(file))}",
            }));
        return Json(new JsonObject { ["shortrev"] = revision, ["artifacts"] = new JsonArray([.. artifacts]) });
    }

    /// <summary>Orders names by version: digit runs compare as numbers, so v1.19.0 comes before v1.9.0.</summary>
    private static string[] SortNewestFirst(IEnumerable<string> names)
    {
        static string Key(string name) => VersionPartRegex().Replace(name, m => m.Value.TrimStart('0').PadLeft(20, '0'));
        return names.OrderByDescending(Key, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string GetContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".json" => "application/json; charset=utf-8",
        ".xml" => "application/xml; charset=utf-8",
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".txt" => "text/plain; charset=utf-8",
        _ => "application/octet-stream",
    };

    private static Response Json(JsonNode node, int status = 200) => new(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(node.ToJsonString()));

    private static Response NotFound() => new(404, "text/plain; charset=utf-8", "Not Found"u8.ToArray());

    [GeneratedRegex(@"\d+")]
    private static partial Regex VersionPartRegex();
}
