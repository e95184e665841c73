/*
 * Wraps the EmuMovies download service behind static methods that log in, map a caller's platform
 * name to one or more service platforms, and build download URLs for game media or platform theme
 * videos. Each listing and search method calls Login first. Login creates the shared api client
 * and stores the credentials that GetAllSystems reuses, so a successful Login has to come before
 * any lookup. The platform list, the per-platform media indexes and the theme video list are
 * cached in static fields after their first non-null fetch and shared by all callers. Search and
 * SearchBulk resolve platforms through GetApplicableSystems, then call SearchMedia per platform;
 * SearchMedia ranks matches in tiers and keeps one result per media type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Unbroken.ValtaLor.Properties;

namespace Unbroken.ValtaLor.Search.EmuMovies
{
    /// <summary>
    /// A static interface for accessing EmuMovies assets via the web service API.
    /// </summary>
    /// <remarks>
    /// The platform name and other system keys used herein originate from the Emu Movies web service.
    /// This web service uses an encrpyted connection, and all interactions with the web service are
    /// subject to the following Terms Of Use: http://www.emumovies.com/termsofuse/api.php
    /// </remarks>
    public static class EmuMoviesWrapper
    {
        /// <summary>
        /// Cache of the service's media index, keyed by the platform's Name and then by the game
        /// key (a file name without extension). GetAllMedia fills it lazily and only stores
        /// non-null responses, so a failed fetch is retried on the next call. Nothing in this class
        /// removes entries, so a platform is downloaded at most once per successful fetch.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, List<Media>>> emuMedia = new Dictionary<string, Dictionary<string, List<Media>>>();

        /// <summary>
        /// Created on the first Login call that has non-empty credentials. GetAllSystems,
        /// GetAllMedia and GetPlatformVideos use it without a null check, so they depend on Login
        /// having run first.
        /// </summary>
        private static DownloadServiceApi api;

        // Last successful login time
        private static DateTime lastLoginTime = DateTime.MinValue;

        /// <summary>
        /// Fetched once with the credentials saved by the most recent Login call, then reused for
        /// every later call even if different credentials log in afterwards. It stays null only
        /// while the service returns null, so a failed fetch is retried.
        /// </summary>
        private static Platform[] emuSystems = null;
        /// <summary>
        /// Filled on the first GetPlatformVideos call that gets a non-null answer, then reused.
        /// </summary>
        private static PlatformThemeVideo[] emuThemeVideos = null;
        /// <summary>
        /// Stored by Login before it validates anything, so after a failed attempt these hold the
        /// rejected credentials; GetAllSystems passes whatever is stored here to the service.
        /// </summary>
        private static string lastUserId = null;
        private static string lastPassword = null;

        /// <summary>
        /// One row per game key that passed IsMatch inside SearchMedia, so the ranking tiers can
        /// compare titles and regions without parsing the key again.
        /// </summary>
        private struct CachedGameMedia
        {
            /// <summary>
            /// The original media index key, used to look the media list up again in matchingGames
            /// and to build the URL.
            /// </summary>
            public string Key;
            /// <summary>
            /// The key with every parenthesized group removed and trimmed, e.g. "Sonic (USA) (Rev
            /// 1)" becomes "Sonic".
            /// </summary>
            public string Title;
            /// <summary>
            /// Region reported by NamingHelper for the key, or the empty string when it reports
            /// none, so later comparisons never see null.
            /// </summary>
            public string Region;
        }

        /// <summary>
        /// Only the file name is escaped, e.g. "Street Fighter II" becomes "Street%20Fighter%20II";
        /// platform and mediaType go into the path as given, and the extension is appended right
        /// after the escaped name with no separator added.
        /// </summary>
        private static string BuildMediaUrl(string platform, string mediaType, string fileName, string extension)
        {
            fileName = Uri.EscapeDataString(fileName);
            return $"https://media.emumovies.com/{platform}/{mediaType}/{fileName}{extension}";
        }

        /// <summary>
        /// Returns a fresh dictionary on every call, so callers can change it without touching the
        /// shared cache; the Media objects themselves are not duplicated.
        /// </summary>
        private static Dictionary<string, List<Media>> GetAllMedia(string userId, string password, string platform)
        {
            // Exact, case-sensitive match on the service's Name. A null platform is compared as
            // the empty string, and an unknown platform or a missing platform list gives an empty
            // dictionary rather than null.
            var platformObj = GetAllSystems()?.FirstOrDefault(sys => sys.Name.Equals(platform ?? string.Empty));
            if (platformObj == null)
            {
                return new Dictionary<string, List<Media>>();
            }

            var mediaByPlatform = new Dictionary<string, List<Media>>();

            // Only a cache miss costs a service call; a non-null answer is cached before any
            // filtering.
            if (!emuMedia.TryGetValue(platformObj.Name, out var mediaDic))
            {
                mediaDic = api.GetMediaForPlatform(userId, password, platformObj.Name);
                if (mediaDic != null)
                {
                    emuMedia[platformObj.Name] = mediaDic;
                }
            }

            // Covers a fetch that returned null: nothing was cached, and the caller sees the same
            // empty result as for an unknown platform.
            if (mediaDic == null)
            {
                return new Dictionary<string, List<Media>>();
            }

            foreach (var mediaForGame in mediaDic)
            {
                // Entries with a blank game key or a null or empty media list are dropped, so
                // every key in the returned dictionary has at least one Media item.
                if (string.IsNullOrWhiteSpace(mediaForGame.Key) ||
                    (mediaForGame.Value?.Count ?? 0) == 0)
                {
                    continue;
                }

                if (!mediaByPlatform.ContainsKey(mediaForGame.Key))
                {
                    mediaByPlatform.Add(mediaForGame.Key, new List<Media>());
                }

                mediaByPlatform[mediaForGame.Key].AddRange(mediaForGame.Value);
            }

            return mediaByPlatform;
        }

        private static Platform[] GetAllSystems()
        {
            // Lazily loads and caches the platform list. A null answer is not cached, and each
            // later call asks the service again.
            return emuSystems ?? (emuSystems = api.GetPlatforms(lastUserId, lastPassword));
        }

        /// <summary>
        /// Forces the next web service access to login again, rather than relying on a currently valid cached login.
        /// </summary>
        public static void ForceRelogin()
        {
            // Only the timestamp is cleared, not the stored credentials. The ten-minute shortcut
            // in Login therefore fails and the next call contacts the service again.
            lastLoginTime = DateTime.MinValue;
        }

        /// <summary>
        /// Returns true if the login (userId/password) was successful, false otherwise. This method will accept
        /// non-encrypted credentials, and will manage the connection to the web service with supplied credentials.
        /// </summary>
        /// <param name="userId">The user ID of the web service user, as specified on the EmuMovies web site.</param>
        /// <param name="password">The password of the web service user, as specified on the EmuMovies web site.</param>
        /// <returns>True if the connection/login was successful, false otherwise.</returns>
        public static bool Login(string userId, string password, bool forceAttempt = false)
        {
            if (userId == lastUserId && password == lastPassword && lastLoginTime > DateTime.Now.AddMinutes(-10) && !forceAttempt)
            {
                return true;
            }

            lastUserId = userId;
            lastPassword = password;
            // Cleared before the new attempt so that a failed or rejected attempt leaves no valid
            // window, and the next call retries instead of returning true.
            lastLoginTime = DateTime.MinValue;

            // Empty credentials are rejected before the api client is created, so no service call
            // is made for them.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password))
            {
                return false;
            }

            if (api == null)
            {
                api = new DownloadServiceApi();
            }

            if (!api.Login(userId, password, "YOUR_EMUMOVIES_API_KEY"))
            {
                return false;
            }

            // Timestamp is set only after the service accepts the login, which starts the
            // ten-minute reuse window.
            lastLoginTime = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Lists the distinct media type codes offered by any platform, sorted with the default
        /// string comparer. Returns null with CouldNotLogin or ParsingError when the login or the
        /// platform list fails.
        /// </summary>
        public static IList<string> GetAllMediaTypes(string userId, string password, out EmuMoviesError error)
        {
            if (!Login(userId, password))
            {
                error = EmuMoviesError.CouldNotLogin;
                return null;
            }

            var platforms = GetAllSystems();
            if (platforms == null)
            {
                error = EmuMoviesError.ParsingError;
                return null;
            }

            var mediaTypes = new List<string>();

            // Union of all platforms' MediaTypes, kept in first-seen order until the final Sort;
            // the Contains check keeps each code once.
            foreach (var s in platforms)
            {
                foreach (var mediaType in s.MediaTypes)
                {
                    if (!mediaTypes.Contains(mediaType))
                    {
                        mediaTypes.Add(mediaType);
                    }
                }
            }

            error = EmuMoviesError.NoError;
            mediaTypes.Sort();
            return mediaTypes;
        }

        /// <summary>
        /// A game key matches when its normalized name contains the whole normalized query, or when
        /// every space-separated query word equals some word of the game name. For example, if
        /// normalization gives "kart mario" and "super mario kart", the substring test fails, but
        /// both query words appear, so it returns true. An empty normalized query is contained in
        /// every string, so it matches every game.
        /// </summary>
        private static bool IsMatch(string query, string gameName)
        {
            query = NamingHelper.GetTitleForComparing(query);
            gameName = NamingHelper.GetTitleForComparing(gameName);

            // Return the same title, and titles that contain the supplied title.
            // These titles will be restricted by region in the next step.
            if (gameName.Equals(query) || gameName.Contains(query))
            {
                return true;
            }

            // Word comparison is exact after trimming; word order and extra words in the game name
            // do not matter, but a query word missing from the game name rejects the game.
            var queryTerms = query.Split(' ');
            var gameNameTerms = gameName.Split(' ');

            foreach (var queryTerm in queryTerms)
            {
                var termMatch = false;
                foreach (var gameTerm in gameNameTerms)
                {
                    if (gameTerm.Trim().Equals(queryTerm.Trim()))
                    {
                        termMatch = true;
                    }
                }

                if (!termMatch)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Finds media for one title on one service platform. Several passes run from strictest to
        /// loosest match, and each pass adds a media type only if no earlier pass already supplied
        /// it, so for each media type the best-ranked game wins. Returns null when nothing matched,
        /// including when the platform has no media; in that case error is still NoError.
        /// </summary>
        private static IList<EmuMoviesSearchResult> SearchMedia(string userId, string password, string platform, string title, string applicationPath, string region, out EmuMoviesError error, out string errorDescription)
        {
            errorDescription = null;
            error = EmuMoviesError.NoError;
            // Every result built below carries this same search value, so callers can tell which
            // title and region produced it.
            EmuMoviesSearchValue searchValue = new EmuMoviesSearchValue(title, region, applicationPath);

            if (!Login(userId, password))
            {
                error = EmuMoviesError.CouldNotLogin;
                return null;
            }

            var allMedia = GetAllMedia(userId, password, platform);
            if (!allMedia.Any())
            {
                return null;
            }

            var results = new List<EmuMoviesSearchResult>();

            // Arcade media is keyed by the ROM set name. When both title and applicationPath are
            // given, only exact key lookups are used and fuzzy matching is skipped; the list is
            // returned even if empty, unlike the null the other paths give.
            if (platform == "Arcade" && !string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(applicationPath))
            {
                // The title's file name without extension is tried first. The applicationPath name
                // is used only when that key is missing entirely, not when it exists but has no
                // supported media.
                if (allMedia.TryGetValue(Path.GetFileNameWithoutExtension(title), out var mediaForGame1))
                {
                    foreach (var media in mediaForGame1)
                    {
                        EmuMoviesMediaType mediaType = EmuMoviesMediaType.GetMediaType(media.MediaType);
                        // Media types that GetMediaType does not know, or marks unsupported, are
                        // skipped; the same filter runs in every pass below.
                        if (mediaType?.Supported != true)
                        {
                            continue;
                        }

                        // One result per media type name; with several files of the same type, the
                        // first in the list is kept.
                        if (!results.Any(i => i.MediaType.Name == mediaType.Name))
                        {
                            results.Add(new EmuMoviesSearchResult
                            {
                                Crc = media.Crc.ToString(),
                                DownloadUrl = BuildMediaUrl(platform, media.MediaType, Path.GetFileNameWithoutExtension(title), media.FileExtension),
                                MediaType = mediaType,
                                SearchParameter = searchValue
                            });
                        }
                    }
                }
                else if (allMedia.TryGetValue(Path.GetFileNameWithoutExtension(applicationPath), out var mediaForGame2))
                {
                    foreach (var media in mediaForGame2)
                    {
                        EmuMoviesMediaType mediaType = EmuMoviesMediaType.GetMediaType(media.MediaType);
                        if (mediaType?.Supported != true)
                        {
                            continue;
                        }

                        if (!results.Any(i => i.MediaType.Name == mediaType.Name))
                        {
                            results.Add(new EmuMoviesSearchResult
                            {
                                Crc = media.Crc.ToString(),
                                DownloadUrl = BuildMediaUrl(platform, media.MediaType, Path.GetFileNameWithoutExtension(applicationPath), media.FileExtension),
                                MediaType = mediaType,
                                SearchParameter = searchValue
                            });
                        }
                    }
                }

                return results;
            }

            var matchingGames = new Dictionary<string, List<Media>>();

            // Single pass over all keys that both gathers candidates for the title passes and, as
            // the highest-ranked match, takes media from the key equal to the applicationPath file
            // name.
            foreach (var key in allMedia.Keys)
            {
                var mediaForGame = allMedia[key];

                // Key comparison is exact and case-sensitive. Media added here take priority over
                // any title match for the same media type.
                if (!string.IsNullOrWhiteSpace(applicationPath) && key.Equals(Path.GetFileNameWithoutExtension(applicationPath)))
                {
                    foreach (var media in mediaForGame)
                    {
                        EmuMoviesMediaType mediaType = EmuMoviesMediaType.GetMediaType(media.MediaType);
                        if (mediaType?.Supported != true)
                        {
                            continue;
                        }

                        if (!results.Any(i => i.MediaType.Name == mediaType.Name))
                        {
                            results.Add(new EmuMoviesSearchResult
                            {
                                Crc = media.Crc.ToString(),
                                DownloadUrl = BuildMediaUrl(platform, media.MediaType, key, media.FileExtension),
                                MediaType = mediaType,
                                SearchParameter = searchValue
                            });
                        }
                    }
                }

                // Candidates are gathered by loose word matching; the passes below narrow them by
                // clean title and region.
                if (IsMatch(title, key))
                {
                    matchingGames[key] = mediaForGame;
                }
            }

            var cachedGames = new List<CachedGameMedia>();

            foreach (var key in matchingGames.Keys)
            {
                // Parenthesized tags such as region or revision are removed so the bare title can
                // be compared; e.g. "Tetris (Japan) (Rev A)" becomes "Tetris".
                var cleanTitle = Regex.Replace(key, @"\([^\)]*\)", string.Empty).Trim();
                // ".rom" is appended so that NamingHelper, which takes a file name, can read the
                // region tags from the key.
                var fileRegion = NamingHelper.GetRegionFromFileName(key + ".rom");

                // First pass: the exact clean title (ordinal, case-sensitive) and a region equal
                // to the requested one ignoring case. A null region matches only keys for which no
                // region is found.
                if (cleanTitle.Equals(title))
                {
                    if ((fileRegion ?? string.Empty).Equals(region ?? string.Empty, StringComparison.InvariantCultureIgnoreCase))
                    {
                        foreach (var media in matchingGames[key])
                        {
                            EmuMoviesMediaType mediaType = EmuMoviesMediaType.GetMediaType(media.MediaType);
                            if (mediaType?.Supported != true)
                            {
                                continue;
                            }

                            if (!results.Any(i => i.MediaType.Name == mediaType.Name))
                            {
                                results.Add(new EmuMoviesSearchResult
                                {
                                    Crc = media.Crc.ToString(),
                                    DownloadUrl = BuildMediaUrl(platform, media.MediaType, key, media.FileExtension),
                                    MediaType = mediaType,
                                    SearchParameter = searchValue
                                });
                            }
                        }
                    }
                }

                // Every matching key is recorded, whether or not it matched in the pass above, so
                // the looser passes can consider it.
                cachedGames.Add(new CachedGameMedia { Key = key, Region = fileRegion ?? string.Empty, Title = cleanTitle });
            }

            // Match by title
            foreach (var cachedGame in cachedGames)
            {
                if (cachedGame.Title.Equals(title))
                {
                    // Regions count as overlapping when the requested region is one of the game's
                    // comma-separated regions, or the game's whole region string is one of the
                    // requested ones. For example, a cached region "USA, Europe" and a requested
                    // "Europe" give the list "USA", "Europe", which passes. This test is
                    // case-sensitive, unlike the region test in the pass above.
                    if (!cachedGame.Region.Split(',').Select(r => r.Trim()).Contains(region) && !(region ?? string.Empty).Split(',').Select(r => r.Trim()).Contains(cachedGame.Region))
                    {
                        // If this isn't a multi-region game, skip it (Doesn't match Title/Region perfectly)
                        continue;
                    }
                    foreach (var media in matchingGames[cachedGame.Key])
                    {
                        EmuMoviesMediaType mediaType = EmuMoviesMediaType.GetMediaType(media.MediaType);
                        if (mediaType?.Supported != true)
                        {
                            continue;
                        }

                        if (!results.Any(i => i.MediaType.Name == mediaType.Name))
                        {
                            results.Add(new EmuMoviesSearchResult
                            {
                                Crc = media.Crc.ToString(),
                                DownloadUrl = BuildMediaUrl(platform, media.MediaType, cachedGame.Key, media.FileExtension),
                                MediaType = mediaType,
                                SearchParameter = searchValue
                            });
                        }
                    }
                }
            }

            // Match by title, with any region
            foreach (var cachedGame in cachedGames)
            {
                // Exact title regardless of region: any region variant fills media types still
                // missing after the region-aware passes.
                if (cachedGame.Title.Equals(title))
                {
                    foreach (var media in matchingGames[cachedGame.Key])
                    {
                        EmuMoviesMediaType mediaType = EmuMoviesMediaType.GetMediaType(media.MediaType);
                        if (mediaType?.Supported != true)
                        {
                            continue;
                        }

                        if (!results.Any(i => i.MediaType.Name == mediaType.Name))
                        {
                            results.Add(new EmuMoviesSearchResult
                            {
                                Crc = media.Crc.ToString(),
                                DownloadUrl = BuildMediaUrl(platform, media.MediaType, cachedGame.Key, media.FileExtension),
                                MediaType = mediaType,
                                SearchParameter = searchValue
                            });
                        }
                    }
                }
            }

            // Match by comparable title and region
            foreach (var cachedGame in cachedGames)
            {
                // Comparable-title passes repeat the three region rules above, but on the
                // NamingHelper normalized titles, so titles that differ only in ways the
                // normalization removes can match.
                var newCachedTitle = NamingHelper.GetTitleForComparing(cachedGame.Title);
                var newTitle = NamingHelper.GetTitleForComparing(title);

                if (newCachedTitle.Equals(newTitle))
                {
                    // Region equality here ignores case, as in the first exact-title pass.
                    if (cachedGame.Region.Equals(region ?? string.Empty, StringComparison.InvariantCultureIgnoreCase))
                    {
                        foreach (var media in matchingGames[cachedGame.Key])
                        {
                            EmuMoviesMediaType mediaType = EmuMoviesMediaType.GetMediaType(media.MediaType);
                            if (mediaType?.Supported != true)
                            {
                                continue;
                            }

                            if (!results.Any(i => i.MediaType.Name == mediaType.Name))
                            {
                                results.Add(new EmuMoviesSearchResult
                                {
                                    Crc = media.Crc.ToString(),
                                    DownloadUrl = BuildMediaUrl(platform, media.MediaType, cachedGame.Key, media.FileExtension),
                                    MediaType = mediaType,
                                    SearchParameter = searchValue
                                });
                            }
                        }
                    }
                }
            }

            // Match by comparable title, allowing multi-region games
            foreach (var cachedGame in cachedGames)
            {
                var newCachedTitle = NamingHelper.GetTitleForComparing(cachedGame.Title);
                var newTitle = NamingHelper.GetTitleForComparing(title);

                if (newCachedTitle.Equals(newTitle))
                {
                    // Same comma-list overlap as the exact-title pass, so a null requested region
                    // overlaps only a game whose region is the empty string.
                    if (!cachedGame.Region.Split(',').Select(r => r.Trim()).Contains(region) && !(region ?? string.Empty).Split(',').Select(r => r.Trim()).Contains(cachedGame.Region))
                    {
                        // If this isn't a multi-region game, skip it (Doesn't match Title/Region perfectly)
                        continue;
                    }
                    foreach (var media in matchingGames[cachedGame.Key])
                    {
                        EmuMoviesMediaType mediaType = EmuMoviesMediaType.GetMediaType(media.MediaType);
                        if (mediaType?.Supported != true)
                        {
                            continue;
                        }

                        if (!results.Any(i => i.MediaType.Name == mediaType.Name))
                        {
                            results.Add(new EmuMoviesSearchResult
                            {
                                Crc = media.Crc.ToString(),
                                DownloadUrl = BuildMediaUrl(platform, media.MediaType, cachedGame.Key, media.FileExtension),
                                MediaType = mediaType,
                                SearchParameter = searchValue
                            });
                        }
                    }
                }
            }

            // Match by comparable title, with any region
            foreach (var cachedGame in cachedGames)
            {
                // Loosest pass: any candidate whose normalized clean title matches, whatever its
                // region.
                var newCachedTitle = NamingHelper.GetTitleForComparing(cachedGame.Title);
                var newTitle = NamingHelper.GetTitleForComparing(title);

                if (newCachedTitle.Equals(newTitle))
                {
                    foreach (var media in matchingGames[cachedGame.Key])
                    {
                        EmuMoviesMediaType mediaType = EmuMoviesMediaType.GetMediaType(media.MediaType);
                        if (mediaType?.Supported != true)
                        {
                            continue;
                        }

                        if (!results.Any(i => i.MediaType.Name == mediaType.Name))
                        {
                            results.Add(new EmuMoviesSearchResult
                            {
                                Crc = media.Crc.ToString(),
                                DownloadUrl = BuildMediaUrl(platform, media.MediaType, cachedGame.Key, media.FileExtension),
                                MediaType = mediaType,
                                SearchParameter = searchValue
                            });
                        }
                    }
                }
            }

            // An empty list is reported as null, so callers cannot tell it from a platform without
            // media except through error.
            return results.Count == 0 ? null : results;
        }

        /// <summary>
        /// Executes a bulk search against the EmuMovies web service. This operation can take a really long time
        /// (300+ seconds is quite common).
        /// </summary>
        /// <param name="userId">The encrypted user ID of the web service user, as specified on the EmuMovies web site.</param>
        /// <param name="password">The encrypted password of the web service user, as specified on the EmuMovies web site.</param>
        /// <param name="platform">The platform/system to search.</param>
        /// <param name="searchValues">An enumerable collection of systems and titles to search for.</param>
        /// <param name="types">The media type codes to include in the result set.</param>
        /// <param name="isCancelled">A Func that returns true if the operation has been canceled, false otherwise.</param>
        /// <param name="reportIndeterminate">An Action to report a generic but informative message.</param>
        /// <param name="error">The reason the search failed, if applicable.</param>
        /// <param name="errorDescription">A description of the error, if applicable.</param>
        /// <returns></returns>
        public static IList<EmuMoviesSearchResult> SearchBulk(string userId, string password, string platform, IList<EmuMoviesSearchValue> searchValues, IList<string> types, Func<bool> isCancelled, Action<string, string> reportIndeterminate, out EmuMoviesError error, out string errorDescription)
        {
            errorDescription = null;
            error = EmuMoviesError.NoError;

            if (!Login(userId, password))
            {
                error = EmuMoviesError.CouldNotLogin;
                return null;
            }

            // A blank platform, a missing platform list and an unknown platform all give
            // SystemNotFound here.
            if (!GetApplicableSystems(platform, out var systems))
            {
                error = EmuMoviesError.SystemNotFound;
                return null;
            }

            var results = new List<EmuMoviesSearchResult>();
            foreach (var system in systems)
            {
                // Cancellation is checked before each system and before each search value, so at
                // most one search value's two SearchMedia calls run after a cancel request.
                if (isCancelled != null && isCancelled.Invoke())
                {
                    error = EmuMoviesError.NoError;
                    return results;
                }

                // Reported once per system, and the message uses the caller's platform name, not
                // the service system name.
                reportIndeterminate?.Invoke(string.Format(CultureInfo.CurrentCulture, Strings.MessageSearchingEmuMovies, platform), string.Empty);

                foreach (var searchValue in searchValues)
                {
                    if (isCancelled != null && isCancelled.Invoke())
                    {
                        error = EmuMoviesError.NoError;
                        return results;
                    }

                    var resultsForPlatform = SearchMedia(userId, password, system.Name, searchValue.Title, searchValue.ApplicationPath, searchValue.Region, out error, out errorDescription);

                    var resultsForThisFile = new List<EmuMoviesSearchResult>();

                    // Any SearchMedia failure, in practice a failed login, is reported as
                    // SystemNotFound and the whole call returns null, discarding results already
                    // collected for other files.
                    if (error != EmuMoviesError.NoError)
                    {
                        error = EmuMoviesError.SystemNotFound;
                        return null;
                    }
                    if (resultsForPlatform != null)
                    {
                        foreach (var result in resultsForPlatform)
                        {
                            if (result.MediaType?.Supported != true)
                            {
                                continue;
                            }

                            // Only media type names listed in types are kept, so an empty types
                            // list yields no results.
                            if (types.Contains(result.MediaType?.Name))
                            {
                                resultsForThisFile.Add(result);
                            }
                        }
                    }

                    // Without an alternate title, this file's results are final.
                    if (string.IsNullOrWhiteSpace(searchValue.AlternateTitle))
                    {
                        results.AddRange(resultsForThisFile);
                        continue;
                    }

                    // The alternate title is searched on the same system with the same path and
                    // region; its results only fill media types the main title did not supply.
                    resultsForPlatform = SearchMedia(userId, password, system.Name, searchValue.AlternateTitle, searchValue.ApplicationPath, searchValue.Region, out error, out errorDescription);

                    if (error != EmuMoviesError.NoError)
                    {
                        error = EmuMoviesError.SystemNotFound;
                        return null;
                    }
                    if (resultsForPlatform == null)
                    {
                        // No additional results, add the ones that we already have
                        results.AddRange(resultsForThisFile);
                        continue;
                    }

                    foreach (var result in resultsForPlatform)
                    {
                        if (result.MediaType?.Supported != true)
                        {
                            continue;
                        }

                        // Keeps the main title's result for a media type, so the alternate title
                        // cannot replace it.
                        if (types.Contains(result.MediaType?.Name) && !resultsForThisFile.Any(r => r.MediaType.Name == result.MediaType.Name))
                        {
                            resultsForThisFile.Add(result);
                        }
                    }

                    results.AddRange(resultsForThisFile);
                }
            }

            return results;
        }

        /// <summary>
        /// Lists platform theme videos for every service system that matches the platform name. The
        /// theme list is fetched once and cached; a null fetch gives ParsingError and is retried on
        /// the next call.
        /// </summary>
        public static List<EmuMoviesSearchResult> GetPlatformVideos(string userId, string password, string platform, out EmuMoviesError error, out string errorDescription)
        {
            errorDescription = null;
            error = EmuMoviesError.NoError;

            if (!Login(userId, password))
            {
                error = EmuMoviesError.CouldNotLogin;
                return null;
            }

            if (!GetApplicableSystems(platform, out var systems))
            {
                error = EmuMoviesError.SystemNotFound;
                return null;
            }

            var results = new List<EmuMoviesSearchResult>();
            if (emuThemeVideos == null)
            {
                emuThemeVideos = api.GetPlatformThemeVideos(userId, password);
                if (emuThemeVideos == null)
                {
                    error = EmuMoviesError.ParsingError;
                    return null;
                }
            }

            // Filtered on each video's Platform being one of the matched system names; the Select
            // over systems is re-evaluated for every video.
            foreach (var theme in emuThemeVideos.Where(vid => systems.Select(s => s.Name).Contains(vid.Platform)))
            {
                // Only the video file name is escaped; the platform goes into the URL as given.
                // These results carry no Crc.
                var fileName = Uri.EscapeDataString(theme.VideoFileName);
                results.Add(new EmuMoviesSearchResult
                {
                    DownloadUrl = @"https://media.emumovies.com/" + theme.Platform + @"/Video_Platforms_MP4/" + fileName,
                    MediaType = EmuMoviesMediaType.GetMediaType("Video_Themes_MP4"),
                    SearchParameter = new EmuMoviesSearchValue(Path.GetFileNameWithoutExtension(theme.VideoFileName))
                });
            }

            return results;
        }

        /// <summary>
        /// Returns a collection of results for a search either by CRC, or by a clean rom name.
        /// </summary>
        /// <param name="userId">The web service user ID.</param>
        /// <param name="password">The web service password.</param>
        /// <param name="platform">The system for which to search.</param>
        /// <param name="title">The title to search by.</param>
        /// <param name="applicationPath">The application path of the title to search by.</param>
        /// <param name="region">The region to search by.</param>
        /// <param name="error">An enumerated type with the reason the search failed.</param>
        /// <param name="alternateTitle">An alternate title to search by.</param>
        /// <returns></returns>
        public static IList<EmuMoviesSearchResult> Search(string userId, string password, string platform, string title, string applicationPath, string region, out EmuMoviesError error, string alternateTitle = null)
        {
            if (!Login(userId, password))
            {
                error = EmuMoviesError.CouldNotLogin;
                return null;
            }

            // GetApplicableSystems can return true with an empty selection when a fixed mapping
            // finds no system; the loop then does not run and an empty list is returned with
            // NoError.
            if (!GetApplicableSystems(platform, out var systems))
            {
                error = EmuMoviesError.SystemNotFound;
                return null;
            }

            var results = new List<EmuMoviesSearchResult>();
            foreach (var system in systems)
            {
                // SearchMedia sets error on every call, so a failure on any system makes the whole
                // search return null, even when earlier systems were searched.
                IList<EmuMoviesSearchResult> resultsForPlatform = SearchMedia(userId, password, system.Name, title, applicationPath, region, out error, out var _);

                if (error != EmuMoviesError.NoError)
                {
                    return null;
                }

                if (resultsForPlatform != null && resultsForPlatform.Any())
                {
                    results.AddRange(resultsForPlatform);
                }

                // Without an alternate title, the first system with results ends the search;
                // otherwise the next system is tried.
                if (string.IsNullOrWhiteSpace(alternateTitle))
                {
                    if (results.Any())
                    {
                        // We have some results, stop this search here to only return matching platforms
                        return results;
                    }

                    // Continue looking
                    continue;
                }

                resultsForPlatform = SearchMedia(userId, password, system.Name, alternateTitle, applicationPath, region, out error, out var _);

                if (error != EmuMoviesError.NoError)
                {
                    return null;
                }

                if (resultsForPlatform != null)
                {
                    foreach (var result in resultsForPlatform)
                    {
                        // Results from SearchMedia always have a non-null MediaType, so the name
                        // comparison can read it directly. A media type already found for the main
                        // title is kept.
                        if (!results.Any(r => r.MediaType.Name == result.MediaType.Name))
                        {
                            results.Add(result);
                        }
                    }
                }

                if (results.Any())
                {
                    // We have some results, stop this search here to only return matching platforms
                    return results;
                }
            }

            // Reached when no system produced results, or when there were no systems to search;
            // the empty list is returned, not null.
            error = EmuMoviesError.NoError;
            return results;
        }

        /// <summary>
        /// Retrieves all systems from the EmuMovies web service, and returns the ones whose names match
        /// the supplied platform/system name. Handles cases where the a supplied platform/system name doesn't
        /// directly match an EmuMovies system name.
        /// </summary>
        /// <param name="platform">A supplied platform/system name that may or may not be valid for the EmuMovies web service.</param>
        /// <param name="systems">An enumerable collection of EmuMovies platforms/systems that match the supplied name.</param>
        /// <returns>A value indicating whether any EmuMovies systems were found.</returns>
        private static bool GetApplicableSystems(string platform, out IEnumerable<Platform> systems)
        {
            if (string.IsNullOrEmpty(platform) || platform.Trim().Length == 0)
            {
                systems = Array.Empty<Platform>();
                return false;
            }

            var allSystems = GetAllSystems();
            if (allSystems == null)
            {
                systems = Array.Empty<Platform>();
                return false;
            }

            // Switch cases match the normalized name exactly and case-sensitively. Each one
            // returns true even when its filter selects nothing, and their Where queries are only
            // evaluated when the caller enumerates them.
            var platformName = LocalDb.GetValidPlatformName(platform.Trim());

            switch (platformName)
            {
                case "APF Imagination Machine":
                    systems = allSystems.Where(s => s.CleanName == "APF MP 1000");
                    return true;
                case "Apple Mac OS":
                    systems = allSystems.Where(s => s.CleanName == "Apple Macintosh");
                    return true;
                case "Atari 400":
                case "Atari 800":
                    systems = allSystems.Where(s => s.CleanName == "Atari 8 bit");
                    return true;
                case "Memotech MTX512":
                    systems = allSystems.Where(s => s.CleanName == "Memotech MTX");
                    return true;
                case "Microsoft MSX2+":
                    systems = allSystems.Where(s => s.CleanName == "Microsoft MX2 Plus");
                    return true;
                // Famicom and NES names both map to the Famicom system, the disk system under both
                // of its CleanName spellings, and the first NES system if present. The list is
                // built eagerly, unlike the deferred Where in the other cases.
                case "Nintendo Famicom":
                {
                    var list = new List<Platform>();
                    list.AddRange(allSystems.Where(s => s.CleanName == "Nintendo Famicom" || s.CleanName == "Nintendo Famicon Disk System" || s.CleanName == "Nintendo Famicom Disk System"));

                    var nesResult = allSystems.FirstOrDefault(s => s.CleanName == "Nintendo NES");
                    if (!string.IsNullOrWhiteSpace(nesResult?.CleanName))
                    {
                        list.Add(nesResult);
                    }

                    systems = list;
                    return true;
                }
                case "Nintendo Entertainment System (NES)":
                {
                    var list = new List<Platform>();
                    list.AddRange(allSystems.Where(s => s.CleanName == "Nintendo Famicom" || s.CleanName == "Nintendo Famicon Disk System" || s.CleanName == "Nintendo Famicom Disk System"));

                    var nesResult = allSystems.FirstOrDefault(s => s.CleanName == "Nintendo NES");
                    if (!string.IsNullOrWhiteSpace(nesResult?.CleanName))
                    {
                        list.Add(nesResult);
                    }

                    systems = list;
                    return true;
                }
                case "Nintendo Famicom Disk System":
                    systems = allSystems.Where(s => s.CleanName == "Nintendo Famicon Disk System" || s.CleanName == "Nintendo Famicom Disk System");
                    return true;
                case "Super Nintendo (NES)":
                case "Nintendo Super Famicom":
                    systems = allSystems.Where(s => s.CleanName == "Nintendo SNES" || s.CleanName == "Nintendo Super Famicom");
                    return true;
                case "MSX":
                    systems = allSystems.Where(s => s.CleanName == "MSX" || s.CleanName == "MSX 2" || s.CleanName == "MSX 2+" || s.CleanName == "MSX Laserdisc");
                    return true;
                case "TurboGrafx 16":
                case "TurboGrafx-16":
                case "NEC TurboGrafx-16":
                case "NEC TurboGrafx 16":
                    systems = allSystems.Where(s => s.CleanName == "NEC PC Engine" || s.CleanName == "NEC TurboGrafx 16" || s.CleanName == "NEC SuperGrafx");
                    return true;
                case "NEC TurboGrafx-CD":
                    systems = allSystems.Where(s => s.CleanName == "NEC PC Engine CD");
                    return true;
                case "Nintendo DS":
                    systems = allSystems.Where(s => s.CleanName == "Nintendo DS" || s.CleanName == "Nintendo Dsi");
                    return true;
                case "MS-DOS":
                    systems = allSystems.Where(s => s.CleanName == "Microsoft DOS" || s.CleanName == "ScummVM");
                    return true;
                case "Windows":
                case "PC":
                    systems = allSystems.Where(s => s.CleanName == "Big Fish Games" || s.CleanName == "Microsoft DOS" || s.CleanName == "PopCap" || s.CleanName == "ScummVM" || s.CleanName == "Microsoft Windows");
                    return true;
                case "Microsoft Xbox 360":
                    systems = allSystems.Where(s => s.CleanName == "Microsoft Xbox 360" || s.CleanName == "Microsoft Xbox Live Arcade");
                    return true;
                case "Windows 3.x":
                    systems = allSystems.Where(s => s.CleanName == "Microsoft Windows 3 x");
                    return true;
            }

            // Checked on the caller's text with spaces removed and case-sensitive; e.g. "Sega Mega
            // Drive" becomes "SegaMegaDrive", so the following exact match looks for "Sega
            // Genesis". Only the first two steps after the fixed aliases use this replaced name.
            if (platform.Replace(" ", "").Contains("MegaDrive"))
            {
                platform = "Sega Genesis";
            }

            // A foreach that returns on its first item takes the first match in service order; the
            // later lookups work the same way.
            foreach (var sys in allSystems.Where(s => s.CleanName.Equals(platform.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                systems = new[] { sys };
                return true;
            }

            if (!string.IsNullOrEmpty(platformName))
            {
                foreach (var sys in allSystems.Where(s => s.CleanName.Equals(platformName, StringComparison.OrdinalIgnoreCase)))
                {
                    systems = new[] { sys };
                    return true;
                }

                // For example, a normalized name "A-B/C_D" is compared as "A B C D".
                foreach (var sys in allSystems.Where(s => s.CleanName.Equals(Regex.Replace(platformName, @"[\/\-_]", " "), StringComparison.OrdinalIgnoreCase)))
                {
                    systems = new[] { sys };
                    return true;
                }

                foreach (var alternateName in LocalDb.GetPlatformAlternateNames(platformName))
                {
                    foreach (var sys in allSystems.Where(s => s.CleanName.Equals(alternateName, StringComparison.OrdinalIgnoreCase)))
                    {
                        systems = new[] { sys };
                        return true;
                    }
                }
            }

            // No name form matched any service system; callers turn this into SystemNotFound.
            systems = Array.Empty<Platform>();
            return false;
        }

        /// <summary>
        /// Error codes set by the search methods; SystemNotFound and ParsingError take the implicit
        /// values 2 and 3.
        /// </summary>
        public enum EmuMoviesError
        {
            NoError = 0,

            CouldNotLogin = 1,

            SystemNotFound,

            ParsingError
        }
    }
}
