// Stand-in (not part of ValtaLor) for the cloud account service's sign-in, token check and
// statistics form POSTs (gamesdb.example/valtalor/...): sign-in with any non-blank e-mail and
// password issues a token, the token check accepts only tokens it issued, and statistics and star
// ratings are kept per token in memory for the run.
using System.Collections.Specialized;
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebStandIn;

/// <summary>
/// Every call runs under one lock on the per-token map, so requests from parallel proxy connections
/// apply in turn. Each token's records are keyed by DatabaseId, so a later set for the same id
/// replaces the earlier record, and reads return deep clones that callers cannot use to change the
/// stored records.
/// </summary>
public sealed class CloudAccounts
{
    private readonly Dictionary<string, Dictionary<int, JsonObject>> statisticsByToken = [];

    public static bool Handles(string endpoint) => endpoint is "signin" or "validatetoken" or "getallaccountgamestatistics"
        or "getaccountgamestatistics" or "setaccountgamestatistics" or "setstarrating";

    public JsonObject Answer(string endpoint, NameValueCollection form)
    {
        lock (statisticsByToken)
        {
            if (endpoint == "signin")
            {
                if (string.IsNullOrWhiteSpace(form["email"]) || string.IsNullOrWhiteSpace(form["password"]))
                    return new JsonObject { ["Success"] = false };

                var token = Guid.NewGuid().ToString("N");
                statisticsByToken[token] = [];
                return new JsonObject { ["Success"] = true, ["Token"] = token };
            }

            Dictionary<int, JsonObject>? statistics = null;
            var valid = form["token"] is { } given && statisticsByToken.TryGetValue(given, out statistics);
            if (endpoint == "validatetoken")
                return new JsonObject { ["Valid"] = valid };
            if (!valid || statistics == null)
                return new JsonObject { ["Success"] = false };

            IEnumerable<JsonObject> records = [];
            switch (endpoint)
            {
                case "setaccountgamestatistics":
                    foreach (var record in JsonNode.Parse(form["records"] ?? "[]")!.AsArray().OfType<JsonObject>())
                        statistics[(int)record["DatabaseId"]!] = (JsonObject)record.DeepClone();
                    break;
                case "setstarrating":
                    var id = int.Parse(form["gameDatabaseId"]!, CultureInfo.InvariantCulture);
                    if (!statistics.TryGetValue(id, out var rated))
                        statistics[id] = rated = new JsonObject { ["DatabaseId"] = id, ["LastUpdatedDate"] = DateTime.UtcNow };
                    rated["StarRating"] = float.Parse(form["value"]!, CultureInfo.InvariantCulture);
                    break;
                case "getaccountgamestatistics":
                    var ids = (form["databaseIds"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(i => int.Parse(i, CultureInfo.InvariantCulture));
                    records = ids.Where(statistics.ContainsKey).Select(i => statistics[i]);
                    break;
                case "getallaccountgamestatistics":
                    var since = string.IsNullOrWhiteSpace(form["sinceUpdatedDate"]) ? DateTime.MinValue : ParseUniversal(form["sinceUpdatedDate"]!);
                    records = statistics.Values.Where(r => r["LastUpdatedDate"] is { } updated && ParseUniversal(updated.ToString()) >= since);
                    break;
            }

            return new JsonObject { ["Success"] = true, ["Records"] = new JsonArray([.. records.Select(r => r.DeepClone())]) };
        }
    }

    private static DateTime ParseUniversal(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}
