/*
 * Matches library games to RetroAchievements consoles and game IDs through the site's web API. The
 * console list is fetched once and kept in a static bag for the life of the process, and game
 * lists are cached per console ID. Console lookup first compares console names with the raw
 * platform and with the LocalDb-normalised platform name. If neither matches, it tries LocalDb's
 * alternate names, adding "PC Engine" for TurboGrafx-16. UpdateRetroAchievementFields chains these
 * steps: it resolves the console, loads its game list, reuses or computes the file hash with
 * Hasher, and writes the matching ID and hash onto the game.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.Plugins.RetroAchievements;
using Unbroken.ValtaLor.Search;
using Console = Unbroken.ValtaLor.Plugins.RetroAchievements.Console;
using Game = Unbroken.ValtaLor.Plugins.RetroAchievements.Game;

namespace Unbroken.ValtaLor.Integrations.RetroAchievements
{
    public static class RetroAchievements
    {
        /// <summary>
        /// Stays null until GetConsoles gets a response stream. After that it is returned without a
        /// new request, whatever username or apiKey later callers pass.
        /// </summary>
        private static ConcurrentBag<Console>? consoles;
        /// <summary>
        /// Keyed by console ID and created on first use by GetGamesForConsole. A list is stored
        /// only after a non-null deserialisation, with title apostrophes already decoded.
        /// </summary>
        private static ConcurrentDictionary<string, List<Game>>? consoleGames;
        public static Func<string, string>? ExtractionAction { get; set; }
        /// <summary>
        /// Returns the matched Console object, or null when no console list could be read or no
        /// name matches. There is no catch here, so request and parsing exceptions from GetConsoles
        /// reach the caller.
        /// </summary>
        public static Console? GetConsole(string username, string apiKey, IGame game)
        {
            var platform = game.Platform;
            var retroConsoles = GetConsoles(username, apiKey);
            if (retroConsoles == null)
            {
                return null;
            }
            
            // Get the valid platform name and alternative names
            string validPlatformName = LocalDb.GetValidPlatformName(platform);
            List<string> alternativeNames = LocalDb.GetPlatformAlternateNames(validPlatformName);
            
            // Special case for TurboGrafx-16
            if (validPlatformName == "TurboGrafx-16")
            {
                alternativeNames.Add("PC Engine");
            }

            Console? consoleUnit = null;
            
            // First try exact match
            foreach (var console in retroConsoles)
            {
                // The first console in the bag's enumeration order that equals either the raw or
                // the normalised name wins. ConcurrentBag makes no promise about that order.
                if (console != null && console.Name != null)
                {
                    if (console.Name.Equals(platform, StringComparison.OrdinalIgnoreCase))
                    {
                        consoleUnit = console;
                        break;
                    }
                    
                    if (console.Name.Equals(validPlatformName, StringComparison.OrdinalIgnoreCase))
                    {
                        consoleUnit = console;
                        break;
                    }
                }
            }

            // If no match, try alternative names
            if (consoleUnit == null && alternativeNames.Count > 0)
            {
                // Runs only when the first pass found nothing. Consoles form the outer loop, so
                // the first console matching any alternate is taken, not the console matching the
                // first alternate.
                foreach (var console in retroConsoles)
                {
                    foreach (var altName in alternativeNames)
                    {
                        if (console.Name.Equals(altName, StringComparison.OrdinalIgnoreCase))
                        {
                            consoleUnit = console;
                            break;
                        }
                    }
                    // The inner break leaves only the alternate-name loop; this check ends the
                    // console loop.
                    if (consoleUnit != null)
                    {
                        break;
                    }
                }
            }
            return consoleUnit;
        }
        /// <summary>
        /// Uses the same two-pass lookup as GetConsole but takes a PlatformBase and returns only
        /// the console's ID. Any exception is logged and turned into null.
        /// </summary>
        public static string? GetConsoleId(string username, string apiKey, PlatformBase platform)
        {
            // A null platform or blank name returns null before any network request.
            var platformName = platform?.Name;
            if (string.IsNullOrWhiteSpace(platformName))
            {
                return null;
            }

            try
            {
                var retroConsoles = GetConsoles(username, apiKey);
                if (retroConsoles == null)
                {
                    return null;
                }

                // Get the valid platform name and alternative names
                string validPlatformName = LocalDb.GetValidPlatformName(platformName);
                List<string> alternativeNames = LocalDb.GetPlatformAlternateNames(validPlatformName);
                
                // Special case for TurboGrafx-16
                if (validPlatformName == "TurboGrafx-16")
                {
                    alternativeNames.Add("PC Engine");
                }

                Console? consoleUnit = null;
                
                // First try exact match
                foreach (var console in retroConsoles)
                {
                    if (console != null && console.Name != null)
                    {
                        if (console.Name.Equals(platformName, StringComparison.OrdinalIgnoreCase))
                        {
                            consoleUnit = console;
                            break;
                        }
                        
                        if (console.Name.Equals(validPlatformName, StringComparison.OrdinalIgnoreCase))
                        {
                            consoleUnit = console;
                            break;
                        }
                    }
                }

                // If no match, try alternative names
                if (consoleUnit == null && alternativeNames.Count > 0)
                {
                    foreach (var console in retroConsoles)
                    {
                        foreach (var altName in alternativeNames)
                        {
                            if (console.Name.Equals(altName, StringComparison.OrdinalIgnoreCase))
                            {
                                consoleUnit = console;
                                break;
                            }
                        }
                        if (consoleUnit != null)
                        {
                            break;
                        }
                    }
                }

                return consoleUnit?.ID;
            }
            catch (Exception ex)
            {
                Logging.Instance?.PublishInfo("RetroAchievements.GetConsoleId caught exception!");
                Logging.Instance?.PublishIgnoredException(ex);
                return null;
            }
        }
        /// <summary>
        /// Returns the cached console list when present. Otherwise it makes one blocking request
        /// and caches the parsed result.
        /// </summary>
        public static IEnumerable<Console>? GetConsoles(string username, string apiKey)
        {
            if (consoles != null)
            {
                return consoles;
            }

            // Credentials travel as the z and y query parameters. GetResponse throws a
            // WebException on an HTTP error status, and nothing here catches it.
            var request = WebRequest.Create(
                $"https://retroachievements.org/API/API_GetConsoleIDs.php?z={username}&y={apiKey}");
            request.Headers["User-Agent"] = "ValtaLor";
            using var response = request.GetResponse();
            var responseStream = response.GetResponseStream();
            if (responseStream == null)
            {
                // Returning here leaves the cache null, so the next call tries the request again.
                return null;
            }
            using var reader = new StreamReader(responseStream);
            // A body that deserialises to null makes the ConcurrentBag constructor throw
            // ArgumentNullException, which leaves the cache unset.
            consoles = new ConcurrentBag<Console>(
                JsonConvert.DeserializeObject<List<Console>>(reader.ReadToEnd()));

            return consoles;
        }
        /// <summary>
        /// Returns the game list for one console ID, from the cache when present and from the API
        /// otherwise.
        /// </summary>
        public static List<Game> GetGamesForConsole(string username, string apiKey, string consoleId)
        {
            // An empty ID returns a new empty list without touching the cache or the network.
            if (string.IsNullOrEmpty(consoleId))
            {
                return new List<Game>();
            }

            // The first call only creates the dictionary and falls through to a fetch. Later calls
            // return the cached list for IDs already stored.
            if (consoleGames == null)
            {
                consoleGames = new ConcurrentDictionary<string, List<Game>>();
            }
            else if (consoleGames.ContainsKey(consoleId))
            {
                return consoleGames[consoleId] ?? new List<Game>();
            }

            var request = WebRequest.Create($"https://retroachievements.org/API/API_GetGameList.php?h=1&f=1&z={username}&y={apiKey}&i={consoleId}");
            request.Headers["User-Agent"] = "ValtaLor";
            using var response = request.GetResponse();
            var responseStream = response.GetResponseStream();
            if (responseStream == null)
            {
                // Unlike GetConsoles, a missing stream here throws instead of returning null.
                throw new WebException();
            }
            using var reader = new StreamReader(responseStream);
            var games = JsonConvert.DeserializeObject<List<Game>>(reader.ReadToEnd());
            // Nothing is cached for a null result, so the next call for this console fetches
            // again.
            if (games == null)
            {
                return new List<Game>();
            }
            foreach (var game in games)
            {
                if (game != null && game.Title != null)
                {
                    // Only the numeric entity for an apostrophe is decoded; other HTML entities
                    // stay as they are.
                    game.Title = game.Title.Replace("&#39;", "'");
                }
            }

            // When two threads fetch the same console at once, the later AddOrUpdate replaces the
            // earlier list. The returned list is the same instance that is cached, so a caller's
            // edits show up in later calls.
            consoleGames.AddOrUpdate(consoleId, games, (s, list) =>
            {
                return games;
            });
            return games;
        }
        /// <summary>
        /// Looks up the game whose hash list contains hashValue and returns its ID, or null for a
        /// blank hash or no match.
        /// </summary>
        public static string? GetRetroAchievementsId(string username, string apiKey, string consoleId, string hashValue)
        {
            if (string.IsNullOrWhiteSpace(hashValue))
            {
                return null;
            }

            var matchingConsoleGames = GetGamesForConsole(username, apiKey, consoleId);
            if (matchingConsoleGames == null)
            {
                return null;
            }

            // Both sides are lowercased, so "AB12" matches a stored "ab12". The first game in list
            // order that carries the hash is chosen.
            return matchingConsoleGames.FirstOrDefault(g => g.Hashes.Select(h => h.ToLowerInvariant()).Contains(hashValue.ToLowerInvariant()))?.ID;
        }
        /// <summary>
        /// Sets game.RetroAchievementsId and RetroAchievementsHash from the game's file. When
        /// rehash is false, an existing stored hash is reused; consoleId, if given, skips the name
        /// lookup.
        /// </summary>
        public static void UpdateRetroAchievementFields(string username, string apiKey, GameBase? game, bool rehash, string? consoleId = null)
        {
            // A null game or blank path ends here; a non-null game gets both fields cleared.
            if (string.IsNullOrWhiteSpace(game?.ApplicationPath))
            {
                if (game != null)
                {
                    game.RetroAchievementsId = null;
                    game.RetroAchievementsHash = null;
                }
                return;
            }

            var platform = game.Platform;
            // The catch below swallows every exception, including a non-numeric ID in int.Parse.
            // Fields already written before the failure keep their new values, and the rest are
            // left as they were.
            try
            {
                IEnumerable<Console>? retroConsoles = GetConsoles(username, apiKey);
                
                // Get the valid platform name and alternative names
                string validPlatformName = LocalDb.GetValidPlatformName(platform);
                List<string> alternativeNames = LocalDb.GetPlatformAlternateNames(validPlatformName);
                
                // Special case for TurboGrafx-16
                if (validPlatformName == "TurboGrafx-16")
                {
                    alternativeNames.Add("PC Engine");
                }
                
                Console? consoleUnit = null;
                // A blank consoleId is treated as absent and triggers the name lookup. A supplied
                // ID is used as given, without checking it against the console list.
                if (string.IsNullOrWhiteSpace(consoleId))
                {
                    consoleId = null;
                }
                if (consoleId == null)
                {
                    // First try exact match
                    foreach (var console in retroConsoles)
                    {
                        if (console != null && console.Name != null)
                        {
                            if (console.Name.Equals(platform, StringComparison.OrdinalIgnoreCase))
                            {
                                consoleUnit = console;
                                break;
                            }
                            
                            if (console.Name.Equals(validPlatformName, StringComparison.OrdinalIgnoreCase))
                            {
                                consoleUnit = console;
                                break;
                            }
                        }
                    }

                    // If no match, try alternative names
                    if (consoleUnit == null && alternativeNames.Count > 0)
                    {
                        foreach (var console in retroConsoles)
                        {
                            foreach (var altName in alternativeNames)
                            {
                                if (console.Name.Equals(altName, StringComparison.OrdinalIgnoreCase))
                                {
                                    consoleUnit = console;
                                    break;
                                }
                            }
                            if (consoleUnit != null)
                            {
                                break;
                            }
                        }
                    }

                    // No matching console clears both fields.
                    if (consoleUnit == null)
                    {
                        game.RetroAchievementsId = null;
                        game.RetroAchievementsHash = null;
                        return;
                    }
                }

                // A supplied consoleId takes precedence; consoleUnit is only set, and only read,
                // when consoleId was null.
                var gamesForConsole = GetGamesForConsole(username, apiKey, consoleId ?? consoleUnit.ID);
                // An empty game list, including one from a blank console ID, clears both fields
                // before any hashing.
                if (!gamesForConsole.Any())
                {
                    game.RetroAchievementsId = null;
                    game.RetroAchievementsHash = null;
                    return;
                }

                var isHashInvalid = string.IsNullOrWhiteSpace(game.RetroAchievementsHash);
                // With a stored hash and no rehash, only the ID is refreshed and the hash is left
                // unchanged, even when no game matches it.
                if (!isHashInvalid && !rehash)
                {
                    string? retroAchievementsId = GetRetroAchievementsId(username, apiKey, consoleId ?? consoleUnit.ID, game.RetroAchievementsHash!);
                    if (string.IsNullOrWhiteSpace(retroAchievementsId))
                    {
                        game.RetroAchievementsId = null;
                        return;
                    }
                    game.RetroAchievementsId = retroAchievementsId;
                    return;
                }

                // A failed hash stores the "COULDNTFILEHASH" marker. Because that value is not
                // blank, later calls without rehash take the reuse branch above and look the
                // marker up instead of hashing again.
                if (!Hasher.HashFileWithRaHasher(NamingHelper.RootFolder, int.Parse(consoleId ?? consoleUnit.ID), game.ApplicationPath, out var hashValue))
                {
                    game.RetroAchievementsId = null;
                    game.RetroAchievementsHash = "COULDNTFILEHASH";
                    return;
                }

                // The hash is saved before the lookup, so it stays even when no game carries it.
                game.RetroAchievementsHash = hashValue!;
                var id = GetRetroAchievementsId(username, apiKey, consoleId ?? consoleUnit.ID, hashValue!);

                if (string.IsNullOrWhiteSpace(id))
                {
                    game.RetroAchievementsId = null;
                    return;
                }
                game.RetroAchievementsId = id;
            }
            catch
            {
            }
        }
    }
}
