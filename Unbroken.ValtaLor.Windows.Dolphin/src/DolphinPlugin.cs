/*
 * Connects the Dolphin emulator to the launcher in three areas. It finds, installs and
 * version-checks Dolphin.exe, and it edits RetroAchievements.ini before a launch. It also lists,
 * restores and deletes GameCube saves, Wii saves and save states. Save work starts from a ROM
 * path: a disc id, or a WAD title id, is read from it and mapped onto folders under each Dolphin
 * user directory found, the portable User folder beside the exe before the Documents one. Disc and
 * WAD ids are cached in two static dictionaries keyed by file paths plus write times, which every
 * call in the process shares. Listed saves carry structured group ids that restores parse back to
 * locate their target folder, so the listing and restore formats must change together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Unbroken;
using Unbroken.ValtaLor;
using Unbroken.ValtaLor.Plugins;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.Windows;
using Unbroken.ValtaLor.Windows.Dolphin.Models;
using Unbroken.ValtaLor.Windows.Search;

namespace Unbroken.ValtaLor.Windows.Dolphin
{
    public partial class DolphinPlugin : EmulatorPlugin
    {
        /// <summary>
        /// Used as the folder name for a fresh install, and also as the emulator title, the name
        /// for the database lookup and the key for the hotkey scripts.
        /// </summary>
        private const string defaultInstallFolderName = "Dolphin";
        /// <summary>
        /// Identifies a Dolphin install everywhere. Emulator filtering, finding the extracted
        /// archive root and resolving emulator ids all compare file names against it, ignoring
        /// case.
        /// </summary>
        private const string dolphinExecutableName = "Dolphin.exe";
        /// <summary>
        /// Returns JSON describing the latest beta build; GetInstallableVersions picks the Windows
        /// x64 artifact out of it.
        /// </summary>
        private const string downloadUrl = "https://dolphin-emu.org/update/latest/beta/";
        /// <summary>
        /// GameCube group ids take the form dolphin:gc:{gameId}:{DISCID}:{source}:{file}.
        /// UseSaveGroupIdForPersistedMatch tests for this prefix followed by a colon.
        /// </summary>
        private const string gameCubeSaveGroupIdPrefix = "dolphin:gc";
        /// <summary>
        /// An empty file of this name beside Dolphin.exe marks a portable install.
        /// EnsurePortableFile creates it after an install and IsPortable tests for it.
        /// </summary>
        private const string portableFileName = "portable.txt";
        /// <summary>
        /// INI section that holds Enabled, HardcoreEnabled, Username and ApiToken in the
        /// RetroAchievements config.
        /// </summary>
        private const string retroAchievementsSectionName = "Achievements";
        /// <summary>
        /// Wii group ids take the form dolphin:wii:{gameId}:{high}:{low}.
        /// TryGetWiiSaveGroupTitlePathIds and UseSaveGroupIdForPersistedMatch compare against the
        /// literal "dolphin:wii:", so the two must stay in step.
        /// </summary>
        private const string wiiSaveGroupIdPrefix = "dolphin:wii";
        /// <summary>
        /// Must equal a release's System value exactly, with an ordinal, case-sensitive comparison,
        /// or no installable version is offered.
        /// </summary>
        private const string windowsArtifactSystem = "Windows x64";

        /// <summary>
        /// Disc ids keyed by GetDiscCacheKey, which combines the ROM path and write time with the
        /// emulator path and write time. Editing or replacing either file therefore produces a new
        /// key. The dictionary is static and concurrent because all plugin calls in the process
        /// share it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> discIdCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Same keying as discIdCache, but it holds the 16-character title ids read from WAD files.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> wadTitleIdCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// High title-id folders scanned for disc saves. GetWiiSaveDisplayChipText labels the first
        /// "Disc Save" and the second "Channel Save".
        /// </summary>
        private static readonly string[] wiiDiscSaveHighTitleIds = new[] { "00010000", "00010004" };

        /// <summary>
        /// Extensions that allow an additional application to be scanned for saves; main games are
        /// not filtered by this set. Lookups ignore case, so ".ISO" matches too.
        /// </summary>
        private static readonly HashSet<string> supportedMediaExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".iso",
            ".gcm",
            ".gcz",
            ".rvz",
            ".wia",
            ".wbfs",
            ".wad"
        };

        /// <summary>
        /// Maps the fourth character of a disc id to region folder names under GC. 'J' lists two
        /// spellings so that both candidate folders are tried.
        /// </summary>
        private static readonly Dictionary<char, string[]> gameCubeRegionLookup = new()
        {
            { 'E', new[] { "USA" } },
            { 'P', new[] { "EUR" } },
            { 'J', new[] { "JAP", "JPN" } },
            { 'K', new[] { "KOR" } },
            { 'D', new[] { "GER" } },
            { 'F', new[] { "FRA" } },
            { 'S', new[] { "ESP" } }
        };

        /// <summary>
        /// Fallback region folders tried after the looked-up ones, in this order, skipping any
        /// already tried.
        /// </summary>
        private static readonly string[] defaultGameCubeRegions = new[] { "USA", "EUR", "JAP", "JPN", "KOR" };

        public override string EmulatorName => defaultInstallFolderName;

        /// <summary>
        /// Pairs a game with the optional additional application whose media is scanned. The
        /// application's path and name take precedence over the game's whenever they are set.
        /// </summary>
        private sealed class SaveContext
        {
            public SaveContext(IGame game, IAdditionalApplication additionalApplication)
            {
                Game = game;
                AdditionalApplication = additionalApplication;
            }

            public IGame Game { get; }
            public IAdditionalApplication AdditionalApplication { get; }
            public string GameId => Game?.Id;
            public string AdditionalApplicationId => AdditionalApplication?.Id;
            public string Platform => Game?.Platform;

            /// <summary>
            /// Returns the additional application's path when it is non-blank, otherwise the game's
            /// path.
            /// </summary>
            public string GetRomPath() => DolphinPlugin.GetEffectiveScanPath(Game, AdditionalApplication);

            /// <summary>
            /// Picks the application name when it is non-blank, then the game's sort title, then
            /// its title.
            /// </summary>
            public string GetTitle()
            {
                if (AdditionalApplication != null && !string.IsNullOrWhiteSpace(AdditionalApplication.Name))
                {
                    return AdditionalApplication.Name;
                }

                return Game?.SortTitleOrTitle ?? Game?.Title;
            }
        }

        /// <summary>
        /// Holds the Dolphin user subfolders found by BuildUserRoots, in search order: portable
        /// User first, then Documents. Any list may be empty, and every save scan and restore loops
        /// over these lists and does nothing when they are.
        /// </summary>
        private sealed class DolphinUserDataRoots
        {
            public List<string> GameCubeRoots { get; } = new();
            public List<string> WiiRoots { get; } = new();
            public List<string> StateRoots { get; } = new();
        }

        /// <summary>
        /// One candidate folder for a Wii restore, at {WiiRoot}/{HighId}/{LowId}/data, where both
        /// ids are lowercase 8-character hex strings.
        /// </summary>
        private sealed class WiiRestoreTarget
        {
            public WiiRestoreTarget(string wiiRoot, string highId, string lowId)
            {
                WiiRoot = wiiRoot;
                HighId = highId;
                LowId = lowId;
            }

            public string WiiRoot { get; }
            public string HighId { get; }
            public string LowId { get; }
        }

        /// <summary>
        /// Values read from the Achievements section. Keys absent from the file leave false or
        /// null.
        /// </summary>
        private sealed class RetroAchievementsSettings
        {
            public bool IsEnabled { get; set; }
            public bool IsHardcore { get; set; }
            public string Username { get; set; }
            public string Token { get; set; }
        }

        /// <summary>
        /// Downloads a release archive to a fresh temp path ending in .7z and returns that path.
        /// Returns null for a blank URL or a failed download. Progress is reported as the fraction
        /// current over total bytes. The caller owns the file and must delete it.
        /// </summary>
        private static string DownloadRelease(
            string url,
            Action<double> progressAction,
            Func<bool> shouldCancel,
            Action<Exception> onException)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            var filePath = Paths.GetTempFilePath() + ".7z";
            var result = RushDownloader.Download(url, filePath,
                (curr, total) => { progressAction?.Invoke(curr / (double)total); },
                shouldCancel,
                onException);

            if (!result)
            {
                return null;
            }

            return filePath;
        }

        /// <summary>
        /// Keeps emulators whose application file name is Dolphin.exe, ignoring case and folder.
        /// Null input gives an empty list rather than null, and entries with blank paths are
        /// skipped.
        /// </summary>
        public override IEnumerable<IEmulator> GetApplicableEmulators(IEnumerable<IEmulator> emulators)
        {
            var results = new List<IEmulator>();
            if (emulators == null)
            {
                return results;
            }

            foreach (var emulator in emulators)
            {
                if (string.IsNullOrWhiteSpace(emulator?.ApplicationPath))
                {
                    continue;
                }

                if (System.IO.Path.GetFileName(emulator.ApplicationPath).Equals(dolphinExecutableName, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(emulator);
                }
            }

            return results;
        }

        /// <summary>
        /// Asks the executable for its own version by running it hidden with --version and parsing
        /// the captured lines. Returns null when the file is missing, the process cannot start, or
        /// no line matches.
        /// </summary>
        public override string GetCurrentVersion(string applicationPath)
        {
            if (string.IsNullOrWhiteSpace(applicationPath) || !System.IO.File.Exists(applicationPath))
            {
                return null;
            }

            // Output and error events arrive on thread-pool threads, so the lines go into a
            // concurrent queue. Blank lines are dropped and the rest are trimmed.
            var outputLines = new ConcurrentQueue<string>();
            var startInfo = new ProcessStartInfo
            {
                FileName = applicationPath,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var process = new Process();
            process.StartInfo = startInfo;
            process.EnableRaisingEvents = true;

            DataReceivedEventHandler outputHandler = (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    outputLines.Enqueue(e.Data.Trim());
                }
            };

            process.OutputDataReceived += outputHandler;
            process.ErrorDataReceived += outputHandler;

            try
            {
                process.Start();
                // Both streams are read asynchronously so that neither pipe fills up and blocks
                // the child. WaitForExit without a timeout also waits until the redirected streams
                // reach end of file, so the queue is complete once it returns.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                Root.Logging?.PublishIgnoredException(ex);
                return null;
            }
            finally
            {
                process.OutputDataReceived -= outputHandler;
                process.ErrorDataReceived -= outputHandler;
            }

            // The queue holds lines from both streams in arrival order, and the first line that
            // parses wins.
            return TryParseDolphinVersion(outputLines, out var version) ? version : null;
        }

        /// <summary>
        /// Returns the version token from the first line shaped like "Dolphin &lt;version&gt; ...".
        /// For example, "Dolphin 5.0-21088 beta" gives "5.0-21088". Once a line matches, no later
        /// line is tried, and the result is true only if the token is non-blank.
        /// </summary>
        private static bool TryParseDolphinVersion(IEnumerable<string> lines, out string version)
        {
            version = null;
            if (lines == null)
            {
                return false;
            }

            foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                var match = RegexLib.DolphinVersionLineRegex().Match(line);
                if (!match.Success)
                {
                    continue;
                }

                version = match.Groups["version"].Value.Trim();
                return !string.IsNullOrWhiteSpace(version);
            }

            return false;
        }

        /// <summary>
        /// Splits a version into runs of digits and runs of letters and drops every other
        /// character. "5.0-21088" gives ["5","0","21088"] and "2412a" gives ["2412","a"]. Returns
        /// null when the input is blank or contains no token.
        /// </summary>
        private static List<string> TokenizeVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }

            var matches = RegexLib.VersionTokenRegex().Matches(version.Trim());
            if (matches.Count == 0)
            {
                return null;
            }

            return matches.Select(m => m.Value).ToList();
        }

        /// <summary>
        /// Compares two tokens. Two numeric tokens compare as integers, a number ranks above
        /// letters, and two letter runs compare ignoring case. A digit run too long for int fails
        /// TryParse and is compared as if it were letters.
        /// </summary>
        private static int CompareVersionTokens(string left, string right)
        {
            var leftIsNumber = int.TryParse(left, out var leftNumber);
            var rightIsNumber = int.TryParse(right, out var rightNumber);

            if (leftIsNumber && rightIsNumber)
            {
                return leftNumber.CompareTo(rightNumber);
            }

            if (leftIsNumber != rightIsNumber)
            {
                return leftIsNumber ? 1 : -1;
            }

            return string.Compare(left, right, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Compares token by token. If one list runs out while all earlier tokens matched, the
        /// shorter version is older, so "5.0" &lt; "5.0-1". For "5.0-21088" against "2412", the
        /// first tokens compare 5 with 2412 and the result is negative. Throws ArgumentException
        /// when either side has no tokens; IsUpdateAvailable catches it.
        /// </summary>
        private static int CompareDolphinVersions(string leftVersion, string rightVersion)
        {
            var leftTokens = TokenizeVersion(leftVersion);
            var rightTokens = TokenizeVersion(rightVersion);

            if (leftTokens == null || rightTokens == null)
            {
                throw new ArgumentException("Unable to parse one or both Dolphin versions.");
            }

            var count = Math.Max(leftTokens.Count, rightTokens.Count);
            for (var i = 0; i < count; i++)
            {
                if (i >= leftTokens.Count)
                {
                    return -1;
                }

                if (i >= rightTokens.Count)
                {
                    return 1;
                }

                var cmp = CompareVersionTokens(leftTokens[i], rightTokens[i]);
                if (cmp != 0)
                {
                    return cmp;
                }
            }

            return 0;
        }

        /// <summary>
        /// Fetches the release JSON synchronously using a pooled HttpClient, which is returned to
        /// the pool in finally. Returns a single entry built from the Windows x64 artifact's URL
        /// and the release version. Returns null if the request, the parse or the artifact lookup
        /// fails.
        /// </summary>
        public override IEnumerable<EmulatorControllerVersion> GetInstallableVersions()
        {
            var client = HttpClientPool.GetClient();
            try
            {
                var json = client.GetStringAsync(downloadUrl).GetAwaiter().GetResult();
                var downloadResult = JsonSerializer.Deserialize<DownloadResults>(json);

                // Exact, case-sensitive match on the artifact system name; the first matching
                // release is taken.
                var release = downloadResult?.Releases?.FirstOrDefault(r => r.System == windowsArtifactSystem);
                if (release == null)
                {
                    return null;
                }

                return new[]
                {
                    new EmulatorControllerVersion(release.Url ?? string.Empty, downloadResult?.Version ?? string.Empty)
                };
            }
            catch (Exception ex)
            {
                Root.Logging?.PublishInfo("Failed to fetch Dolphin versions");
                Root.Logging?.PublishIgnoredException(ex);
                return null;
            }
            finally
            {
                HttpClientPool.ReturnToPool(client);
            }
        }

        public override EmulatorInstallResponse InstallEmulator(InstallEmulatorArgs args)
        {
            // The identifier is handed to DownloadRelease as its URL, so a supplied args.Version
            // must carry a download URL. Without one, the first entry from GetInstallableVersions
            // is used.
            var version = args.Version ?? GetInstallableVersions()?.FirstOrDefault()?.Identifier;
            if (string.IsNullOrWhiteSpace(version))
            {
                return new EmulatorInstallResponse("Couldn't determine which version of Dolphin to install!");
            }

            var downloadedRelease = DownloadRelease(
                version,
                (progress) => { args.ReportProgressAction?.Invoke("Downloading Dolphin...", null, progress); },
                args.ShouldCancelFunc,
                (ex) => { Root.Logging?.PublishIgnoredException(ex); });

            if (downloadedRelease == null)
            {
                return new EmulatorInstallResponse("Failed to download Dolphin!");
            }

            // Reinstalling over an existing emulator reuses its folder and that folder's parent.
            // Otherwise the install goes to Emulators/Dolphin under NamingHelper.RootFolder.
            var emulatorsFolder = GetEmulatorsFolder(args);
            var destinationFolder = GetDestinationFolder(args, emulatorsFolder);

            try
            {
                // A false result and an exception both produce an error response. In every case
                // the downloaded archive is deleted in finally.
                if (!ExtractReleaseToFolder(downloadedRelease, destinationFolder))
                {
                    return new EmulatorInstallResponse("Could not install Dolphin because the archive could not be extracted; perhaps it is corrupt or files are in use?");
                }

                // The portable marker makes the new install keep its User data beside the exe,
                // where BuildUserRoots and GetRetroAchievementsConfigPath then look for it.
                EnsurePortableFile(destinationFolder);
            }
            catch (Exception ex)
            {
                Root.Logging?.PublishIgnoredException(ex);
                return new EmulatorInstallResponse("Could not install Dolphin because the files could not be prepared; perhaps they are in use?");
            }
            finally
            {
                TryDeleteFile(downloadedRelease);
            }

            // For an existing record only its application path is updated; its platforms and game
            // assignments stay as they were.
            if (args.ExistingEmulator != null)
            {
                args.ExistingEmulator.ApplicationPath = FileHelper.GetRelativePath(System.IO.Path.Combine(destinationFolder, dolphinExecutableName));
                return new EmulatorInstallResponse(args.ExistingEmulator);
            }

            // Creates a new record with fixed launch settings. The command line starts Dolphin in
            // batch mode, fullscreen, with stop confirmation turned off, and -e precedes the game
            // path added at launch.
            var createdEmulator = new Unbroken.ValtaLor.Windows.Data.Emulator
            {
                Title = defaultInstallFolderName,
                ApplicationPath = FileHelper.GetRelativePath(System.IO.Path.Combine(destinationFolder, dolphinExecutableName)),
                CommandLine = "-b -C Dolphin.Interface.ConfirmStop=False -C Dolphin.Display.Fullscreen=True -e",
                NoQuotes = false,
                NoSpace = false,
                HideConsole = true,
                FileNameWithoutExtensionAndPath = false,
                AutoExtract = false,
                UseStartupScreen = true,
                DisableShutdownScreen = false,
                HideMouseCursorInGame = true,
                AggressiveWindowHiding = false,
                HideAllNonExclusiveFullscreenWindows = false,
                StartupLoadDelay = 5000,
                UsePauseScreen = true,
                SuspendProcessOnPause = true,
                ForcefulPauseScreenActivation = true,
                PauseAutoHotkeyScript = LocalDbEmulator.GetPauseAutoHotkeyScript(defaultInstallFolderName),
                ResumeAutoHotkeyScript = LocalDbEmulator.GetResumeAutoHotkeyScript(defaultInstallFolderName),
                ResetAutoHotkeyScript = LocalDbEmulator.GetResetAutoHotkeyScript(defaultInstallFolderName),
                SaveStateAutoHotkeyScript = LocalDbEmulator.GetSaveStateAutoHotkeyScript(defaultInstallFolderName),
                LoadStateAutoHotkeyScript = LocalDbEmulator.GetLoadStateAutoHotkeyScript(defaultInstallFolderName),
                SwapDiscsAutoHotkeyScript = LocalDbEmulator.GetSwapDiscsAutoHotkeyScript(defaultInstallFolderName),
                AutoHotkeyScript = LocalDbEmulator.GetAutoHotkeyScript(defaultInstallFolderName),
                ExitAutoHotkeyScript = LocalDbEmulator.GetExitAutoHotkeyScript(defaultInstallFolderName)
            };

            // Platforms and their command lines come from the local database record named
            // "Dolphin". Without that record the files stay installed, but an error response is
            // returned instead of an emulator.
            var dbEmulator = Unbroken.ValtaLor.LocalDb.GamesDb.GetEmulatorsByNameWithPlatformsAsync(defaultInstallFolderName).GetAwaiter().GetResult().FirstOrDefault();
            if (dbEmulator == null)
            {
                return new EmulatorInstallResponse("Installed Dolphin, but ValtaLor could not find the Dolphin emulator definition in the local database.");
            }

            var alreadyContainsPlatform = false;
            // Handles each database platform in two steps. The new record gets that platform, with
            // the last argument true only when GetDefaultEmulatorExistsForPlatform finds no
            // Dolphin default for it yet. Then every game on a matching local platform, matched by
            // ScrapeAs or Name, whose emulator id equals Guid.Empty's string is moved to the new
            // record, together with such additional applications.
            foreach (var dbPlatform in dbEmulator.Platforms ?? new List<Unbroken.ValtaLor.LocalDb.DbModels.DbEmulatorPlatform>())
            {
                // Ordinal, case-sensitive comparison. A match means the requested platform needs
                // no separate entry below.
                if (string.Equals(dbPlatform.Platform, args.Platform))
                {
                    alreadyContainsPlatform = true;
                }

                createdEmulator.Platforms.Add(new Unbroken.ValtaLor.Windows.Data.EmulatorPlatform(
                    createdEmulator.Id,
                    dbPlatform.Platform,
                    dbPlatform.CommandLine,
                    !Root.DataManager.GetDefaultEmulatorExistsForPlatform(defaultInstallFolderName, dbPlatform.Platform)
                ));

                var localPlatforms = Root.DataManager.Platforms.Values.Where(p => (p.ScrapeAs?.Equals(dbPlatform.Platform) ?? false) || (p.Name?.Equals(dbPlatform.Platform) ?? false));
                foreach (var localPlatform in localPlatforms)
                {
                    var games = Root.DataManager.Games.Values.Where(g => g.Platform.Equals(localPlatform.Name));
                    foreach (var game in games)
                    {
                        if (game.EmulatorId?.Equals(Guid.Empty.ToString()) ?? false)
                        {
                            game.EmulatorId = createdEmulator.Id;
                        }

                        if (game.AdditionalApplications != null)
                        {
                            foreach (var additionalApplication in game.AdditionalApplications.Where(a => a.EmulatorId?.Equals(Guid.Empty.ToString()) ?? false))
                            {
                                additionalApplication.EmulatorId = createdEmulator.Id;
                            }
                        }
                    }
                }
            }

            // A requested platform missing from the database record is added with an empty command
            // line.
            if (alreadyContainsPlatform || string.IsNullOrWhiteSpace(args.Platform))
            {
                return new EmulatorInstallResponse(createdEmulator);
            }

            createdEmulator.Platforms.Add(new Unbroken.ValtaLor.Windows.Data.EmulatorPlatform(
                createdEmulator.Id,
                args.Platform,
                string.Empty,
                !Root.DataManager.GetDefaultEmulatorExistsForPlatform(defaultInstallFolderName, args.Platform)
            ));

            return new EmulatorInstallResponse(createdEmulator);
        }

        /// <summary>
        /// Returns the parent of the existing emulator's folder, so
        /// Emulators/Dolphin-beta/Dolphin.exe gives Emulators. Falls back to Emulators under
        /// NamingHelper.RootFolder when there is no existing path or no parent.
        /// </summary>
        private static string GetEmulatorsFolder(InstallEmulatorArgs args)
        {
            var existingAppPath = args?.ExistingEmulator?.ApplicationPath;
            if (string.IsNullOrWhiteSpace(existingAppPath))
            {
                return System.IO.Path.Combine(NamingHelper.RootFolder, "Emulators");
            }

            var existingDirectory = System.IO.Path.GetDirectoryName(existingAppPath);
            if (string.IsNullOrWhiteSpace(existingDirectory))
            {
                return System.IO.Path.Combine(NamingHelper.RootFolder, "Emulators");
            }

            var parentDirectory = System.IO.Path.GetDirectoryName(existingDirectory);
            if (!string.IsNullOrWhiteSpace(parentDirectory))
            {
                return parentDirectory;
            }

            return System.IO.Path.Combine(NamingHelper.RootFolder, "Emulators");
        }

        /// <summary>
        /// Keeps the existing folder name, Dolphin-beta in that example, so that an update
        /// overwrites in place; otherwise uses "Dolphin".
        /// </summary>
        private static string GetDestinationFolder(InstallEmulatorArgs args, string emulatorsFolder)
        {
            var folderName = defaultInstallFolderName;
            var existingAppPath = args?.ExistingEmulator?.ApplicationPath;

            if (!string.IsNullOrWhiteSpace(existingAppPath))
            {
                folderName = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(existingAppPath));
            }

            if (string.IsNullOrWhiteSpace(folderName))
            {
                folderName = defaultInstallFolderName;
            }

            return System.IO.Path.Combine(emulatorsFolder, folderName);
        }

        /// <summary>
        /// Extracts to a throwaway temp folder and copies the folder holding Dolphin.exe over the
        /// destination. Same-named files are overwritten and other files are kept. Reports whether
        /// Dolphin.exe ended up in the destination. The temp folder is deleted whether or not this
        /// succeeds, and exceptions propagate to InstallEmulator.
        /// </summary>
        private static bool ExtractReleaseToFolder(string archivePath, string destinationFolder)
        {
            var extractionFolder = Paths.GetTempFilePath();
            try
            {
                System.IO.Directory.CreateDirectory(extractionFolder);

                if (!SevenZip.Extract(archivePath, extractionFolder))
                {
                    return false;
                }

                var rootFolder = FindExtractedDolphinRootFolder(extractionFolder);
                if (string.IsNullOrWhiteSpace(rootFolder))
                {
                    Root.Logging?.PublishInfo("Failed to locate Dolphin.exe after extracting the Dolphin archive.");
                    return false;
                }

                System.IO.Directory.CreateDirectory(destinationFolder);
                CopyDirectoryContents(rootFolder, destinationFolder);

                // Success is judged by the executable being present after the copy, not by the
                // copy calls alone.
                return System.IO.File.Exists(System.IO.Path.Combine(destinationFolder, dolphinExecutableName));
            }
            finally
            {
                TryDeleteDirectory(extractionFolder);
            }
        }

        /// <summary>
        /// Archives may wrap the build in a top-level folder, so the first Dolphin.exe found at any
        /// depth marks the root. Returns null when there is none.
        /// </summary>
        private static string FindExtractedDolphinRootFolder(string extractionFolder)
        {
            var dolphinExe = System.IO.Directory.EnumerateFiles(extractionFolder, dolphinExecutableName, System.IO.SearchOption.AllDirectories)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(dolphinExe))
            {
                return System.IO.Path.GetDirectoryName(dolphinExe);
            }

            return null;
        }

        /// <summary>
        /// Creates every subfolder first, including empty ones, then copies each file to the same
        /// relative path, overwriting existing files.
        /// </summary>
        private static void CopyDirectoryContents(string sourceFolder, string destinationFolder)
        {
            foreach (var directory in System.IO.Directory.EnumerateDirectories(sourceFolder, "*", System.IO.SearchOption.AllDirectories))
            {
                var relativeDirectory = System.IO.Path.GetRelativePath(sourceFolder, directory);
                var destinationDirectory = System.IO.Path.Combine(destinationFolder, relativeDirectory);
                System.IO.Directory.CreateDirectory(destinationDirectory);
            }

            foreach (var file in System.IO.Directory.EnumerateFiles(sourceFolder, "*", System.IO.SearchOption.AllDirectories))
            {
                var relativeFile = System.IO.Path.GetRelativePath(sourceFolder, file);
                var destinationFile = System.IO.Path.Combine(destinationFolder, relativeFile);
                var destinationDirectory = System.IO.Path.GetDirectoryName(destinationFile);
                if (!string.IsNullOrWhiteSpace(destinationDirectory))
                {
                    System.IO.Directory.CreateDirectory(destinationDirectory);
                }

                System.IO.File.Copy(file, destinationFile, true);
            }
        }

        /// <summary>
        /// Creates the marker only if it is missing; an existing file and its content are left as
        /// they are.
        /// </summary>
        private static void EnsurePortableFile(string destinationFolder)
        {
            var portableFilePath = System.IO.Path.Combine(destinationFolder, portableFileName);
            if (!System.IO.File.Exists(portableFilePath))
            {
                using var _ = System.IO.File.Create(portableFilePath);
            }
        }

        /// <summary>
        /// Best-effort cleanup: failures are logged as ignored and never thrown.
        /// </summary>
        private static void TryDeleteFile(string filePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath) && System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                Root.Logging?.PublishIgnoredException(ex);
            }
        }

        /// <summary>
        /// Deletes recursively; like TryDeleteFile, it logs failures instead of throwing them.
        /// </summary>
        private static void TryDeleteDirectory(string directoryPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(directoryPath) && System.IO.Directory.Exists(directoryPath))
                {
                    System.IO.Directory.Delete(directoryPath, true);
                }
            }
            catch (Exception ex)
            {
                Root.Logging?.PublishIgnoredException(ex);
            }
        }

        /// <summary>
        /// Only the exact names "Nintendo GameCube" and "Nintendo Wii" match, in any letter case.
        /// The same flag is passed for both response values.
        /// </summary>
        public override EmulatorSupportResponse IsPlatformSupported(string platform)
        {
            var isSupported = string.Equals(platform, "nintendo gamecube", StringComparison.InvariantCultureIgnoreCase)
                              || string.Equals(platform, "nintendo wii", StringComparison.InvariantCultureIgnoreCase);

            return new EmulatorSupportResponse(isSupported, isSupported);
        }

        /// <summary>
        /// True if portable.txt exists directly in the folder. Any error, such as a missing folder,
        /// counts as not portable.
        /// </summary>
        private static bool IsPortable(string rootFolder)
        {
            try
            {
                return System.IO.Directory.GetFiles(FileHelper.GetFullPath(rootFolder), portableFileName).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports an update whenever the answer is unknown: no path, no available version, or an
        /// unreadable installed version all return true. Otherwise the installed version is
        /// compared with the available label; for example, installed "2409" against latest "2412"
        /// gives true. If a version cannot be parsed, the base implementation decides.
        /// </summary>
        public override bool IsUpdateAvailable(string emulatorAppPath, out EmulatorControllerVersion version)
        {
            version = GetInstallableVersions()?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(emulatorAppPath) || (version == null))
            {
                return true;
            }

            var currentVersion = GetCurrentVersion(emulatorAppPath);
            if (string.IsNullOrWhiteSpace(currentVersion))
            {
                return true;
            }

            try
            {
                // A negative result means the installed build is older; equal or newer builds
                // report no update.
                return CompareDolphinVersions(currentVersion, version.Label) < 0;
            }
            catch (Exception ex)
            {
                Root.Logging?.PublishWarning($"Failed to compare Dolphin versions. Installed: {currentVersion}, latest: {version.Label}.");
                Root.Logging?.PublishIgnoredException(ex);
                return base.IsUpdateAvailable(emulatorAppPath, out version);
            }
        }

        /// <summary>
        /// When credentials are supplied, it writes them on every launch, passing true and the
        /// emulator's hardcore flag, which defaults to true when unavailable. A failed write is
        /// logged and returned as failure. Without credentials nothing is written and success is
        /// returned.
        /// </summary>
        public override PrepareForLaunchResponse PrepareEmulatorForLaunch(PrepareForLaunchArgs args)
        {
            if (args != null && args.RetroAchievementCredentials.HasValue)
            {
                var response = InjectRetroAchievementsCredentials(
                    new InjectRetroAchievementsCredentialsArgs(
                        args.EmulatorBeingLaunched?.ApplicationPath,
                        args.RetroAchievementCredentials.Value.Username,
                        args.RetroAchievementCredentials.Value.Token,
                        true,
                        args.EmulatorBeingLaunched?.EnableHardcoreAchievements ?? true));

                if (!response.WasSuccess)
                {
                    Root.Logging?.PublishWarning("Dolphin Emulator failed to prepare for launch!: " + (response.Message ?? "No reason given!"));
                }

                return new PrepareForLaunchResponse(response.WasSuccess, response.Message);
            }

            return new PrepareForLaunchResponse(true);
        }

        /// <summary>
        /// The first response value is always true. The second is settings.IsEnabled when the
        /// config exists and parses, and false on every failure path. A missing Achievements
        /// section yields null settings and a warning.
        /// </summary>
        public override RetroAchievementSupportResponse SupportsRetroAchievements(string emulatorApplicationPath)
        {
            if (string.IsNullOrWhiteSpace(emulatorApplicationPath))
            {
                return new RetroAchievementSupportResponse(true, false);
            }

            var rootFolder = System.IO.Path.GetDirectoryName(emulatorApplicationPath);
            if (string.IsNullOrWhiteSpace(rootFolder))
            {
                return new RetroAchievementSupportResponse(true, false);
            }

            try
            {
                var configPath = GetRetroAchievementsConfigPath(rootFolder);
                if (!System.IO.File.Exists(configPath))
                {
                    return new RetroAchievementSupportResponse(true, false);
                }

                // The file is read in full before parsing, so a config that is locked for reading
                // lands in the catch below.
                var fileLines = System.IO.File.ReadAllLines(configPath).ToList();
                var settings = ReadRetroAchievementsSettings(fileLines);
                if (settings == null)
                {
                    Root.Logging?.PublishWarning("Dolphin RetroAchievements configuration could not be parsed: " + configPath);
                    return new RetroAchievementSupportResponse(true, false);
                }

                return new RetroAchievementSupportResponse(true, settings.IsEnabled, settings.IsHardcore, settings.Username, settings.Token);
            }
            catch (Exception ex)
            {
                Root.Logging?.PublishWarning("Failed to inspect Dolphin RetroAchievements configuration: " + ex.Message);
                Root.Logging?.PublishIgnoredException(ex);
                return new RetroAchievementSupportResponse(true, false);
            }
        }

        /// <summary>
        /// Reads RetroAchievements.ini, or starts from the default lines if it is absent. Upserts
        /// Enabled, HardcoreEnabled (only when given), Username and ApiToken in the Achievements
        /// section, then writes the file back through a temp file. Other keys and sections keep
        /// their text and order.
        /// </summary>
        public override PluginResponse InjectRetroAchievementsCredentials(InjectRetroAchievementsCredentialsArgs args)
        {
            if (string.IsNullOrWhiteSpace(args?.EmulatorApplicationPath))
            {
                return new PluginResponse(false, "Emulator application path empty!");
            }

            var rootFolder = System.IO.Path.GetDirectoryName(args.EmulatorApplicationPath);
            if (string.IsNullOrWhiteSpace(rootFolder))
            {
                return new PluginResponse(false, "Emulator application path empty!");
            }

            try
            {
                var configPath = GetRetroAchievementsConfigPath(rootFolder);
                // A missing file is not an error here; the default template is written in its
                // place.
                var fileLines = System.IO.File.Exists(configPath)
                    ? System.IO.File.ReadAllLines(configPath).ToList()
                    : GetDefaultRetroAchievementsConfigLines();

                // A null IsEnabled counts as enabled. bool.ToString writes "True" or "False",
                // which ParseIniBoolean reads back ignoring case.
                UpsertIniValue(fileLines, retroAchievementsSectionName, "Enabled", (args.IsEnabled ?? true).ToString());

                if (args.HardcoreEnabled.HasValue)
                {
                    UpsertIniValue(fileLines, retroAchievementsSectionName, "HardcoreEnabled", args.HardcoreEnabled.Value.ToString());
                }

                // A null username or token is written as an empty value, so the key still exists
                // with nothing after "= ".
                UpsertIniValue(fileLines, retroAchievementsSectionName, "Username", args.Username ?? string.Empty);
                UpsertIniValue(fileLines, retroAchievementsSectionName, "ApiToken", args.Token ?? string.Empty);

                WriteAllLinesSafely(configPath, fileLines);

                return new PluginResponse(true);
            }
            catch (Exception ex)
            {
                Root.Logging?.PublishWarning("Failed to update Dolphin RetroAchievements configuration: " + ex.Message);
                Root.Logging?.PublishIgnoredException(ex);
                return new PluginResponse(false, "Failed to update Dolphin RetroAchievements configuration: " + ex.Message);
            }
        }

        /// <summary>
        /// A portable install keeps its config under its own User\Config folder; otherwise it is
        /// read from the user's Documents folder, wherever that is, as the save scan does.
        /// </summary>
        private static string GetRetroAchievementsConfigPath(string rootFolder)
        {
            if (IsPortable(rootFolder))
            {
                return System.IO.Path.Combine(rootFolder, "User", "Config", "RetroAchievements.ini");
            }

            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Dolphin Emulator",
                "Config",
                "RetroAchievements.ini");
        }

        /// <summary>
        /// Template used when the file is missing. The upserts then overwrite its Enabled, Username
        /// and ApiToken lines, and HardcoreEnabled if a value is given.
        /// </summary>
        private static List<string> GetDefaultRetroAchievementsConfigLines()
        {
            return new List<string>
            {
                "[Achievements]",
                "DiscordPresenceEnabled = False",
                "Enabled = False",
                "EncoreEnabled = False",
                "HardcoreEnabled = True",
                "ProgressEnabled = False",
                "SpectatorEnabled = False",
                "UnofficialEnabled = False",
                "Username = ",
                "ApiToken = "
            };
        }

        /// <summary>
        /// Reads only the first Achievements section. Unknown keys and comment lines are skipped,
        /// and a repeated key keeps its last value.
        /// </summary>
        private static RetroAchievementsSettings ReadRetroAchievementsSettings(IReadOnlyList<string> fileLines)
        {
            var settings = new RetroAchievementsSettings();
            if (!TryGetIniSectionBounds(fileLines, retroAchievementsSectionName, out var sectionStart, out var sectionEndExclusive))
            {
                return null;
            }

            for (var index = sectionStart + 1; index < sectionEndExclusive; index++)
            {
                if (!TryParseIniKeyValue(fileLines[index], out var key, out var value))
                {
                    continue;
                }

                if (string.Equals(key, "Enabled", StringComparison.OrdinalIgnoreCase))
                {
                    settings.IsEnabled = ParseIniBoolean(value);
                }
                else if (string.Equals(key, "HardcoreEnabled", StringComparison.OrdinalIgnoreCase))
                {
                    settings.IsHardcore = ParseIniBoolean(value);
                }
                else if (string.Equals(key, "Username", StringComparison.OrdinalIgnoreCase))
                {
                    settings.Username = value;
                }
                else if (string.Equals(key, "ApiToken", StringComparison.OrdinalIgnoreCase))
                {
                    settings.Token = value;
                }
            }

            return settings;
        }

        /// <summary>
        /// Finds the first line that equals [sectionName] after trimming, ignoring case. startIndex
        /// is the header's own index. The end is the next line that starts with '[' and ends with
        /// ']', or the list count if there is none. For example, section A in ["[A]","x=1","[B]"]
        /// gives 0 and 2.
        /// </summary>
        private static bool TryGetIniSectionBounds(IReadOnlyList<string> lines, string sectionName, out int startIndex, out int endIndexExclusive)
        {
            startIndex = -1;
            endIndexExclusive = -1;

            if (lines == null || string.IsNullOrWhiteSpace(sectionName))
            {
                return false;
            }

            var sectionHeader = "[" + sectionName + "]";
            for (var index = 0; index < lines.Count; index++)
            {
                // Lines are trimmed before comparing, so indented headers still count.
                if (!string.Equals(lines[index].Trim(), sectionHeader, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                startIndex = index;
                endIndexExclusive = lines.Count;

                for (var scan = index + 1; scan < lines.Count; scan++)
                {
                    var trimmed = lines[scan].Trim();
                    // Any bracketed line ends the section, including a later header with the same
                    // name.
                    if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
                    {
                        endIndexExclusive = scan;
                        break;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Splits on the first '=' after trimming, so "Key = a=b" gives key "Key" and value "a=b".
        /// Fails for blank lines, lines starting with ';' or '#', and lines with no '=' or with '='
        /// as the first character.
        /// </summary>
        private static bool TryParseIniKeyValue(string line, out string key, out string value)
        {
            key = null;
            value = null;

            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            var trimmed = line.Trim();
            if (trimmed.StartsWith(";", StringComparison.Ordinal) || trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                return false;
            }

            var separatorIndex = trimmed.IndexOf('=');
            if (separatorIndex <= 0)
            {
                return false;
            }

            key = trimmed.Substring(0, separatorIndex).Trim();
            value = trimmed.Substring(separatorIndex + 1).Trim();
            return !string.IsNullOrWhiteSpace(key);
        }

        /// <summary>
        /// Only "true", in any case, is true; null, "1" and "yes" are all false.
        /// </summary>
        private static bool ParseIniBoolean(string value)
        {
            return value?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false;
        }

        /// <summary>
        /// Replaces the first line in the section whose key matches, ignoring case, with "key =
        /// value". If no line matches, it inserts the new line at the section's end. A missing
        /// section is appended to the list, preceded by a blank line when the last line is not
        /// blank.
        /// </summary>
        private static void UpsertIniValue(List<string> lines, string sectionName, string key, string value)
        {
            if (!TryGetIniSectionBounds(lines, sectionName, out var sectionStart, out var sectionEndExclusive))
            {
                if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[lines.Count - 1]))
                {
                    lines.Add(string.Empty);
                }

                lines.Add("[" + sectionName + "]");
                sectionStart = lines.Count - 1;
                sectionEndExclusive = lines.Count;
            }

            var newLine = key + " = " + value;
            for (var index = sectionStart + 1; index < sectionEndExclusive; index++)
            {
                if (!TryParseIniKeyValue(lines[index], out var existingKey, out _))
                {
                    continue;
                }

                if (!string.Equals(existingKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                lines[index] = newLine;
                return;
            }

            // The end index is the next header's index, so a new key lands after the section's
            // last line and before the next header. In ["[A]","x=1","[B]"], a new key for A goes
            // to index 2.
            lines.Insert(sectionEndExclusive, newLine);
        }

        /// <summary>
        /// Writes to path + ".tmp" and then swaps that file in, so a failed write leaves the
        /// previous file as it was. The config folder is created if it is missing.
        /// </summary>
        private static void WriteAllLinesSafely(string path, IEnumerable<string> lines)
        {
            var directory = System.IO.Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("Could not determine the configuration directory.");
            }

            System.IO.Directory.CreateDirectory(directory);
            var tempPath = path + ".tmp";
            System.IO.File.WriteAllLines(tempPath, lines);

            if (System.IO.File.Exists(path))
            {
                // File.Replace requires the target to exist, hence the branch; either call
                // consumes the temp file.
                System.IO.File.Replace(tempPath, path, null, true);
            }
            else
            {
                System.IO.File.Move(tempPath, path);
            }
        }

        public override bool SupportsSaveManagement() => true;

        /// <summary>
        /// Offers eleven slots: -1 labelled "Auto" and 0 to 9 by their numbers. These are the slot
        /// numbers that GetSaveStates parses from file names and RestoreSaveState writes back.
        /// </summary>
        public override IReadOnlyDictionary<int, string> GetPotentialSaveSlots()
        {
            var dictionary = new Dictionary<int, string>();
            for (var i = -1; i < 10; i++)
            {
                dictionary[i] = i < 0 ? "Auto" : i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return dictionary;
        }

        /// <summary>
        /// Builds the scan contexts and resolves the Dolphin user roots once. For each context it
        /// derives a disc id, either from a WAD's title id or from the disc image. Disc images add
        /// GameCube or Wii saves by platform, and any context with a disc id also adds save states.
        /// Results are deduplicated by file location across all contexts, so the first context to
        /// find a save owns it.
        /// </summary>
        public override GetSavesResponse GetSaves(GetSavesArgs args)
        {
            if (args?.Emulator == null)
            {
                return new GetSavesResponse(Array.Empty<GameSaveBase>());
            }

            var contexts = BuildSaveContexts(args);
            if (contexts.Count == 0)
            {
                return new GetSavesResponse(Array.Empty<GameSaveBase>());
            }

            var emulator = args.Emulator;
            var roots = BuildUserRoots(emulator);
            var results = new List<GameSaveBase>();
            // Shared across contexts and save kinds. Null locations all map to the empty key, so
            // only one such entry survives.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var context in contexts)
            {
                var romPath = context.GetRomPath();
                if (string.IsNullOrWhiteSpace(romPath))
                {
                    continue;
                }

                // WAD files are installed titles, so their saves are found by the full
                // 16-character title id rather than by a disc id.
                var isWad = string.Equals(System.IO.Path.GetExtension(romPath), ".wad", StringComparison.OrdinalIgnoreCase);
                string discId = null;

                if (isWad)
                {
                    // Checks the cache before reading the WAD. A null key, which means the file is
                    // missing, disables caching for this call.
                    var wadCacheKey = GetDiscCacheKey(romPath, emulator);
                    string wadTitleId = null;
                    if (!string.IsNullOrWhiteSpace(wadCacheKey))
                    {
                        wadTitleIdCache.TryGetValue(wadCacheKey, out wadTitleId);
                    }

                    if (string.IsNullOrWhiteSpace(wadTitleId))
                    {
                        wadTitleId = WadReader.GetTitleIdFromWad(romPath);
                        if (!string.IsNullOrWhiteSpace(wadTitleId) && !string.IsNullOrWhiteSpace(wadCacheKey))
                        {
                            // Only non-blank ids are cached, so a WAD that failed to read is read
                            // again next time.
                            wadTitleIdCache[wadCacheKey] = wadTitleId;
                        }
                    }

                    // Title ids of any other length are ignored, so no WAD saves or states are
                    // listed for them.
                    if (!string.IsNullOrWhiteSpace(wadTitleId) && wadTitleId.Length == 16)
                    {
                        foreach (var wadSave in GetWadSaves(roots, context, wadTitleId, emulator))
                        {
                            if (seenPaths.Add(wadSave.FileLocation ?? string.Empty))
                            {
                                results.Add(wadSave);
                            }
                        }

                        // Turns the low 8 hex characters back into 4 ASCII bytes to get a disc id
                        // for save states. For example, the low part "41424344" gives bytes 41 42
                        // 43 44 and the id "ABCD". If the bytes are not letters or digits,
                        // normalization fails and only a warning is logged.
                        try
                        {
                            var lowTitleIdPart = wadTitleId.Substring(8, 8);
                            var lowIdBytes = new byte[4];
                            for (var i = 0; i < 4; i++)
                            {
                                // Convert.ToByte with base 16 throws on non-hex text, and the
                                // catch below logs that.
                                lowIdBytes[i] = Convert.ToByte(lowTitleIdPart.Substring(i * 2, 2), 16);
                            }

                            if (TryNormalizeDiscId(Encoding.ASCII.GetString(lowIdBytes), out var extracted))
                            {
                                discId = extracted;
                            }
                            else
                            {
                                var hexFallback = Convert.ToHexString(lowIdBytes);
                                Root.Logging?.PublishWarning($"[DolphinPlugin] Ignoring invalid Disc ID bytes '{hexFallback}' derived from WAD '{romPath}'.");
                            }
                        }
                        catch (Exception ex)
                        {
                            Root.Logging?.PublishIgnoredException(ex);
                        }
                    }
                }
                else
                {
                    // Without a disc id neither saves nor states can be located, so the context is
                    // skipped.
                    if (!TryGetDiscId(romPath, emulator, out discId))
                    {
                        Root.Logging?.PublishWarning($"[DolphinPlugin] Failed to detect Disc ID for '{romPath}'. Verify that the file is valid and DolphinTool.exe is present.");
                        continue;
                    }

                    // An Unknown platform still gets save states below, because the disc id is
                    // known; only the memory card and Wii data scans are skipped.
                    var platformType = GetPlatformType(context.Game, romPath);
                    if (platformType == DolphinPlatformType.Unknown)
                    {
                        Root.Logging?.PublishWarning($"[DolphinPlugin] Unknown platform type for '{romPath}' (Extension: {System.IO.Path.GetExtension(romPath)}). Ensure the Platform is set to 'Nintendo GameCube' or 'Nintendo Wii'.");
                    }

                    if (platformType == DolphinPlatformType.GameCube)
                    {
                        foreach (var save in GetGameCubeSaves(roots, context, discId, emulator))
                        {
                            if (seenPaths.Add(save.FileLocation ?? string.Empty))
                            {
                                results.Add(save);
                            }
                        }
                    }
                    else if (platformType == DolphinPlatformType.Wii)
                    {
                        foreach (var save in GetWiiSaves(roots, context, discId, emulator))
                        {
                            if (seenPaths.Add(save.FileLocation ?? string.Empty))
                            {
                                results.Add(save);
                            }
                        }
                    }
                }

                // Covers both WADs and discs. For a WAD it depends on the conversion above having
                // succeeded.
                if (!string.IsNullOrWhiteSpace(discId))
                {
                    foreach (var state in GetSaveStates(roots, context, discId, emulator))
                    {
                        if (seenPaths.Add(state.FileLocation ?? string.Empty))
                        {
                            results.Add(state);
                        }
                    }
                }
            }

            return new GetSavesResponse(results);
        }

        /// <summary>
        /// Restores a backed-up save into Dolphin's folders. Save states are handled first on any
        /// platform, then Wii saves, and everything else is treated as GameCube. Any exception
        /// becomes a generic restore error.
        /// </summary>
        public override AddSaveResponse AddSaveFile(AddSaveArgs args)
        {
            if (args?.SaveToAdd == null)
            {
                return new AddSaveResponse("The save file doesn't exist!");
            }

            if (!TryResolveContext(args.SaveToAdd, out var game, out var additionalApplication, out var emulator))
            {
                return new AddSaveResponse("Can't get emulator record for game/app in question!");
            }

            // Same precedence as GetEffectiveScanPath: the application's own path if it is set,
            // otherwise the game's.
            var romPath = additionalApplication?.ApplicationPath;
            if (string.IsNullOrWhiteSpace(romPath))
            {
                romPath = game?.ApplicationPath;
            }

            if (string.IsNullOrWhiteSpace(romPath))
            {
                return new AddSaveResponse("No Game/App application path found!");
            }

            var platformType = GetPlatformType(game, romPath);
            if (platformType == DolphinPlatformType.Unknown)
            {
                return new AddSaveResponse("Unsupported platform for Dolphin save management!");
            }

            // The roots include only folders that already exist. A restore with no GC, Wii/title
            // or StateSaves folder therefore fails with a placement message.
            var roots = BuildUserRoots(emulator);

            string discId = null;

            try
            {
                if (args.SaveToAdd is Unbroken.ValtaLor.Plugins.Data.GameSaveState gameSaveState)
                {
                    if (!TryGetDiscId(romPath, emulator, out discId))
                    {
                        return new AddSaveResponse("Couldn't determine save identifier for this game!");
                    }

                    return RestoreSaveState(gameSaveState, emulator, discId, roots);
                }

                // Wii restores work out their own ids, from the group id or from the ROM, inside
                // GetWiiRestoreTargets.
                if (platformType == DolphinPlatformType.Wii)
                {
                    return RestoreWiiSave(args.SaveToAdd, emulator, romPath, roots);
                }

                if (!TryGetDiscId(romPath, emulator, out discId))
                {
                    return new AddSaveResponse("Couldn't determine save identifier for this game!");
                }

                return RestoreGameCubeSave(args.SaveToAdd, emulator, discId, roots);
            }
            catch
            {
                return new AddSaveResponse(Unbroken.ValtaLor.Properties.Strings.ErrorValtaLorIsUnableToRestoreSave);
            }
        }

        /// <summary>
        /// Deletes whatever FileLocation names: a folder recursively, as for Wii data, or a single
        /// file. A path that is neither, including null, is reported as not found. Errors are
        /// logged and returned as failure.
        /// </summary>
        public override PluginResponse RemoveSave(GameSaveBase save)
        {
            if (save == null)
            {
                return new PluginResponse(false, "Invalid save.");
            }

            try
            {
                if (System.IO.Directory.Exists(save.FileLocation))
                {
                    Root.Logging?.PublishInfo("Dolphin deleting save folder: " + save.FileLocation);
                    System.IO.Directory.Delete(save.FileLocation, true);
                    return new PluginResponse(true);
                }

                if (System.IO.File.Exists(save.FileLocation))
                {
                    Root.Logging?.PublishInfo("Dolphin deleting save file: " + save.FileLocation);
                    System.IO.File.Delete(save.FileLocation);
                    return new PluginResponse(true);
                }

                return new PluginResponse(false, "Save file not found.");
            }
            catch (Exception ex)
            {
                Root.Logging?.PublishError("Dolphin delete save failed: " + ex.Message);
                return new PluginResponse(false, "Failed to delete save file.");
            }
        }

        /// <summary>
        /// Collects additional applications first, then games, using one shared id set so each id
        /// is scanned once. An application is kept only if its parent game exists and
        /// ShouldScanAdditionalApplication passes. Games are not filtered here by emulator or media
        /// type.
        /// </summary>
        private static List<SaveContext> BuildSaveContexts(GetSavesArgs args)
        {
            var contexts = new List<SaveContext>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (args.AdditionalApplications != null)
            {
                foreach (var additional in args.AdditionalApplications)
                {
                    if (additional == null || seenIds.Contains(additional.Id))
                    {
                        continue;
                    }

                    // The id is marked as seen before the checks, so a rejected application is not
                    // considered again.
                    seenIds.Add(additional.Id);
                    var parentGame = Unbroken.ValtaLor.Plugins.PluginHelper.DataManager.GetGameById(additional.GameId);
                    if (parentGame == null)
                    {
                        continue;
                    }

                    if (!ShouldScanAdditionalApplication(parentGame, additional))
                    {
                        continue;
                    }

                    contexts.Add(new SaveContext(parentGame, additional));
                }
            }

            if (args.Games != null)
            {
                foreach (var game in args.Games)
                {
                    // A null game id is tracked as the empty string, so only the first game
                    // without an id is scanned.
                    if (game == null || !seenIds.Add(game.Id ?? string.Empty))
                    {
                        continue;
                    }

                    contexts.Add(new SaveContext(game, null));
                }
            }

            return contexts;
        }

        private static string GetEffectiveScanPath(IGame game, IAdditionalApplication additionalApplication)
        {
            if (!string.IsNullOrWhiteSpace(additionalApplication?.ApplicationPath))
            {
                return additionalApplication.ApplicationPath;
            }

            return game?.ApplicationPath;
        }

        /// <summary>
        /// An application is scanned only if three things hold. It runs through an emulator, it
        /// points to a supported local media file, and that emulator is Dolphin, either its own or,
        /// when its own is unassigned, the parent game's.
        /// </summary>
        private static bool ShouldScanAdditionalApplication(IGame game, IAdditionalApplication additionalApplication)
        {
            if (game == null || additionalApplication == null)
            {
                return false;
            }

            if (!additionalApplication.UseEmulator)
            {
                return false;
            }

            var appPath = GetEffectiveScanPath(game, additionalApplication);
            if (!IsSupportedMediaPath(appPath))
            {
                return false;
            }

            return IsDolphinEmulator(additionalApplication.EmulatorId) ||
                   (IsUnassignedEmulatorId(additionalApplication.EmulatorId) && IsDolphinEmulator(game.EmulatorId));
        }

        /// <summary>
        /// Rejects URLs, meaning anything containing "://", and paths whose extension is missing or
        /// not in supportedMediaExtensions. A malformed path counts as unsupported.
        /// </summary>
        private static bool IsSupportedMediaPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            if (path.Contains("://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                var extension = System.IO.Path.GetExtension(path);
                return !string.IsNullOrWhiteSpace(extension) && supportedMediaExtensions.Contains(extension);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An emulator counts as Dolphin when its record's executable file name is Dolphin.exe.
        /// Unassigned ids, unknown ids and lookup errors all give false.
        /// </summary>
        private static bool IsDolphinEmulator(string emulatorId)
        {
            if (string.IsNullOrEmpty(emulatorId) || IsUnassignedEmulatorId(emulatorId))
            {
                return false;
            }

            try
            {
                var emulator = Unbroken.ValtaLor.Plugins.PluginHelper.DataManager.GetEmulatorById(emulatorId);
                if (emulator == null || string.IsNullOrWhiteSpace(emulator.ApplicationPath))
                {
                    return false;
                }

                return string.Equals(System.IO.Path.GetFileName(emulator.ApplicationPath), dolphinExecutableName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Blank ids and Guid.Empty's string both count as unassigned.
        /// </summary>
        private static bool IsUnassignedEmulatorId(string emulatorId)
        {
            return string.IsNullOrWhiteSpace(emulatorId) ||
                   emulatorId.Equals(Guid.Empty.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects the GC, Wii/title and StateSaves subfolders that exist in each candidate user
        /// folder. Missing ones are left out rather than created.
        /// </summary>
        private static DolphinUserDataRoots BuildUserRoots(IEmulator emulator)
        {
            var roots = new DolphinUserDataRoots();

            var potentialUserDirs = GetPotentialUserDirectories(emulator?.ApplicationPath);
            foreach (var userDir in potentialUserDirs)
            {
                if (string.IsNullOrWhiteSpace(userDir))
                {
                    continue;
                }

                var gcRoot = System.IO.Path.Combine(userDir, "GC");
                if (System.IO.Directory.Exists(gcRoot))
                {
                    roots.GameCubeRoots.Add(gcRoot);
                }

                var wiiRoot = System.IO.Path.Combine(userDir, "Wii", "title");
                if (System.IO.Directory.Exists(wiiRoot))
                {
                    roots.WiiRoots.Add(wiiRoot);
                }

                var stateRoot = System.IO.Path.Combine(userDir, "StateSaves");
                if (System.IO.Directory.Exists(stateRoot))
                {
                    roots.StateRoots.Add(stateRoot);
                }
            }

            return roots;
        }

        /// <summary>
        /// Returns candidate Dolphin user folders in priority order. First comes the User folder
        /// beside the emulator executable, if both exist. Then comes Documents/Dolphin Emulator, if
        /// it exists and is not already listed. Both can be returned, so saves are searched in
        /// each.
        /// </summary>
        private static IEnumerable<string> GetPotentialUserDirectories(string emulatorApplicationPath)
        {
            var results = new List<string>();
            if (!string.IsNullOrWhiteSpace(emulatorApplicationPath))
            {
                try
                {
                    var fullPath = FileHelper.GetFullPath(emulatorApplicationPath);
                    if (System.IO.File.Exists(fullPath))
                    {
                        var emulatorDir = System.IO.Path.GetDirectoryName(fullPath);
                        var portableUserDir = System.IO.Path.Combine(emulatorDir, "User");
                        if (System.IO.Directory.Exists(portableUserDir))
                        {
                            results.Add(portableUserDir);
                        }
                    }
                }
                catch
                {
                    // Ignore and fall back to the user's Documents directory.
                }
            }

            // The Documents folder is added for any install type; a path that equals the portable
            // one is skipped.
            var documentsDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Dolphin Emulator");
            if (System.IO.Directory.Exists(documentsDir) && !results.Any(path => path.Equals(documentsDir, StringComparison.OrdinalIgnoreCase)))
            {
                results.Add(documentsDir);
            }

            return results;
        }

        /// <summary>
        /// The platform name decides first, and containing "gamecube" wins over "wii", ignoring
        /// case. Otherwise the extension decides: .wbfs, .wad, .rvz and .wia are Wii, and .gcm,
        /// .gcz and .iso are GameCube. An .iso with no platform name is therefore treated as
        /// GameCube.
        /// </summary>
        private static DolphinPlatformType GetPlatformType(IGame game, string romPath)
        {
            if (game?.Platform != null)
            {
                var platform = game.Platform.ToLowerInvariant();
                if (platform.Contains("gamecube"))
                {
                    return DolphinPlatformType.GameCube;
                }

                if (platform.Contains("wii"))
                {
                    return DolphinPlatformType.Wii;
                }
            }

            var extension = System.IO.Path.GetExtension(romPath)?.ToLowerInvariant();
            if (extension is ".wbfs" or ".wad" or ".rvz" or ".wia")
            {
                return DolphinPlatformType.Wii;
            }

            if (extension is ".gcm" or ".gcz" or ".iso")
            {
                return DolphinPlatformType.GameCube;
            }

            return DolphinPlatformType.Unknown;
        }

        /// <summary>
        /// Returns a normalized disc id of 4 or 6 characters, and cached ids come back at once.
        /// RVZ, GCZ, WIA and WBFS images have their header read by DolphinTool. Other files are
        /// read directly, taking the first six bytes as ASCII. Only the direct read stores its
        /// result in discIdCache. Missing files and read errors give false.
        /// </summary>
        private static bool TryGetDiscId(string romPath, IEmulator emulator, out string discId)
        {
            discId = null;

            var discCacheKey = GetDiscCacheKey(romPath, emulator);
            if (!string.IsNullOrWhiteSpace(discCacheKey) && discIdCache.TryGetValue(discCacheKey, out discId))
            {
                return true;
            }

            try
            {
                var fullPath = FileHelper.GetFullPath(romPath, NamingHelper.RootFolder);
                if (!System.IO.File.Exists(fullPath))
                {
                    return false;
                }

                var extension = System.IO.Path.GetExtension(fullPath).ToLowerInvariant();
                if (extension is ".rvz" or ".gcz" or ".wia" or ".wbfs")
                {
                    return TryGetDiscIdViaTool(fullPath, emulator, out discId);
                }

                using var stream = System.IO.File.OpenRead(fullPath);
                var buffer = new byte[6];
                // Fewer than six bytes means the file is too short to hold an id.
                if (stream.Read(buffer, 0, buffer.Length) != buffer.Length)
                {
                    return false;
                }

                if (!TryNormalizeDiscId(Encoding.ASCII.GetString(buffer), out discId))
                {
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(discCacheKey))
                {
                    discIdCache[discCacheKey] = discId;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the full ROM path and its last write time in ticks with '|'. When the emulator
        /// file exists, its full path and write time are added the same way. Touching or replacing
        /// either file changes the key. Returns null when the ROM is missing, so nothing is cached
        /// for it.
        /// </summary>
        private static string GetDiscCacheKey(string romPath, IEmulator emulator)
        {
            if (string.IsNullOrWhiteSpace(romPath))
            {
                return null;
            }

            try
            {
                var fullRomPath = FileHelper.GetFullPath(romPath, NamingHelper.RootFolder);
                if (!System.IO.File.Exists(fullRomPath))
                {
                    return null;
                }

                var emulatorSignature = string.Empty;
                if (!string.IsNullOrWhiteSpace(emulator?.ApplicationPath))
                {
                    var fullEmulatorPath = FileHelper.GetFullPath(emulator.ApplicationPath, NamingHelper.RootFolder);
                    if (System.IO.File.Exists(fullEmulatorPath))
                    {
                        emulatorSignature = $"{fullEmulatorPath}|{System.IO.File.GetLastWriteTimeUtc(fullEmulatorPath).Ticks}";
                    }
                }

                return $"{fullRomPath}|{System.IO.File.GetLastWriteTimeUtc(fullRomPath).Ticks}|{emulatorSignature}";
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs DolphinTool.exe from the emulator's folder, first with "header" and then with
        /// "verify ... -a info", and takes the first id parsed from either output. Returns false if
        /// the emulator path is blank, the tool is absent, or neither output yields an id.
        /// </summary>
        private static bool TryGetDiscIdViaTool(string romPath, IEmulator emulator, out string discId)
        {
            discId = null;

            try
            {
                var emulatorPath = emulator?.ApplicationPath;
                if (string.IsNullOrWhiteSpace(emulatorPath))
                {
                    return false;
                }

                emulatorPath = FileHelper.GetFullPath(emulatorPath, NamingHelper.RootFolder);
                var toolPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(emulatorPath), "DolphinTool.exe");
                if (!System.IO.File.Exists(toolPath))
                {
                    return false;
                }

                var fullRomPath = FileHelper.GetFullPath(romPath, NamingHelper.RootFolder);
                string[][] commandArguments =
                {
                    new[] { "header", "-i", fullRomPath },
                    new[] { "verify", "-i", fullRomPath, "-a", "info" }
                };

                foreach (var arguments in commandArguments)
                {
                    if (!TryRunDolphinTool(toolPath, arguments, out var output))
                    {
                        continue;
                    }

                    if (TryParseGameIdFromOutput(output, out discId))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Root.Logging.PublishIgnoredException(ex);
            }

            return false;
        }

        /// <summary>
        /// Passes the arguments through ArgumentList, which quotes each one, so ROM paths with
        /// spaces stay whole. Returns stdout and stderr joined by a newline. The result is true
        /// only when that text is not blank, whatever the exit code.
        /// </summary>
        private static bool TryRunDolphinTool(string toolPath, IEnumerable<string> arguments, out string output)
        {
            output = null;
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = toolPath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                foreach (var argument in arguments)
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using var process = new Process();
                process.StartInfo = startInfo;
                process.Start();

                var standardOutput = process.StandardOutput.ReadToEnd();
                var standardError = process.StandardError.ReadToEnd();
                process.WaitForExit();

                // The streams are joined even when one is empty, so the text may start or end with
                // a newline; the parser's line split drops the blank entries.
                output = string.Join(Environment.NewLine, standardOutput, standardError);
                return !string.IsNullOrWhiteSpace(output);
            }
            catch (Exception ex)
            {
                Root.Logging.PublishIgnoredException(ex);
                return false;
            }
        }

        /// <summary>
        /// Scans lines that start with "Game ID" or "Title ID" and normalizes the text after the
        /// first colon, so "Game ID: gxxe01" gives "GXXE01". A 16-character title id fails
        /// normalization, because only lengths 4 and 6 pass, and scanning moves on to later lines.
        /// </summary>
        private static bool TryParseGameIdFromOutput(string output, out string discId)
        {
            discId = null;
            if (string.IsNullOrWhiteSpace(output))
            {
                return false;
            }

            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();

                if (line.StartsWith("Game ID", StringComparison.OrdinalIgnoreCase))
                {
                    var separatorIndex = line.IndexOf(':');
                    if (separatorIndex >= 0 && separatorIndex + 1 < line.Length)
                    {
                        var candidate = line.Substring(separatorIndex + 1).Trim();
                        if (TryNormalizeDiscId(candidate, out discId))
                        {
                            return true;
                        }
                    }
                }

                if (line.StartsWith("Title ID", StringComparison.OrdinalIgnoreCase))
                {
                    var separatorIndex = line.IndexOf(':');
                    if (separatorIndex >= 0 && separatorIndex + 1 < line.Length)
                    {
                        var candidate = line.Substring(separatorIndex + 1).Trim();
                        if (TryNormalizeDiscId(candidate, out discId))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Trims spaces and then trailing NUL characters. Requires letters or digits only and a
        /// length of exactly 4 or 6, then uppercases the result. For example, "abcd" followed by
        /// two NULs becomes "ABCD".
        /// </summary>
        private static bool TryNormalizeDiscId(string discId, out string normalizedDiscId)
        {
            normalizedDiscId = null;
            if (string.IsNullOrWhiteSpace(discId))
            {
                return false;
            }

            var trimmed = discId.Trim().TrimEnd('\0');
            if (trimmed.Length < 4 || !trimmed.All(char.IsLetterOrDigit))
            {
                return false;
            }

            if (trimmed.Length != 4 && trimmed.Length != 6)
            {
                return false;
            }

            normalizedDiscId = trimmed.ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// For each GC root and each region candidate that exists, lists the files in
        /// {region}/{discId} and the matching .gci files on Card A and Card B. One game can
        /// therefore yield saves from several regions and roots.
        /// </summary>
        private static IEnumerable<GameSaveBase> GetGameCubeSaves(DolphinUserDataRoots roots, SaveContext context, string discId, IEmulator emulator)
        {
            var results = new List<GameSaveBase>();
            if (string.IsNullOrWhiteSpace(discId) || roots.GameCubeRoots.Count == 0)
            {
                return results;
            }

            foreach (var root in roots.GameCubeRoots)
            {
                foreach (var regionFolder in GetRegionCandidates(discId))
                {
                    var regionPath = System.IO.Path.Combine(root, regionFolder);
                    if (!System.IO.Directory.Exists(regionPath))
                    {
                        continue;
                    }

                    // The disc-id folder is the GCI folder layout. The Card A/B check below runs
                    // whether or not that folder exists.
                    var folderPath = System.IO.Path.Combine(regionPath, discId);
                    if (System.IO.Directory.Exists(folderPath))
                    {
                        foreach (var file in EnumerateGameCubeFiles(folderPath))
                        {
                            results.Add(CreateGameSaveGame(context, emulator, file, discId));
                        }
                    }

                    foreach (var file in EnumerateMemoryCardFiles(regionPath, discId))
                    {
                        results.Add(CreateGameSaveGame(context, emulator, file, discId));
                    }

                    // Warns for each region folder that holds .raw cards while nothing has been
                    // found yet in any folder scanned so far.
                    if (results.Count == 0 && System.IO.Directory.GetFiles(regionPath, "*.raw").Any())
                    {
                        Root.Logging?.PublishWarning($"[DolphinPlugin] Found raw memory cards in '{regionPath}' but no GCI folders. Raw GameCube memory cards are not currently supported for granular save backups. Please convert your Memory Card to 'GCI Folder' in Dolphin for save support.");
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns only the first non-empty tier, from the top level only: .gci files, otherwise
        /// .sav, otherwise .raw, otherwise any file.
        /// </summary>
        private static IEnumerable<string> EnumerateGameCubeFiles(string folderPath)
        {
            if (!System.IO.Directory.Exists(folderPath))
            {
                yield break;
            }

            var files = System.IO.Directory.GetFiles(folderPath, "*.gci", System.IO.SearchOption.TopDirectoryOnly);
            if (files.Length == 0)
            {
                files = System.IO.Directory.GetFiles(folderPath, "*.sav", System.IO.SearchOption.TopDirectoryOnly);
            }

            if (files.Length == 0)
            {
                files = System.IO.Directory.GetFiles(folderPath, "*.raw", System.IO.SearchOption.TopDirectoryOnly);
            }

            if (files.Length == 0)
            {
                files = System.IO.Directory.GetFiles(folderPath, "*.*", System.IO.SearchOption.TopDirectoryOnly);
            }

            foreach (var file in files)
            {
                yield return file;
            }
        }

        /// <summary>
        /// Picks .gci files in the region's Card A and Card B folders whose names contain the disc
        /// id's first four characters, ignoring case. The last two characters of a six-character id
        /// are not compared.
        /// </summary>
        private static IEnumerable<string> EnumerateMemoryCardFiles(string regionPath, string discId)
        {
            if (!System.IO.Directory.Exists(regionPath) || string.IsNullOrWhiteSpace(discId))
            {
                yield break;
            }

            var prefix = discId.Length >= 4 ? discId.Substring(0, 4) : discId;
            var cardFolders = new[] { "Card A", "Card B" };
            foreach (var cardFolder in cardFolders)
            {
                var fullPath = System.IO.Path.Combine(regionPath, cardFolder);
                if (!System.IO.Directory.Exists(fullPath))
                {
                    continue;
                }

                foreach (var file in System.IO.Directory.GetFiles(fullPath, "*.gci", System.IO.SearchOption.TopDirectoryOnly))
                {
                    var fileName = System.IO.Path.GetFileNameWithoutExtension(file);
                    if (!string.IsNullOrWhiteSpace(fileName) && fileName.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        yield return file;
                    }
                }
            }
        }

        /// <summary>
        /// Yields region folders to try, without duplicates. First come those mapped from the disc
        /// id's fourth character, for ids of at least five characters, then the defaults. "GXXE01"
        /// gives USA, EUR, JAP, JPN, KOR and "GXXJ01" gives JAP, JPN, USA, EUR, KOR. A
        /// four-character id gets the defaults only.
        /// </summary>
        private static IEnumerable<string> GetRegionCandidates(string discId)
        {
            var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(discId) && discId.Length >= 5)
            {
                // The character at index 3 selects the region; a character with no mapping falls
                // straight through to the defaults.
                var regionCode = char.ToUpperInvariant(discId[3]);
                if (gameCubeRegionLookup.TryGetValue(regionCode, out var regions))
                {
                    foreach (var region in regions)
                    {
                        if (yielded.Add(region))
                        {
                            yield return region;
                        }
                    }
                }
            }

            foreach (var fallback in defaultGameCubeRegions)
            {
                if (yielded.Add(fallback))
                {
                    yield return fallback;
                }
            }
        }

        /// <summary>
        /// Looks for {root}/{high}/{lowId}/data under every Wii root, for both disc high ids. Each
        /// data folder found is one save, and that save is a directory.
        /// </summary>
        private static IEnumerable<GameSaveBase> GetWiiSaves(DolphinUserDataRoots roots, SaveContext context, string discId, IEmulator emulator)
        {
            var results = new List<GameSaveBase>();
            if (roots.WiiRoots.Count == 0 || !TryGetWiiLowTitleId(discId, out var lowIdCandidate))
            {
                return results;
            }

            // Lowercased so that paths and group ids use a single form.
            var lowId = lowIdCandidate.ToLowerInvariant();

            foreach (var root in roots.WiiRoots)
            {
                foreach (var highId in wiiDiscSaveHighTitleIds)
                {
                    var dataPath = System.IO.Path.Combine(root, highId, lowId, "data");
                    if (System.IO.Directory.Exists(dataPath))
                    {
                        results.Add(CreateWiiGameSaveGame(context, emulator, dataPath, highId, lowId, context.GetTitle()));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Converts the first four characters into the uppercase hex of their byte values, so
        /// "ABCD12" gives "41424344".
        /// </summary>
        private static bool TryGetWiiLowTitleId(string discId, out string lowId)
        {
            lowId = null;
            if (string.IsNullOrWhiteSpace(discId) || discId.Length < 4)
            {
                return false;
            }

            var sb = new StringBuilder(8);
            for (var i = 0; i < 4; i++)
            {
                sb.Append(((byte)discId[i]).ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            }

            lowId = sb.ToString();
            return true;
        }

        /// <summary>
        /// Resolves the Wii title folder ids for a ROM. For a WAD, its own 16-character title id is
        /// split into two lowercase halves. For a disc, the first high id is used with the low id
        /// derived from the disc id. Returns false when the id cannot be read.
        /// </summary>
        private static bool TryGetWiiTitlePathIds(string romPath, IEmulator emulator, out string highId, out string lowId)
        {
            highId = null;
            lowId = null;
            if (string.IsNullOrWhiteSpace(romPath))
            {
                return false;
            }

            var isWad = string.Equals(System.IO.Path.GetExtension(romPath), ".wad", StringComparison.OrdinalIgnoreCase);
            if (isWad)
            {
                var cacheKey = GetDiscCacheKey(romPath, emulator);
                string wadTitleId = null;

                if (!string.IsNullOrWhiteSpace(cacheKey))
                {
                    wadTitleIdCache.TryGetValue(cacheKey, out wadTitleId);
                }

                if (string.IsNullOrWhiteSpace(wadTitleId))
                {
                    wadTitleId = WadReader.GetTitleIdFromWad(romPath);
                    if (!string.IsNullOrWhiteSpace(wadTitleId) && !string.IsNullOrWhiteSpace(cacheKey))
                    {
                        wadTitleIdCache[cacheKey] = wadTitleId;
                    }
                }

                if (string.IsNullOrWhiteSpace(wadTitleId) || wadTitleId.Length != 16)
                {
                    return false;
                }

                highId = wadTitleId.Substring(0, 8).ToLowerInvariant();
                lowId = wadTitleId.Substring(8, 8).ToLowerInvariant();
                return true;
            }

            if (!TryGetDiscId(romPath, emulator, out var discId) || !TryGetWiiLowTitleId(discId, out lowId))
            {
                return false;
            }

            // Disc ROMs always map to the first disc high id here; GetWiiRestoreTargets makes its
            // own channel check instead.
            highId = "00010000";
            lowId = lowId.ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// Lists the data folder for the WAD's exact title id under each Wii root; ids that are not
        /// 16 characters give nothing.
        /// </summary>
        private static IEnumerable<GameSaveBase> GetWadSaves(DolphinUserDataRoots roots, SaveContext context, string fullTitleId, IEmulator emulator)
        {
            var results = new List<GameSaveBase>();
            if (roots.WiiRoots.Count == 0 || string.IsNullOrWhiteSpace(fullTitleId) || fullTitleId.Length != 16)
            {
                return results;
            }

            var highId = fullTitleId.Substring(0, 8).ToLowerInvariant();
            var lowId = fullTitleId.Substring(8, 8).ToLowerInvariant();

            foreach (var root in roots.WiiRoots)
            {
                var dataPath = System.IO.Path.Combine(root, highId, lowId, "data");
                if (System.IO.Directory.Exists(dataPath))
                {
                    results.Add(CreateWiiGameSaveGame(context, emulator, dataPath, highId, lowId, context.GetTitle()));
                }
            }

            return results;
        }

        /// <summary>
        /// Lists {discId}.sNN files in each StateSaves root. The wildcard also matches names such
        /// as .sav, so the regex keeps only names ending in .s plus two digits, optionally signed.
        /// Each slot gets the group id {gameId}-{discId}-State-{slot}. For example, slot -1 of game
        /// g on disc GXXE01 gives "g-GXXE01-State--1".
        /// </summary>
        private static IEnumerable<GameSaveBase> GetSaveStates(DolphinUserDataRoots roots, SaveContext context, string discId, IEmulator emulator)
        {
            var results = new List<GameSaveBase>();
            if (roots.StateRoots.Count == 0 || string.IsNullOrWhiteSpace(discId))
            {
                return results;
            }

            foreach (var root in roots.StateRoots)
            {
                if (!System.IO.Directory.Exists(root))
                {
                    continue;
                }

                var pattern = discId + ".s*";
                var matchingFiles = System.IO.Directory.GetFiles(root, pattern, System.IO.SearchOption.TopDirectoryOnly);
                foreach (var filePath in matchingFiles)
                {
                    var fileName = System.IO.Path.GetFileName(filePath);
                    var match = RegexLib.SaveStateSlotFileRegex().Match(fileName);
                    if (!match.Success)
                    {
                        continue;
                    }

                    if (!int.TryParse(match.Groups["slot"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var slot))
                    {
                        continue;
                    }

                    var saveGroupId = string.IsNullOrWhiteSpace(discId)
                        ? context.Game?.Id
                        : $"{context.Game?.Id}-{discId}";

                    results.Add(new Unbroken.ValtaLor.Plugins.Data.GameSaveState
                    {
                        GameId = context.Game?.Id,
                        AdditionalApplicationId = context.AdditionalApplicationId,
                        FileLocation = filePath,
                        Slot = slot,
                        SaveGroupId = $"{saveGroupId}-State-{slot}",
                        SaveGroupName = "My Save State",
                        EmulatorFileName = System.IO.Path.GetFileName(emulator?.ApplicationPath),
                        Title = null
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// Builds a save entry for a file or folder, with the group id {gameId}-{fileName} by
        /// default. A structured dolphin:gc id replaces it when there is a disc id, no override,
        /// and the path is recognized as a disc-id folder or Card A/B; cards then also get chip
        /// text. Overrides, as used for Wii, are kept as given.
        /// </summary>
        private static GameSaveGame CreateGameSaveGame(SaveContext context, IEmulator emulator, string path, string discId = null, string preferredDisplayName = null, string saveGroupIdOverride = null, string displayChipTextOverride = null)
        {
            var originalFileName = TryGetFileName(path);

            var saveGroupId = saveGroupIdOverride ?? $"{context.Game?.Id}-{originalFileName ?? path}";
            var displayChipText = displayChipTextOverride;

            var sourceKind = GetGameCubeSaveSourceKind(path, discId);
            if (string.IsNullOrWhiteSpace(saveGroupIdOverride) && !string.IsNullOrWhiteSpace(discId) && sourceKind != GameCubeSaveSourceKind.Unknown)
            {
                saveGroupId = GetGameCubeSaveGroupId(context.GameId, discId, sourceKind, originalFileName, path);
                if (string.IsNullOrWhiteSpace(displayChipTextOverride))
                {
                    displayChipText = GetGameCubeSaveDisplayChipText(sourceKind);
                }
            }

            return new GameSaveGame
            {
                GameId = context.Game?.Id,
                AdditionalApplicationId = context.AdditionalApplicationId,
                FileLocation = path,
                IsDirectory = System.IO.Directory.Exists(path),
                SaveGroupId = saveGroupId,
                SaveGroupName = "My Save File",
                DisplayChipText = displayChipText,
                EmulatorFileName = System.IO.Path.GetFileName(emulator?.ApplicationPath),
                Title = null,
                OriginalFileName = originalFileName,
                EmulatorCore = null
            };
        }

        /// <summary>
        /// Gives Wii saves the dolphin:wii group id and chip text taken from the high id. With no
        /// disc id, the GameCube logic in CreateGameSaveGame leaves them unchanged. If the group id
        /// cannot be built it is null, and the generic file-name id is used instead.
        /// </summary>
        private static GameSaveGame CreateWiiGameSaveGame(SaveContext context, IEmulator emulator, string path, string highId, string lowId, string preferredDisplayName = null)
        {
            var saveGroupId = GetWiiSaveGroupId(context.GameId, highId, lowId);
            var displayChipText = GetWiiSaveDisplayChipText(highId);

            return CreateGameSaveGame(
                context,
                emulator,
                path,
                discId: null,
                preferredDisplayName: preferredDisplayName,
                saveGroupIdOverride: saveGroupId,
                displayChipTextOverride: displayChipText);
        }

        /// <summary>
        /// Returns dolphin:wii:{gameId}:{high}:{low} with lowercase ids. Returns null if the game
        /// id is blank or either id is not 8 hex characters.
        /// </summary>
        private static string GetWiiSaveGroupId(string gameId, string highId, string lowId)
        {
            if (string.IsNullOrWhiteSpace(gameId) || !IsWiiTitlePathId(highId) || !IsWiiTitlePathId(lowId))
            {
                return null;
            }

            return $"{wiiSaveGroupIdPrefix}:{gameId}:{highId.ToLowerInvariant()}:{lowId.ToLowerInvariant()}";
        }

        /// <summary>
        /// Parses a group id built by GetWiiSaveGroupId back into its title ids. It needs exactly
        /// five colon-separated parts, so a game id that itself contains ':' fails to parse and the
        /// restore falls back to the ROM.
        /// </summary>
        private static bool TryGetWiiSaveGroupTitlePathIds(GameSaveBase save, out string highId, out string lowId)
        {
            highId = null;
            lowId = null;

            if (string.IsNullOrWhiteSpace(save?.SaveGroupId) ||
                !save.SaveGroupId.StartsWith("dolphin:wii:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var segments = save.SaveGroupId.Split(':');
            if (segments.Length != 5 ||
                !string.Equals(segments[0], "dolphin", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(segments[1], "wii", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(segments[2]) ||
                !IsWiiTitlePathId(segments[3]) ||
                !IsWiiTitlePathId(segments[4]))
            {
                return false;
            }

            highId = segments[3].ToLowerInvariant();
            lowId = segments[4].ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// True only for exactly 8 characters, each 0-9 or a-f in either case.
        /// </summary>
        private static bool IsWiiTitlePathId(string value)
        {
            return value?.Length == 8 && value.All(System.Uri.IsHexDigit);
        }

        /// <summary>
        /// Returns the file name part of a path; if the path cannot be parsed, the whole path is
        /// returned.
        /// </summary>
        private static string TryGetFileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                return System.IO.Path.GetFileName(path);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Builds a display name from a GameCube file name by dropping the extension and removing a
        /// leading "NN-XXXX-" prefix when one is present. For example, "01-GXXE-My Game.gci" gives
        /// "My Game". Otherwise the trimmed stem is returned.
        /// </summary>
        private static string TryGetGameCubeSaveDisplayName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            string fileStem;
            try
            {
                fileStem = System.IO.Path.GetFileNameWithoutExtension(fileName);
            }
            catch
            {
                fileStem = fileName;
            }

            if (string.IsNullOrWhiteSpace(fileStem))
            {
                return null;
            }

            var match = RegexLib.GameCubeSaveDisplayNameRegex().Match(fileStem);
            if (match.Success)
            {
                var decodedName = match.Groups["name"].Value?.Trim();
                if (!string.IsNullOrWhiteSpace(decodedName))
                {
                    return decodedName;
                }
            }

            return fileStem.Trim();
        }

        /// <summary>
        /// True only for the structured dolphin:gc: and dolphin:wii: group ids, which tells the
        /// host to match persisted saves by group id; any other id gives false.
        /// </summary>
        public override bool UseSaveGroupIdForPersistedMatch(GameSaveBase save)
        {
            return save != null &&
                   !string.IsNullOrWhiteSpace(save.SaveGroupId) &&
                   (
                       save.SaveGroupId.StartsWith("dolphin:gc:", StringComparison.OrdinalIgnoreCase) ||
                       save.SaveGroupId.StartsWith("dolphin:wii:", StringComparison.OrdinalIgnoreCase)
                   );
        }

        /// <summary>
        /// Looks up the save's game as the concrete Game type and finds the additional application
        /// by exact id among all of the game's applications. The emulator comes from the
        /// application's id, or else from the game's. Returns false if the game or emulator is not
        /// found or no emulator id is set.
        /// </summary>
        private static bool TryResolveContext(GameSaveBase save, out Unbroken.ValtaLor.Windows.Data.Game game, out IAdditionalApplication additionalApplication, out IEmulator emulator)
        {
            game = null;
            additionalApplication = null;
            emulator = null;

            if (save == null)
            {
                return false;
            }

            game = Unbroken.ValtaLor.Plugins.PluginHelper.DataManager.GetGameById(save.GameId) as Unbroken.ValtaLor.Windows.Data.Game;
            if (game == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(save.AdditionalApplicationId))
            {
                additionalApplication = game.GetAllAdditionalApplications()?.FirstOrDefault(a => a.Id == save.AdditionalApplicationId);
            }

            var emulatorId = additionalApplication?.EmulatorId ?? game.EmulatorId;
            if (string.IsNullOrWhiteSpace(emulatorId))
            {
                return false;
            }

            emulator = Unbroken.ValtaLor.Plugins.PluginHelper.DataManager.GetEmulatorById(emulatorId);
            return emulator != null;
        }

        /// <summary>
        /// Copies a single save file into {GC root}/{region}/{discId}, creating folders as needed
        /// and overwriting a file with the same name. Roots and region candidates are tried in
        /// order and the first success wins, so the file normally lands in the first region of the
        /// first root. The returned entry carries a Folder group id built from the copied name.
        /// </summary>
        private static AddSaveResponse RestoreGameCubeSave(GameSaveBase save, IEmulator emulator, string discId, DolphinUserDataRoots roots)
        {
            if (string.IsNullOrWhiteSpace(save.FileLocation) || !System.IO.File.Exists(save.FileLocation))
            {
                return new AddSaveResponse("The save file doesn't exist!");
            }

            foreach (var gcRoot in roots.GameCubeRoots)
            {
                foreach (var regionFolder in GetRegionCandidates(discId))
                {
                    var regionPath = System.IO.Path.Combine(gcRoot, regionFolder);
                    var destinationFolder = System.IO.Path.Combine(regionPath, discId);
                    try
                    {
                        // CreateDirectory also creates the region folder, so the first candidate
                        // normally succeeds even if that region was never used.
                        System.IO.Directory.CreateDirectory(destinationFolder);
                        var destinationFile = System.IO.Path.Combine(destinationFolder, System.IO.Path.GetFileName(save.FileLocation));
                        var copiedFileName = TryGetFileName(destinationFile);
                        System.IO.File.Copy(save.FileLocation, destinationFile, true);

                        return new AddSaveResponse(new GameSaveGame
                        {
                            GameId = save.GameId,
                            AdditionalApplicationId = save.AdditionalApplicationId,
                            FileLocation = destinationFile,
                            EmulatorFileName = System.IO.Path.GetFileName(emulator?.ApplicationPath),
                            SaveGroupId = GetGameCubeSaveGroupId(save.GameId, discId, GameCubeSaveSourceKind.Folder, copiedFileName, destinationFile),
                            SaveGroupName = !string.IsNullOrWhiteSpace(save.SaveGroupName) ? save.SaveGroupName : "My Save File",
                            DisplayChipText = GetGameCubeSaveDisplayChipText(GameCubeSaveSourceKind.Folder),
                            Title = save.Title,
                            OriginalFileName = copiedFileName
                        });
                    }
                    catch
                    {
                        // Try next
                    }
                }
            }

            return new AddSaveResponse("Couldn't determine where to place this save!");
        }

        /// <summary>
        /// Builds dolphin:gc:{gameId}:{DISCID}:{Folder|CardA|CardB}:{file name or path}. Returns
        /// null if any part is missing or the source is Unknown. For example, game g, disc gxxe01
        /// and folder file a.gci give "dolphin:gc:g:GXXE01:Folder:a.gci".
        /// </summary>
        private static string GetGameCubeSaveGroupId(string gameId, string discId, GameCubeSaveSourceKind sourceKind, string originalFileName, string path)
        {
            if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(discId) || sourceKind == GameCubeSaveSourceKind.Unknown)
            {
                return null;
            }

            var sourceToken = GetGameCubeSaveSourceToken(sourceKind);
            var entryToken = !string.IsNullOrWhiteSpace(originalFileName) ? originalFileName : path;
            if (string.IsNullOrWhiteSpace(sourceToken) || string.IsNullOrWhiteSpace(entryToken))
            {
                return null;
            }

            return $"{gameCubeSaveGroupIdPrefix}:{gameId}:{discId.ToUpperInvariant()}:{sourceToken}:{entryToken}";
        }

        private static string GetGameCubeSaveSourceToken(GameCubeSaveSourceKind sourceKind)
        {
            return sourceKind switch
            {
                GameCubeSaveSourceKind.Folder => "Folder",
                GameCubeSaveSourceKind.CardA => "CardA",
                GameCubeSaveSourceKind.CardB => "CardB",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Classifies a save by its containing folder, or by the path itself when that is a folder.
        /// A folder named after the disc id is Folder, "Card A" and "Card B" are the cards, and
        /// anything else is Unknown.
        /// </summary>
        private static GameCubeSaveSourceKind GetGameCubeSaveSourceKind(string path, string discId)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(discId))
            {
                return GameCubeSaveSourceKind.Unknown;
            }

            try
            {
                var normalizedPath = System.IO.Directory.Exists(path)
                    ? path
                    : System.IO.Path.GetDirectoryName(path);

                if (string.IsNullOrWhiteSpace(normalizedPath))
                {
                    return GameCubeSaveSourceKind.Unknown;
                }

                // Trailing separators are trimmed so that a folder path ending in a slash still
                // yields its last name as the leaf.
                var leafName = System.IO.Path.GetFileName(normalizedPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
                if (string.Equals(leafName, discId, StringComparison.OrdinalIgnoreCase))
                {
                    return GameCubeSaveSourceKind.Folder;
                }

                if (string.Equals(leafName, "Card A", StringComparison.OrdinalIgnoreCase))
                {
                    return GameCubeSaveSourceKind.CardA;
                }

                if (string.Equals(leafName, "Card B", StringComparison.OrdinalIgnoreCase))
                {
                    return GameCubeSaveSourceKind.CardB;
                }
            }
            catch
            {
                // Ignore and fall back to Unknown.
            }

            return GameCubeSaveSourceKind.Unknown;
        }

        /// <summary>
        /// Only card saves get chip text; Folder and Unknown give null.
        /// </summary>
        private static string GetGameCubeSaveDisplayChipText(GameCubeSaveSourceKind sourceKind)
        {
            return sourceKind switch
            {
                GameCubeSaveSourceKind.CardA => "Card A",
                GameCubeSaveSourceKind.CardB => "Card B",
                _ => null
            };
        }

        /// <summary>
        /// Chooses chip text by high title id, ignoring case; any other id gives null.
        /// </summary>
        private static string GetWiiSaveDisplayChipText(string highId)
        {
            return highId?.ToLowerInvariant() switch
            {
                "00010000" => "Disc Save",
                "00010004" => "Channel Save",
                _ => null
            };
        }

        /// <summary>
        /// Tries each target in order. The existing data folder is replaced only after the copy, and
        /// the first target that succeeds wins. A temp extraction folder is always deleted.
        /// </summary>
        private static AddSaveResponse RestoreWiiSave(GameSaveBase save, IEmulator emulator, string romPath, DolphinUserDataRoots roots)
        {
            var targets = GetWiiRestoreTargets(save, romPath, emulator, roots).ToList();
            if (targets.Count == 0)
            {
                return new AddSaveResponse("Couldn't determine where to place this save!");
            }

            // A .7z source is extracted into tempFolder here, and the finally below deletes it.
            if (!TryPrepareFolderSource(save.FileLocation, out var folderPath, out var tempFolder, out var errorMessage))
            {
                return new AddSaveResponse(errorMessage ?? "The save file doesn't exist!");
            }

            try
            {
                foreach (var target in targets)
                {
                    var wiiPath = System.IO.Path.Combine(target.WiiRoot, target.HighId);
                    var titlePath = System.IO.Path.Combine(wiiPath, target.LowId);
                    var destinationFolder = System.IO.Path.Combine(titlePath, "data");
                    var restoringFolder = destinationFolder + ".restoring";
                    var replacedFolder = destinationFolder + ".replaced";

                    try
                    {
                        // The save is copied beside the old data and swapped in once whole, so a
                        // failed copy leaves the old save as it was. The old data is then removed,
                        // which keeps its stale files from mixing with the restored save.
                        System.IO.Directory.CreateDirectory(titlePath);
                        Paths.CopyFolder(folderPath, restoringFolder);
                        if (System.IO.Directory.Exists(destinationFolder))
                        {
                            System.IO.Directory.Move(destinationFolder, replacedFolder);
                        }

                        System.IO.Directory.Move(restoringFolder, destinationFolder);
                        // The old data is deleted only after the new folder is in place; a failure
                        // to delete is logged, not thrown.
                        TryDeleteDirectory(replacedFolder);

                        // The group id is rebuilt for the target actually used, and the lineage
                        // and migration ids are carried over from the source save.
                        return new AddSaveResponse(new GameSaveGame
                        {
                            GameId = save.GameId,
                            AdditionalApplicationId = save.AdditionalApplicationId,
                            SaveGroupId = GetWiiSaveGroupId(save.GameId, target.HighId, target.LowId) ?? save.SaveGroupId,
                            MatchLineageId = save.MatchLineageId,
                            MigrationFamilyId = save.MigrationFamilyId,
                            FileLocation = destinationFolder,
                            EmulatorFileName = System.IO.Path.GetFileName(emulator?.ApplicationPath),
                            SaveGroupName = !string.IsNullOrWhiteSpace(save.SaveGroupName) ? save.SaveGroupName : "My Save File",
                            DisplayChipText = GetWiiSaveDisplayChipText(target.HighId) ?? save.DisplayChipText,
                            Title = save.Title,
                            OriginalFileName = save.OriginalFileName
                        });
                    }
                    catch
                    {
                        // The old save goes back if it was moved aside, then the next target is tried.
                        if (!System.IO.Directory.Exists(destinationFolder) && System.IO.Directory.Exists(replacedFolder))
                        {
                            System.IO.Directory.Move(replacedFolder, destinationFolder);
                        }

                        TryDeleteDirectory(restoringFolder);
                    }
                }
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(tempFolder))
                {
                    try
                    {
                        System.IO.Directory.Delete(tempFolder, true);
                    }
                    catch
                    {
                        // Ignore cleanup failures.
                    }
                }
            }

            return new AddSaveResponse("Couldn't determine where to place this save!");
        }

        /// <summary>
        /// Yields restore folders in order of preference. A dolphin:wii group id fixes both ids for
        /// every root. Otherwise a WAD ROM supplies its own title ids. For a disc ROM, each root
        /// whose channel title folder already exists gets that target, and the remaining roots get
        /// the disc high id. Nothing is yielded without Wii roots or when the ids cannot be read.
        /// </summary>
        private static IEnumerable<WiiRestoreTarget> GetWiiRestoreTargets(GameSaveBase save, string romPath, IEmulator emulator, DolphinUserDataRoots roots)
        {
            if (roots.WiiRoots.Count == 0)
            {
                yield break;
            }

            if (TryGetWiiSaveGroupTitlePathIds(save, out var highId, out var lowId))
            {
                foreach (var wiiRoot in roots.WiiRoots)
                {
                    yield return new WiiRestoreTarget(wiiRoot, highId, lowId);
                }

                yield break;
            }

            var isWad = string.Equals(System.IO.Path.GetExtension(romPath), ".wad", StringComparison.OrdinalIgnoreCase);
            if (isWad)
            {
                if (TryGetWiiTitlePathIds(romPath, emulator, out highId, out lowId))
                {
                    foreach (var wiiRoot in roots.WiiRoots)
                    {
                        yield return new WiiRestoreTarget(wiiRoot, highId, lowId);
                    }
                }

                yield break;
            }

            if (!TryGetDiscId(romPath, emulator, out var discId) || !TryGetWiiLowTitleId(discId, out lowId))
            {
                yield break;
            }

            lowId = lowId.ToLowerInvariant();
            var preferredRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var wiiRoot in roots.WiiRoots)
            {
                // If a channel title folder exists in a root, the save goes there, and that root
                // gets no disc high id target.
                var channelPath = System.IO.Path.Combine(wiiRoot, "00010004", lowId);
                if (System.IO.Directory.Exists(channelPath))
                {
                    preferredRoots.Add(wiiRoot);
                    yield return new WiiRestoreTarget(wiiRoot, "00010004", lowId);
                }
            }

            foreach (var wiiRoot in roots.WiiRoots)
            {
                if (!preferredRoots.Contains(wiiRoot))
                {
                    yield return new WiiRestoreTarget(wiiRoot, "00010000", lowId);
                }
            }
        }

        /// <summary>
        /// Copies a state file to {StateSaves}/{discId}.sNN for its slot, in the first state root
        /// where the copy works. A missing slot or source file fails early, and having no state
        /// roots fails with a placement message.
        /// </summary>
        private static AddSaveResponse RestoreSaveState(Unbroken.ValtaLor.Plugins.Data.GameSaveState save, IEmulator emulator, string discId, DolphinUserDataRoots roots)
        {
            if (!save.Slot.HasValue)
            {
                return new AddSaveResponse("Save states require a slot to be selected!");
            }

            if (string.IsNullOrWhiteSpace(save.FileLocation) || !System.IO.File.Exists(save.FileLocation))
            {
                return new AddSaveResponse("The save file doesn't exist!");
            }

            foreach (var stateRoot in roots.StateRoots)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(stateRoot);
                    // The D2 format pads slot 3 to "03". Slot -1 gives "-01", which the scan regex
                    // reads back as -1.
                    var destinationFile = System.IO.Path.Combine(stateRoot, $"{discId}.s{save.Slot.Value:D2}");
                    System.IO.File.Copy(save.FileLocation, destinationFile, true);

                    return new AddSaveResponse(new Unbroken.ValtaLor.Plugins.Data.GameSaveState
                    {
                        GameId = save.GameId,
                        AdditionalApplicationId = save.AdditionalApplicationId,
                        FileLocation = destinationFile,
                        Slot = save.Slot,
                        EmulatorFileName = System.IO.Path.GetFileName(emulator?.ApplicationPath),
                        SaveGroupName = !string.IsNullOrWhiteSpace(save.SaveGroupName) ? save.SaveGroupName : "My Save State",
                        Title = save.Title
                    });
                }
                catch
                {
                    // Try next
                }
            }

            return new AddSaveResponse("Couldn't determine where to place this save!");
        }

        /// <summary>
        /// Supplies a folder to copy from: an existing folder as it is, or a .7z archive extracted
        /// into a new temp folder that is reported through tempFolder. Any other file fails with a
        /// message.
        /// </summary>
        private static bool TryPrepareFolderSource(string path, out string folderPath, out string tempFolder, out string errorMessage)
        {
            folderPath = null;
            tempFolder = null;
            errorMessage = null;

            if (System.IO.Directory.Exists(path))
            {
                folderPath = path;
                return true;
            }

            if (!System.IO.File.Exists(path))
            {
                errorMessage = "The save file doesn't exist!";
                return false;
            }

            if (!string.Equals(System.IO.Path.GetExtension(path), ".7z", StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "This save must be a folder or 7z archive.";
                return false;
            }

            tempFolder = Paths.GetTempFilePath();
            System.IO.Directory.CreateDirectory(tempFolder);
            var extracted = SevenZip.Extract(path, tempFolder);
            if (!extracted)
            {
                errorMessage = "Failed to extract save archive.";
                return false;
            }

            var directories = System.IO.Directory.GetDirectories(tempFolder);
            // An archive holding only one top-level folder, such as data, gives that folder. One
            // with loose files or several folders gives tempFolder itself.
            folderPath = directories.Length == 1 ? directories[0] : tempFolder;
            return true;
        }

    }
}
