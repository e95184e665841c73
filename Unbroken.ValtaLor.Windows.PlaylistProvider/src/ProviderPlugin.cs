using System.Collections;
using System.Net.Http.Json;
using System.Text.Json;
using Unbroken.ValtaLor.Plugins;
using Unbroken.ValtaLor.Windows.PlaylistProvider.ResponseRecords;

namespace Unbroken.ValtaLor.Windows.PlaylistProvider;

/// <summary>
/// Ranked and random playlists are served from one cached fetch, shared by both provider methods.
/// </summary>
public class ProviderPlugin : PlaylistProviderPlugin
{
    private const string pluginApiUrl = "https://api.gamesdb.valtalor-app.com/api/discovery-lists";

    private static readonly HttpClient client = new HttpClient();
    private List<Response>? responses;

    // Returns null when the responses are available, or an error message if fetching them went wrong.
    // That way, we don't have to repeat ourselves.
    private string? FetchResponses()
    {
        // A non-null list is cached, so the request runs at most once per successful fetch. A null
        // list from an empty body or a failed fetch is not cached, so the next call retries.
        if (responses != null)
            return null;

        try
        {
            var json = client.GetStringAsync(pluginApiUrl).GetAwaiter().GetResult();
            // Matching is case-insensitive, so JSON keys such as "data" or "priorityRank" bind to
            // the record parameters whatever their casing.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var result = JsonSerializer.Deserialize<ResponseArray>(json, options);
            responses = result?.data?.ToList();
            return null;
        }
        catch (Exception e)
        {
            return $"Caught the following extension trying to fetch the list of plugins!\n{e.Message}";
        }
    }

    public override ProvideResponse ProvidePrioritizedPlaylists()
    {
        var fetchError = FetchResponses();
        // The caller only builds an enumerator from a non-empty array, because Reset peeks the
        // queue and would throw on an empty one.
        var prioritized = responses?.Where(r => r.PriorityRank.HasValue).ToArray() ?? [];
        if (prioritized.Length == 0)
            return new ProvideResponse { Success = false, Message = fetchError ?? $"No priority playlists were found!" };

        return new ProvideResponse { Success = true, Enumerator = new PlaylistEnumerator(prioritized) };
    }

    public override ProvideResponse ProvideRandomPlaylists()
    {
        var fetchError = FetchResponses();
        var nonPrioritized = responses?.Where(r => !r.PriorityRank.HasValue).ToArray() ?? [];
        if (nonPrioritized.Length == 0)
            return new ProvideResponse { Success = false, Message = fetchError ?? $"No non-priority playlists were found!" };

        return new ProvideResponse { Success = true, Enumerator = new PlaylistEnumerator(nonPrioritized) };
    }

    private class PlaylistEnumerator : IEnumerator<PlaylistBase>
    {
        private readonly Queue<Response> remaining = new Queue<Response>();
        private readonly Response[] allResponses;
        public PlaylistBase? Current { get; private set; }
        object IEnumerator.Current => Current;

        public PlaylistEnumerator(Response[] allResponses)
        {
            this.allResponses = allResponses;
            Reset();
        }

        public void Dispose()
        {
            remaining.Clear();
        }

        /// <summary>
        /// Each call takes the head of the queue and exposes it, so the first call yields the
        /// first playlist and a one-item queue yields that item.
        /// </summary>
        public bool MoveNext()
        {
            // Lazily remove an item from the queue.
            if (!remaining.TryDequeue(out var next))
                return false;

            // This can be null when a response has neither criteria nor games.
            Current = ToPlaylistBase(next);
            return true;
        }

        public void Reset()
        {
            remaining.Clear();

            // PriorityRank comes from the response whenever this is prioritised.
            // This shuffles the Random Playlists before they're all queued.
            foreach (var response in allResponses.OrderBy(r => r.PriorityRank ?? int.MaxValue).ThenBy(_ => Guid.NewGuid()))
                remaining.Enqueue(response);

            // Lazyily peek at the next item in the queue.
            Current = ToPlaylistBase(remaining.Peek());
        }

        private static PlaylistBase? ToPlaylistBase(Response? response)
        {
            if (response?.Criteria != null)
            {
                var criterionList = new List<PlaylistCriteria>();
                foreach (var c in response.Criteria)
                    criterionList.Add(new PlaylistCriteria { Field = c.Field, Comparison = c.Comparison, Value = c.Value });

                // Non-empty criteria take precedence over any games list. Empty criteria fall
                // through to the manual playlist.
                if (criterionList.Any())
                {
                    return new AutomaticPlaylist
                    {
                        Id = response.Id.ToString(),
                        Title = response.Title,
                        Subtitle = response.Subtitle,
                        ListType = response.ListType,
                        ArrangeBy = response.SortBy,
                        ArrangeByDesc = response.SortAsc is false,
                        Criteria = criterionList,
                        MinimumItems = response.MinimumItems,
                        MaximumItems = response.MaximumItems
                    };
                }
            }

            // Null is returned when the response has neither usable criteria nor games.
            if (response?.Games == null)
                return null;
            else
            {
                var itemList = new List<PlaylistItem>();
                foreach (var g in response.Games)
                    itemList.Add(new PlaylistItem { ValtaLorGamesDatabaseId = g.Id, GameTitle = g.Title, Platform = g.Platform });

                return new ManualPlaylist
                {
                    Id = response.Id.ToString(),
                    Title = response.Title,
                    Subtitle = response.Subtitle,
                    ListType = response.ListType,
                    ArrangeBy = response.SortBy,
                    ArrangeByDesc = response.SortAsc is false,
                    MinimumItems = response.MinimumItems,
                    MaximumItems = response.MaximumItems,
                    Items = itemList
                };
            }
        }
    }
}
