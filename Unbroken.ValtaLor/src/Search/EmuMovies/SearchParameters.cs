/*
 * Collects game ids and media types for a bulk search and runs that search one platform at a time.
 * The constructor keeps game ids only when at least one media type is given, skipping null games
 * and blank ids, and the set collapses duplicates. GetResults groups the ids by each game's
 * Platform through GetSearchValues, looking each id up in DataManagerBase.Instance.Games at call
 * time so unknown ids are skipped. It then calls EmuMoviesWrapper.SearchBulk per platform and
 * gathers the lists keyed by platform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unbroken.ValtaLor.Data;

namespace Unbroken.ValtaLor.Search.EmuMovies
{
    public class SearchParameters
    {
        private readonly HashSet<string> gameIds;
        private readonly List<string> mediaTypes;

        /// <summary>
        /// Resolves ids on every access, so an id missing from the game store gives a null entry
        /// instead of being dropped, and list order follows the set's unspecified order.
        /// </summary>
        public List<GameBase> Games => gameIds.Select(id => (DataManagerBase.Instance.Games.TryGetValue(id, out var val) ? val : null)).ToList();
        public int? MediaLimit { get; }

        public IReadOnlyCollection<string> MediaTypes => mediaTypes;

        public SearchParameters(int? mediaLimit, IEnumerable<GameBase> games, IEnumerable<string> mediaTypes)
        {
            MediaLimit = mediaLimit;

            this.gameIds = new HashSet<string>();
            this.mediaTypes = new List<string>();
            if (mediaTypes != null)
            {
                this.mediaTypes.AddRange(mediaTypes);
            }

            // With no media types there is nothing to search, so games are ignored and the id set
            // stays empty; GetResults then returns an empty dictionary.
            if (this.mediaTypes.Count == 0 || games == null)
            {
                return;
            }

            foreach (var game in games)
            {
                if (string.IsNullOrWhiteSpace(game?.Id))
                {
                    continue;
                }
                gameIds.Add(game.Id);
            }
        }

        public Dictionary<string, IList<EmuMoviesSearchResult>> GetResults(
            string userId,
            string password,
            Func<bool> isCancelled,
            Action<string,string> reportIndeterminate,
            Action<string> onError)
        {
            var result = new Dictionary<string, IList<EmuMoviesSearchResult>>();

            var searchValues = GetSearchValues();
            foreach (var platformSearchValues in searchValues)
            {
                // Cancellation is checked between platforms; results already gathered for earlier
                // platforms are returned.
                if (isCancelled?.Invoke() == true)
                {
                    return result;
                }
                var platform = platformSearchValues.Key;
                var searchValuesForPlatform = platformSearchValues.Value;
                var searchResults = EmuMoviesWrapper.SearchBulk(
                    userId,
                    password, 
                    platform, 
                    searchValuesForPlatform, 
                    mediaTypes,
                    isCancelled,
                    reportIndeterminate, 
                    out var error,
                    out var errorMessage);
                switch (error)
                {
                    // A failed login reports the message and stores no entry for this platform,
                    // yet the loop goes on to the next one.
                    case EmuMoviesWrapper.EmuMoviesError.CouldNotLogin:
                    {
                        onError?.Invoke(errorMessage);
                        break;
                    }
                    // A parsing error is reported but whatever results came back are still kept.
                    case EmuMoviesWrapper.EmuMoviesError.ParsingError:
                    {
                        onError?.Invoke(errorMessage);
                        result[platform] = searchResults;
                        break;
                    }
                    case EmuMoviesWrapper.EmuMoviesError.NoError:
                    {
                        result[platform] = searchResults;
                        break;
                    }
                }
            }

            return result;
        }

        private Dictionary<string, List<EmuMoviesSearchValue>> GetSearchValues()
        {
            var result = new Dictionary<string, List<EmuMoviesSearchValue>>();

            foreach (var gameId in gameIds)
            {
                if (DataManagerBase.Instance.Games.TryGetValue(gameId, out var game))
                {
                    // Three ids on two platforms give two keys, one list holding two search
                    // values.
                    if (!result.ContainsKey(game.Platform))
                    {
                        result.Add(game.Platform, new List<EmuMoviesSearchValue>());
                    }
                    result[game.Platform].Add(new EmuMoviesSearchValue(game));
                }
            }

            return result;
        }

        public void RemoveGame(string gameId)
        {
            gameIds.Remove(gameId); 
        }
    }
}
