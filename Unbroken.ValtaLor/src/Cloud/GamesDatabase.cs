/*
 * Talks to a remote games database by posting form fields to named endpoints, which are
 * substituted into one shared URL template. Each call opens its own WebClient, uploads the form
 * and decodes the JSON reply. Replies are read either into the small result classes at the bottom
 * or as untyped Newtonsoft objects. Sign-in returns a token that the statistics, high-score and
 * star-rating calls send back. The statistics and high-score calls refuse a blank token before any
 * request is made. Most calls swallow failures and return null, but SignIn and ValidateToken let
 * exceptions reach the caller. The only shared state is the thread field that puts star-rating
 * uploads in order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Reflection;
using Unbroken.ValtaLor.Search;

namespace Unbroken.ValtaLor.Cloud
{
    public static class GamesDatabase
    {
        /// <summary>
        /// The endpoint name replaces {0}, so "signin" posts to .../valtalor/signin.
        /// </summary>
        private const string dbWebsiteUrl = "https://gamesdb.example/valtalor/{0}";

        /// <summary>
        /// Holds the most recently started star-rating upload thread. Each new upload waits on it,
        /// so successive calls form a chain that posts in call order.
        /// </summary>
        static Thread webThread;

        /// <summary>
        /// Posts the email and password to the signin endpoint and returns the token from the
        /// reply. It returns null when the reply deserializes to null or reports Success as false.
        /// Network and JSON errors are not caught here.
        /// </summary>
        public static string SignIn(string email, string password)
        {
            using (WebClient client = new WebClient())
            {
                NameValueCollection form = new NameValueCollection
                {
                    {"email", email},
                    {"password", password},
                };

                var responseBytes = client.UploadValues(string.Format(dbWebsiteUrl, "signin"), form);
                // DataContractJsonSerializer reads only the members marked DataMember on
                // SignInResult.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SignInResult));
                using (MemoryStream stream = new MemoryStream(responseBytes))
                {
                    var results = serializer.ReadObject(stream) as SignInResult;
                    if (results == null || !results.Success)
                        return null;

                    return results.Token;
                }
            }
        }

        /// <summary>
        /// Asks the server whether a token is still valid. A blank token returns false without any
        /// request, but network and parse exceptions propagate to the caller.
        /// </summary>
        public static bool ValidateToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return false;

            using (WebClient client = new WebClient())
            {
                NameValueCollection form = new NameValueCollection
                {
                    {"token", token},
                };

                var responseBytes = client.UploadValues(string.Format(dbWebsiteUrl, "validatetoken"), form);
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ValidateTokenResult));
                using (MemoryStream stream = new MemoryStream(responseBytes))
                {
                    // If the deserialized object is null, the null-conditional chain turns it into
                    // false.
                    return (serializer.ReadObject(stream) as ValidateTokenResult)?.Valid ?? false;
                }
            }
        }

        /// <summary>
        /// Fetches the MAME high scores for a gamer tag and builds anonymous display rows, using
        /// LocalDb to turn each rom file into a title and version. A network error, a parse error
        /// or a missing or unconvertible field in any entry returns null for the whole list rather
        /// than a partial one.
        /// </summary>
        public static object DownloadMameHighScoresForGamerTag(string gamerTag)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    NameValueCollection form = new NameValueCollection
                    {
                        {"gamerTag", gamerTag},
                    };

                    dynamic json;
                    using (StreamReader sr = new StreamReader(new MemoryStream(client.UploadValues(string.Format(dbWebsiteUrl, "getmamegamehighscoresforgamertag"), form))))
                    {
                        json = Newtonsoft.Json.JsonConvert.DeserializeObject(sr.ReadToEnd());
                    }

                    var results = new List<object>();
                    if (json == null)
                        return null;

                    // The reply is treated as an array of objects. Each object must carry RomFile,
                    // Score and Placement, because each of them is read by index below.
                    foreach (var item in json)
                    {
                        string title = null, version = null;
                        // GetMameTitleAndVersion fills title and version from local data. When the
                        // version comes back blank, the Version column shows the raw RomFile
                        // instead.
                        LocalDb.GetMameTitleAndVersion(item["RomFile"].ToString(), out title, out version);
                        // Placement is formatted with N0 in the current culture, so a placement of
                        // 1234 shows as "#1,234" under an English culture.
                        results.Add(new
                        {
                            Name = title,
                            Version = string.IsNullOrWhiteSpace(version) ? item["RomFile"].ToString() : version,
                            Score = (long)item["Score"],
                            Placement = "#" + ((int)item["Placement"]).ToString("N0"),
                            RomFile = item["RomFile"].ToString(),
                            Title = title,
                        });
                    }

                    return results;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the most-played MAME games as ranked display rows. It sends an empty token
        /// field and returns null on any error.
        /// </summary>
        public static object DownloadMameMostPopularGames()
        {
            try
            {
                dynamic json;
                using (WebClient client = new WebClient())
                {
                    NameValueCollection form = new NameValueCollection
                    {
                        {"token", string.Empty},
                    };

                    using (StreamReader sr = new StreamReader(new MemoryStream(client.UploadValues(string.Format(dbWebsiteUrl, "getmamemostpopulargames"), form))))
                    {
                        json = Newtonsoft.Json.JsonConvert.DeserializeObject(sr.ReadToEnd());
                    }
                }

                var results = new List<object>();
                // The rank counter starts at 1, so the third entry with title T gets the Name "3.
                // T" (two spaces after the dot).
                int i = 1;
                if (json == null)
                    return null;

                // The server's order decides the rank, because rows are numbered in the order they
                // arrive.
                foreach (var item in json)
                {
                    string title = null, version = null;
                    LocalDb.GetMameTitleAndVersion(item["RomFile"].ToString(), out title, out version);
                    results.Add(new
                    {
                        Name = i + ".  " + title,
                        Version = string.IsNullOrWhiteSpace(version) ? item["RomFile"].ToString() : version,
                        RomFile = item["RomFile"].ToString(),
                        Title = title,
                    });

                    i++;
                }

                return results;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the deserialized top-players JSON as-is, with no mapping to rows, or null on any
        /// error.
        /// </summary>
        public static object DownloadMameTopPlayers()
        {
            try
            {
                object json;
                using (WebClient client = new WebClient())
                {
                    NameValueCollection form = new NameValueCollection
                    {
                        {"token", string.Empty},
                    };

                    using (StreamReader sr = new StreamReader(new MemoryStream(client.UploadValues(string.Format(dbWebsiteUrl, "getmametopplayers"), form))))
                    {
                        json = Newtonsoft.Json.JsonConvert.DeserializeObject(sr.ReadToEnd());
                    }
                }

                return json;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds rows of the same shape as DownloadMameMostPopularGames, ranked from 1, but from
        /// the trending endpoint.
        /// </summary>
        public static object DownloadMameTrendingGames()
        {
            try
            {
                dynamic json;
                using (WebClient client = new WebClient())
                {
                    NameValueCollection form = new NameValueCollection
                    {
                        {"token", string.Empty},
                    };

                    using (StreamReader sr = new StreamReader(new MemoryStream(client.UploadValues(string.Format(dbWebsiteUrl, "getmametrendinggames"), form))))
                    {
                        json = Newtonsoft.Json.JsonConvert.DeserializeObject(sr.ReadToEnd());
                    }
                }

                var results = new List<object>();
                int i = 1;
                if (json == null)
                    return null;

                foreach (var item in json)
                {
                    string title = null, version = null;
                    LocalDb.GetMameTitleAndVersion(item["RomFile"].ToString(), out title, out version);
                    results.Add(new
                    {
                        Name = i + ".  " + title,
                        Version = string.IsNullOrWhiteSpace(version) ? item["RomFile"].ToString() : version,
                        RomFile = item["RomFile"].ToString(),
                        Title = title,
                    });

                    i++;
                }

                return results;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the raw deserialized leaderboard for one rom file, or null on any error.
        /// </summary>
        public static object DownloadMameGameLeaderboard(string romFile)
        {
            try
            {
                object json;
                using (WebClient client = new WebClient())
                {
                    NameValueCollection form = new NameValueCollection
                    {
                        {"romFile", romFile},
                    };

                    using (StreamReader sr = new StreamReader(new MemoryStream(client.UploadValues(string.Format(dbWebsiteUrl, "getmamegameleaderboard"), form))))
                    {
                        json = Newtonsoft.Json.JsonConvert.DeserializeObject(sr.ReadToEnd());
                    }
                }

                return json;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Works like DownloadMameGameLeaderboard but posts to the weekly leaderboard endpoint.
        /// </summary>
        public static object DownloadMameGameLeaderboardWeekly(string romFile)
        {
            try
            {
                object json;
                using (WebClient client = new WebClient())
                {
                    NameValueCollection form = new NameValueCollection
                    {
                        {"romFile", romFile},
                    };

                    using (StreamReader sr = new StreamReader(new MemoryStream(client.UploadValues(string.Format(dbWebsiteUrl, "getmamegameleaderboardweekly"), form))))
                    {
                        json = Newtonsoft.Json.JsonConvert.DeserializeObject(sr.ReadToEnd());
                    }
                }

                return json;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Works like DownloadMameGameLeaderboard but posts to the monthly leaderboard endpoint.
        /// </summary>
        public static object DownloadMameGameLeaderboardMonthly(string romFile)
        {
            try
            {
                object json;
                using (WebClient client = new WebClient())
                {
                    NameValueCollection form = new NameValueCollection
                    {
                        {"romFile", romFile},
                    };

                    using (StreamReader sr = new StreamReader(new MemoryStream(client.UploadValues(string.Format(dbWebsiteUrl, "getmamegameleaderboardmonthly"), form))))
                    {
                        json = Newtonsoft.Json.JsonConvert.DeserializeObject(sr.ReadToEnd());
                    }
                }

                return json;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Works like DownloadMameGameLeaderboard but posts to the yearly leaderboard endpoint.
        /// </summary>
        public static object DownloadMameGameLeaderboardYearly(string romFile)
        {
            try
            {
                object json;
                using (WebClient client = new WebClient())
                {
                    NameValueCollection form = new NameValueCollection
                    {
                        {"romFile", romFile},
                    };

                    using (StreamReader sr = new StreamReader(new MemoryStream(client.UploadValues(string.Format(dbWebsiteUrl, "getmamegameleaderboardyearly"), form))))
                    {
                        json = Newtonsoft.Json.JsonConvert.DeserializeObject(sr.ReadToEnd());
                    }
                }

                return json;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the account's game statistics, limited to records updated since lastScanDate
        /// when one is given. It returns null for a blank token or any exception, and otherwise
        /// returns an array.
        /// </summary>
        public static GameStatistics[] GetAllGameStatistics(string token, Guid userIdentifier, DateTime? lastScanDate)
        {
            if (string.IsNullOrWhiteSpace(token))
                return null;

            try
            {
                using (WebClient client = new WebClient())
                {
                    // The date is sent as UTC text in the invariant culture, so its format does
                    // not depend on the user's locale. With no date, the field value is null.
                    NameValueCollection form = new NameValueCollection
                    {
                        { "token", token },
                        { "userIdentifier", userIdentifier.ToString() },
                        { "sinceUpdatedDate", lastScanDate?.ToUniversalTime().ToString(CultureInfo.InvariantCulture) },
                    };

                    using (StreamReader sr = new StreamReader(new MemoryStream(client.UploadValues(string.Format(dbWebsiteUrl, "getallaccountgamestatistics"), form))))
                    {
                        var results = Newtonsoft.Json.JsonConvert.DeserializeObject<StatisticsResults>(sr.ReadToEnd());
                        // A reply with Success false, or one with no Records, becomes an empty
                        // array. That keeps null for a blank token or a thrown exception only.
                        var array = (results?.Success == true ? results.Records : null) ?? Array.Empty<GameStatistics>();
                        // The returned objects are changed in place so that their update times
                        // read in local time.
                        foreach (var item in array)
                            item.LastUpdatedDate = item.LastUpdatedDate.ToLocalTime();

                        return array;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches statistics only for the given database ids. A blank token returns null, and an
        /// empty or null id list returns an empty array without a request.
        /// </summary>
        public static GameStatistics[] GetGameStatistics(string token, Guid userIdentifier, params int[] databaseIds)
        {
            if (string.IsNullOrWhiteSpace(token))
                return null;

            if (databaseIds == null || databaseIds.Length == 0)
                return Array.Empty<GameStatistics>();

            try
            {
                using (WebClient client = new WebClient())
                {
                    NameValueCollection form = new NameValueCollection
                    {
                        { "token", token },
                        { "userIdentifier", userIdentifier.ToString() },
                        { "databaseIds", string.Join(",", databaseIds) },
                    };

                    using (StreamReader sr = new StreamReader(new MemoryStream(client.UploadValues(string.Format(dbWebsiteUrl, "getaccountgamestatistics"), form))))
                    {
                        var results = Newtonsoft.Json.JsonConvert.DeserializeObject<StatisticsResults>(sr.ReadToEnd());
                        var array = (results?.Success == true ? results.Records : null) ?? Array.Empty<GameStatistics>();
                        foreach (var item in array)
                            item.LastUpdatedDate = item.LastUpdatedDate.ToLocalTime();

                        return array;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uploads statistics in chunks and returns null when every chunk is accepted, or a message
        /// describing the first failure. A blank token returns "Missing Token", while null or empty
        /// stats return null without a request.
        /// </summary>
        public static string SetGameStatistics(string token, Guid userIdentifier, params GameStatistics[] stats)
        {
            if (string.IsNullOrWhiteSpace(token))
                return "Missing Token";

            if (stats == null || !stats.Any())
                return null;

            int index = 0;
            while (index < stats.Length)
            {
                // The chunk size is capped at 10,000, so 25,000 records are sent as chunks of
                // 10,000, 10,000 and 5,000.
                int length = Math.Min(stats.Length - index, 10000); // Upload in chunks of up to 10,000 games.
                var chunk = new GameStatistics[length];
                Array.Copy(stats, index, chunk, 0, length);

                try
                {
                    using (WebClient client = new WebClient())
                    {
                        // Each chunk is serialized to JSON and sent as the single "records" form
                        // field.
                        string jsonText = Newtonsoft.Json.JsonConvert.SerializeObject(chunk);

                        NameValueCollection form = new NameValueCollection
                        {
                            { "token", token },
                            { "userIdentifier", userIdentifier.ToString() },
                            { "records", jsonText },
                        };

                        using (StreamReader sr = new StreamReader(new MemoryStream(client.UploadValues(string.Format(dbWebsiteUrl, "setaccountgamestatistics"), form))))
                        {
                            var results = Newtonsoft.Json.JsonConvert.DeserializeObject<StatisticsResults>(sr.ReadToEnd());
                            // The upload stops at the first chunk the server rejects. Chunks sent
                            // before it have already been posted and are not rolled back.
                            if (results?.Success != true)
                                return "Web response was success == false";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception also ends the loop, so later chunks are never sent.
                    return ex.Message;
                }

                index += length;
            }

            return null;
        }

        /// <summary>
        /// Posts one high score, blocking until done, and ignores both the reply and any error. A
        /// blank token sends nothing.
        /// </summary>
        public static void UploadMameHighScore(string token, string romFile, long score, string inGameName)
        {
            if (string.IsNullOrWhiteSpace(token))
                return;

            // The fields are joined with "|", and any pipes in inGameName are removed so the name
            // cannot add a field. Token "t", rom "r", score 900 and name "A|B" give "t|r|900|AB".
            // A null name leaves the last field empty.
            string contents = token + "|" + romFile + "|" + score + "|" + inGameName?.Replace("|", string.Empty);
            // The joined text is passed through Rijndael.Encrypt with the two fixed string
            // arguments and sent as the one "contents" field.
            contents = Rijndael.Encrypt(contents, "ENCRYPTION_PASSWORD_PLACEHOLDER", "ENCRYPTION_SALT_PLACEHOLDER");

            try
            {
                using (WebClient client = new WebClient())
                {
                    NameValueCollection form = new NameValueCollection
                    {
                        {"contents", contents},
                    };

                    client.UploadValues(string.Format(dbWebsiteUrl, "uploadmamehighscore"), form);
                    return;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Posts a star rating on a new thread and returns at once. There is no token check, and
        /// failures are ignored inside the thread.
        /// </summary>
        public static void SetStarRating(string token, string userId, int gameDatabaseId, float value)
        {
            // The previous thread is captured before the field is replaced, so the new thread can
            // wait on it.
            var oldThread = webThread;
            webThread = new Thread(() =>
            {
                // Joining the earlier thread makes ratings reach the server in the order this
                // method was called.
                if (oldThread != null && oldThread.IsAlive)
                    oldThread.Join();

                try
                {
                    using (WebClient client = new WebClient())
                    {
                        NameValueCollection form = new NameValueCollection
                        {
                            { "token", token },
                            { "userIdentifier", userId },
                            { "gameDatabaseId", gameDatabaseId.ToString(CultureInfo.InvariantCulture) },
                            { "value", value.ToString(CultureInfo.InvariantCulture) },
                        };

                        client.UploadValues(string.Format(dbWebsiteUrl, "setstarrating"), form);
                    }
                }
                catch
                { }
            });

            // A new Thread is a foreground thread by default, so a pending rating keeps the
            // process alive until it finishes.
            webThread.Start();
        }

        /// <summary>
        /// Reply shape read by ValidateToken through DataContractJsonSerializer.
        /// </summary>
        [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true)]
        private class ValidateTokenResult
        {
            [DataMember]
            public bool Valid { get; set; }
        }

        /// <summary>
        /// Reply shape read by SignIn. Token is only used when Success is true.
        /// </summary>
        [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true)]
        private class SignInResult
        {
            [DataMember]
            public bool Success { get; set; }

            [DataMember]
            public string Token { get; set; }
        }

        /// <summary>
        /// Reply envelope for all three statistics endpoints, read with Newtonsoft. Records may be
        /// absent, and the reading code then treats it as empty.
        /// </summary>
        [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true)]
        private class StatisticsResults
        {
            [DataMember]
            public bool Success { get; set; }

            [DataMember]
            public GameStatistics[] Records { get; set; }
        }

        /// <summary>
        /// A per-game statistics record, used both for downloads and, serialized in chunks, for
        /// SetGameStatistics uploads.
        /// </summary>
        [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true)]
        public class GameStatistics
        {
            [DataMember]
            public int DatabaseId { get; set; }

            [DataMember]
            public string GameFilename { get; set; }

            [DataMember]
            public bool Favorite { get; set; }

            [DataMember]
            public int PlayCount { get; set; }

            [DataMember]
            public int PlayTime { get; set; }

            [DataMember]
            public DateTime? CompletedDate { get; set; }

            [DataMember]
            public DateTime? LastPlayedDate { get; set; }

            /// <summary>
            /// After a download, the Get methods rewrite this value with ToLocalTime.
            /// </summary>
            [DataMember]
            public DateTime LastUpdatedDate { get; set; }

            /// <summary>
            /// Nullable, so a game with no rating keeps null rather than zero.
            /// </summary>
            [DataMember]
            public float? StarRating { get; set; }
        }
    }
}
