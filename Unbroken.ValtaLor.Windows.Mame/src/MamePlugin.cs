/*
 * Installs, finds and inspects MAME for the emulator host. Versions come from GitHub: the tags
 * list gives the latest name, and the release for a tag gives its assets. One 64-bit Windows asset
 * is picked, downloaded to a temp folder and extracted into an "Emulators" folder. The installed
 * version is read by running the executable with -help and parsing its first output line.
 * InstallEmulator ties these steps together, then either updates the existing emulator or builds a
 * new one whose platforms come from the games database, pointing unassigned games at it.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unbroken.ValtaLor.LocalDb;
using Unbroken.ValtaLor.Plugins;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.Properties;
using Unbroken.ValtaLor.Windows.Data;
using Unbroken.ValtaLor.Windows.Integrations.MAME.Models;
using Unbroken.ValtaLor.Windows.Mame.Models;
using Unbroken.ValtaLor.Windows.Search;

namespace Unbroken.ValtaLor.Windows.Mame
{
    /// <summary>
    /// Provides installation and application-path detection helpers for the MAME emulator plugin.
    /// </summary>
    /// <remarks>
    /// This plugin focuses on locating an existing MAME executable, identifying compatible
    /// installations, and installing the desired MAME release into a new Emulators folder.
    /// When installation succeeds, the resulting emulator configuration is updated with the
    /// correct executable path, command line, display settings, pause automation scripts,
    /// and default platform mappings.
    /// </remarks>
    public partial class MamePlugin : EmulatorPlugin
    {
        /// <summary>
        /// One static client is shared by every GitHub request in DownloadString, and so by every
        /// instance of the plugin.
        /// </summary>
        private static readonly HttpClient client = new();
        public override string EmulatorName => "MAME";
        /// <summary>
        /// Any asset whose lower-cased name contains one of these words is rejected, even if it
        /// also matches the 64-bit Windows pattern.
        /// </summary>
        private static readonly string[] assetNameExclusions =
        [
            "arm64",
            "aarch64",
            "linux",
            "mac",
            "osx",
            "darwin",
            "source",
            "debug",
            "symbol",
            "symbols",
            "tools"
        ];

        /// <summary>
        /// Returns the path of the downloaded archive, or null when the release has no matching
        /// asset or the download fails. Progress is reported as bytes done and total bytes.
        /// </summary>
        private static string Download(string version, Action<long, long> progressAction, Func<bool>? getCancelledFunc)
        {
            // The tag name, such as "mame0261", goes straight into the URL. The second argument
            // only makes DownloadString add the User-Agent header the GitHub API needs.
            Release? release = JsonConvert.DeserializeObject<Release>(DownloadString($"https://api.github.com/repos/mamedev/mame/releases/tags/{version}", "request"));
            Asset? asset = SelectWindows64Asset(release?.Assets);

            if (asset is null)
                return null;

            // The temp path is created as a folder, so the asset keeps its own file name inside
            // it.
            var tempFilePath = Paths.GetTempFilePath();
            Directory.CreateDirectory(tempFilePath);
            string destinationPath = Path.Combine(tempFilePath, asset.Name);

            // A false result or a missing file after the call both count as failure. Cancellation
            // through getCancelledFunc ends up here too.
            if (!RushDownloader.Download(asset.DownloadUrl, destinationPath, progressAction, getCancelledFunc, null) || !File.Exists(destinationPath))
                return null;

            // Forces the reported progress to exactly 100% once the file is on disk.
            progressAction?.Invoke(100, 100);

            return destinationPath;
        }
        /// <summary>
        /// Filters to 64-bit Windows names, then sorts by archive preference (.zip 0, .7z 1, .exe
        /// 2, other 3). Ties break by name, ignoring case, and the first wins. A null asset list
        /// gives null.
        /// </summary>
        private static Asset? SelectWindows64Asset(IEnumerable<Asset>? assets)
            => assets?
                .OfType<Asset>()
                .Where(asset => IsWindows64Asset(asset.Name))
                .OrderBy(asset => GetAssetScore(asset.Name))
                .ThenBy(asset => asset.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        private static bool IsWindows64Asset(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            string normalizedName = name.ToLowerInvariant();

            // Checks plain substrings, so "linux" inside a longer word also excludes the asset.
            if (assetNameExclusions.Any(normalizedName.Contains))
                return false;

            // The name is already lower-case here; the pattern also ignores case anyway.
            return RegexLib.Windows64AssetPatternRegex().IsMatch(normalizedName);
        }
        /// <summary>
        /// Lower scores win in SelectWindows64Asset. A null name scores 3 because it becomes empty.
        /// </summary>
        private static int GetAssetScore(string name)
        {
            string normalizedName = name?.ToLowerInvariant() ?? string.Empty;
            if (normalizedName.EndsWith(".zip", StringComparison.Ordinal))
                return 0;
            if (normalizedName.EndsWith(".7z", StringComparison.Ordinal))
                return 1;
            if (normalizedName.EndsWith(".exe", StringComparison.Ordinal))
                return 2;
            return 3;
        }
        /// <summary>
        /// Returns a tag-style string such as "mame0261", or null when the file is missing, its
        /// name lacks "mame", it cannot start, or its first output line carries no token.
        /// </summary>
        private static string? GetCurrentVersionNumber(string mameFilePath)
        {
            if (string.IsNullOrWhiteSpace(mameFilePath) || !File.Exists(mameFilePath))
                return null;
            // Only the name without folder or extension is checked, ignoring case.
            var valid = Path.GetFileNameWithoutExtension(mameFilePath).Contains("mame", StringComparison.InvariantCultureIgnoreCase);
            if (valid is false)
                return null;

            ProcessStartInfo startInfo = new()
            {
                FileName = mameFilePath,
                Arguments = "-help",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using Process process = new();
            process.StartInfo = startInfo;
            process.EnableRaisingEvents = true;

            // Both locals are captured by the output handler below and written from the event
            // thread.
            string? version = null;
            bool isFirstLine = true;
            process.OutputDataReceived += (_, e) =>
            {
                // Only the first non-blank stdout line is inspected; every later line is ignored.
                if (isFirstLine is false || string.IsNullOrWhiteSpace(e.Data))
                    return;

                isFirstLine = false;
                Match match = RegexLib.MameVersionTokenRegex().Match(e.Data);
                if (match.Success)
                    version = match.Value.Substring(1, match.Value.Length - 2);
            };

            try
            {
                process.Start();
                // Both redirected streams are read asynchronously, so neither pipe can fill and
                // block the child before it exits.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                // Waits for the exit, so the handler has seen all output before version is read.
                process.WaitForExit();
            }
            catch
            {
                // Any start or wait failure is treated as "version unknown" rather than rethrown.
                return null;
            }

            return string.IsNullOrWhiteSpace(version) ? null : version;
        }

        /// <summary>
        /// Keeps an emulator only if the file name of its application path contains "mame",
        /// ignoring case. Null entries and blank paths are skipped, and null input gives an empty
        /// list.
        /// </summary>
        public override IEnumerable<IEmulator>? GetApplicableEmulators(IEnumerable<IEmulator>? emulators)
        {
            List<IEmulator> applicableEmulators = [];
            if (emulators == null)
                return applicableEmulators;
            foreach (IEmulator emulator in emulators)
            {
                if (string.IsNullOrWhiteSpace(emulator?.ApplicationPath))
                    continue;
                var isValid = Path.GetFileName(emulator.ApplicationPath)?.Contains("mame", StringComparison.OrdinalIgnoreCase) ?? false;
                if (isValid is false)
                    continue;

                applicableEmulators.Add(emulator);
            }
            return applicableEmulators;
        }

        public override string? GetCurrentVersion(string applicationPath) => GetCurrentVersionNumber(applicationPath);

        /// <summary>
        /// Lists versions newest first. For "mame0270" it yields "mame0270", "mame0269", and so on
        /// while the number stays above the fixed lower bound. A tag that does not parse as "mame"
        /// plus digits becomes a single entry.
        /// </summary>
        public override IEnumerable<EmulatorControllerVersion>? GetInstallableVersions()
        {
            try
            {
                string latestVersion = GetLatestVersionNumber();

                // AsSpan(4, …) takes the digits after the "mame" prefix: "mame0270" gives "0270",
                // which parses as 270.
                if (string.IsNullOrWhiteSpace(latestVersion) ||
                    latestVersion.StartsWith("mame") is false ||
                    int.TryParse(latestVersion.AsSpan(4, latestVersion.Length - 4), out var latestVersionNumber) is false)
                    return [new MameVersion(latestVersion)];

                List<EmulatorControllerVersion> versions = [];
                for (int i = latestVersionNumber; i > (21 - 4) + 0144; i--)
                    versions.Add(new MameVersion($"mame{i:D4}"));
                return versions;
            }
            catch (Exception e)
            {
                // Network or parse errors are logged, and the method returns null instead of
                // throwing.
                Root.Logging?.PublishError("Caught error trying to fetch latest MAME version number!");
                Root.Logging?.PublishIgnoredException(e);
            }

            return null;
        }

        /// <summary>
        /// Takes the name of the first tag in the GitHub tags array as the latest version. An empty
        /// body or empty array throws InvalidOperationException.
        /// </summary>
        private static string GetLatestVersionNumber()
        {
            string content = DownloadString("https://api.github.com/repos/mamedev/mame/tags", "request");
            if (string.IsNullOrWhiteSpace(content))
                throw new InvalidOperationException(Strings.ErrorParseGitHubForMameVersion);
            JArray json = JArray.Parse(content);
            if (json.Count == 0)
                throw new InvalidOperationException(Strings.ErrorParseGitHubForMameVersion);

            return ((dynamic)json[0]).name.Value;
        }

        public override EmulatorInstallResponse? InstallEmulator(InstallEmulatorArgs args)
        {
            string installationFolderPath;
            // A null requested version falls back to the latest GitHub tag, which makes one extra
            // network call.
            string versionNumber = args.Version ?? GetLatestVersionNumber();
            // Turns the tag into the display form: "mame0261" parses to 261 and becomes "0.261",
            // giving the folder "MAME 0.261". Other strings are used unchanged.
            string versionToken =
                versionNumber.StartsWith("mame") &&
                int.TryParse(versionNumber.AsSpan(4, versionNumber.Length - 4), out int versionNumberValue)
                    ? $"0.{versionNumberValue}"
                    : versionNumber;
            installationFolderPath = Path.Combine(NamingHelper.RootFolder, "Emulators", $"MAME {versionToken}");
            bool shouldAppendVersionSuffix = true;

            if (!string.IsNullOrWhiteSpace(args?.ExistingEmulator?.ApplicationPath))
            {
                var emulatorCurrentFolder = Path.GetDirectoryName(FileHelper.GetFullPath(args!.ExistingEmulator.ApplicationPath));
                // When the existing emulator already lives in the target folder, the install
                // writes over it in place instead of picking a numbered folder.
                if (Path.GetFullPath(emulatorCurrentFolder).Equals(Path.GetFullPath(installationFolderPath), StringComparison.OrdinalIgnoreCase) is true)
                    shouldAppendVersionSuffix = false;
            }

            if (shouldAppendVersionSuffix is true)
            {
                // If "MAME 0.261" exists, "MAME 0.261 (1)" is tried, then "(2)", until a free name
                // is found.
                int append = 1;
                if (Directory.Exists(installationFolderPath))
                {
                    var numberedFolderPath = $"{installationFolderPath} ({append++})";

                    while (Directory.Exists(numberedFolderPath))
                    {
                        numberedFolderPath = $"{installationFolderPath} ({append++})";
                    }

                    installationFolderPath = numberedFolderPath;
                }
            }

            try
            {
                string folderPathToMoveFrom = string.Empty;
                // An existing install is moved to the chosen folder and its application path
                // updated to match. Any failure of this move is silently ignored and the install
                // continues.
                if (!string.IsNullOrWhiteSpace(args?.ExistingEmulator?.ApplicationPath))
                {
                    folderPathToMoveFrom = Path.GetDirectoryName(FileHelper.GetFullPath(args!.ExistingEmulator.ApplicationPath));

                    if (Path.GetFullPath(folderPathToMoveFrom).Equals(Path.GetFullPath(installationFolderPath), StringComparison.OrdinalIgnoreCase) is false)
                    {
                        Directory.Move(folderPathToMoveFrom, installationFolderPath);
                        args.ExistingEmulator.ApplicationPath = Path.Combine(installationFolderPath, Path.GetFileName(args.ExistingEmulator.ApplicationPath));
                    }
                }
            }
            catch { }

            // Progress is passed to the host as a fraction of the file length, under the
            // "installing MAME" label.
            var tempFilePath = Download(versionNumber,
                (progressBytes, fileLength) => args?.ReportProgressAction?.Invoke(
                    Strings.LabelInstallingMameEllipsis, null, (double)progressBytes / fileLength),
                args?.ShouldCancelFunc);

            // A cancelled install returns a response built from an empty string rather than
            // throwing.
            if (args?.ShouldCancelFunc?.Invoke() is true)
                return new(string.Empty);

            if (string.IsNullOrWhiteSpace(tempFilePath) || File.Exists(tempFilePath) is false)
                throw new FileNotFoundException("Could not locate a compatible 64-bit Windows MAME download from GitHub.");

            // A previous mame64.exe is renamed first, so it can be restored if extraction fails.
            if (Directory.Exists(installationFolderPath) && File.Exists(Path.Combine(installationFolderPath, "mame64.exe")))
                File.Move(Path.Combine(installationFolderPath, "mame64.exe"), Path.Combine(installationFolderPath, "mame64_old.exe"));

            Directory.CreateDirectory(installationFolderPath);
            string installationFolderAbsolutePath = Path.GetFullPath(installationFolderPath);
            // On a failed extraction the renamed executable is put back before the error is
            // thrown.
            if (SevenZip.Extract(tempFilePath, installationFolderAbsolutePath, null, null) is false)
            {
                if (File.Exists(Path.Combine(installationFolderPath, "mame64_old.exe")))
                    File.Move(Path.Combine(installationFolderPath, "mame64_old.exe"), Path.Combine(installationFolderPath, "mame64.exe"));
                throw new AccessViolationException(Strings.ErrorMameArchive);
            }

            // Cleanup errors are only logged; the install itself has already succeeded at this
            // point.
            try
            {
                File.Delete(tempFilePath);
                if (File.Exists(Path.Combine(installationFolderPath, "mame64_old.exe")))
                    File.Delete(Path.Combine(installationFolderPath, "mame64_old.exe"));
            }
            catch(Exception e)
            {
                Root.Logging.PublishIgnoredException(e);
            }

            // Prefers mame64.exe when the archive holds it, otherwise uses mame.exe.
            string applicationName = "mame.exe";
            if (File.Exists(Path.Combine(installationFolderPath, "mame64.exe")))
                applicationName = "mame64.exe";

            // An existing emulator only gets its path and title updated. Its other settings and
            // platforms are kept, and no game assignments change.
            if (args?.ExistingEmulator is not null)
            {
                IEmulator existingEmulator = args.ExistingEmulator;
                existingEmulator.ApplicationPath = FileHelper.GetRelativePath(Path.Combine(installationFolderPath, applicationName), null);
                existingEmulator.Title = $"MAME {versionToken}";
                return new EmulatorInstallResponse(existingEmulator);
            }

            // New emulators get fixed MAME launch settings. %romlocation% fills the ROM path, and
            // FileNameWithoutExtensionAndPath passes just the ROM short name, as MAME expects.
            // Each AutoHotkey script comes from the local database for "MAME".
            Emulator emulator = new()
            {
                Title = $"MAME {versionToken}",
                ApplicationPath = FileHelper.GetRelativePath(Path.Combine(installationFolderPath, applicationName), null),
                CommandLine = "-artwork_crop -skip_gameinfo -waitvsync -nofilter -keyboardprovider dinput -rompath %romlocation%",
                NoQuotes = true,
                NoSpace = false,
                HideConsole = true,
                FileNameWithoutExtensionAndPath = true,
                AutoExtract = false,
                UseStartupScreen = true,
                DisableShutdownScreen = false,
                HideMouseCursorInGame = true,
                AggressiveWindowHiding = false,
                HideAllNonExclusiveFullscreenWindows = false,
                StartupLoadDelay = 5_000,
                UsePauseScreen = true,
                SuspendProcessOnPause = true,
                ForcefulPauseScreenActivation = true,
                PauseAutoHotkeyScript = LocalDbEmulator.GetPauseAutoHotkeyScript(EmulatorName),
                ResumeAutoHotkeyScript = LocalDbEmulator.GetResumeAutoHotkeyScript(EmulatorName),
                ResetAutoHotkeyScript = LocalDbEmulator.GetResetAutoHotkeyScript(EmulatorName),
                SaveStateAutoHotkeyScript = LocalDbEmulator.GetSaveStateAutoHotkeyScript(EmulatorName),
                LoadStateAutoHotkeyScript = LocalDbEmulator.GetLoadStateAutoHotkeyScript(EmulatorName),
                SwapDiscsAutoHotkeyScript = LocalDbEmulator.GetSwapDiscsAutoHotkeyScript(EmulatorName),
                AutoHotkeyScript = LocalDbEmulator.GetAutoHotkeyScript(EmulatorName),
                ExitAutoHotkeyScript = LocalDbEmulator.GetExitAutoHotkeyScript(EmulatorName)
            };

            // Blocks on the async database call. When no database entry exists, the list of mapped
            // platforms is empty.
            var platformMaps = GamesDb.GetEmulatorsByNameWithPlatformsAsync(EmulatorName).GetAwaiter().GetResult().FirstOrDefault()?.Platforms ?? [];
            foreach (var dbPlatform in platformMaps)
            {
                emulator.Platforms.Add(new EmulatorPlatform(
                    emulator.Id,
                    dbPlatform.Platform,
                    dbPlatform.CommandLine,
                    Root.DataManager.GetDefaultEmulatorExistsForPlatform($"MAME {versionToken}", dbPlatform.Platform) is false,
                    false
                ));

                // lets attach the emulator to games!
                foreach (var localPlatform in Root.DataManager.Platforms.Values.Where(p =>
                    p.ScrapeAs?.Equals(dbPlatform.Platform) is true || p.Name?.Equals(dbPlatform.Platform) is true))
                {
                    // Local platforms match a database platform by ScrapeAs or by Name, and games
                    // are then matched by platform name.
                    foreach (var game in Root.DataManager.Games.Values.Where(g =>
                        g.Platform.Equals(localPlatform.Name)))
                    {
                        // Only games whose emulator id is the all-zero Guid string are reassigned,
                        // so games with an emulator keep it. Additional applications follow the
                        // same rule.
                        if (game.EmulatorId?.Equals(Guid.Empty.ToString()) is true)
                            game.EmulatorId = emulator.Id;
                        if (game.AdditionalApplications is null)
                            continue;

                        foreach (var ad in game.AdditionalApplications.Where(ad =>
                            ad.EmulatorId?.Equals(Guid.Empty.ToString()) is true))
                            ad.EmulatorId = emulator.Id;
                    }
                }
            }

            // "Arcade", empty platforms and platforms the database already maps get no extra
            // mapping, because they come from the database mappings above.
            if (string.IsNullOrWhiteSpace(args?.Platform) ||
                args.Platform == "Arcade" || platformMaps.Any(p => p.Platform == args.Platform))
                return new(emulator);

            // if there is a platform we are installing for which
            // is not in the database, lets register that too
            emulator.Platforms.Add(new(
                emulator.Id,
                args.Platform,
                null,
                Root.DataManager.GetDefaultEmulatorExistsForPlatform($"MAME {versionToken}", args.Platform) is false,
                false
            ));

            // The extra platform has no command line of its own, so the emulator's default command
            // line applies.
            return new EmulatorInstallResponse(emulator);
        }

        public override EmulatorSupportResponse IsPlatformSupported(string platform)
        {
            // Only "arcade" and "mame" are accepted, compared without regard to case; both
            // response flags get the same value.
            bool supported = string.Equals(platform, "arcade", StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(platform, "mame", StringComparison.InvariantCultureIgnoreCase);

            return new EmulatorSupportResponse(supported, supported);
        }

        /// <summary>
        /// Always reports no update and a null version, whatever emulator is passed.
        /// </summary>
        public override bool IsUpdateAvailable(IEmulator emulator, out EmulatorControllerVersion version)
        {
            version = null;
            return false;
        }

        /// <summary>
        /// Runs synchronously and throws HttpRequestException on a non-success status.
        /// </summary>
        private static string DownloadString(string url, string referer = null)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            // Any non-null referer only triggers the header, which is always "request"; GitHub's
            // API rejects requests without a User-Agent.
            if (referer != null)
                request.Headers.UserAgent.ParseAdd("request");
            using HttpResponseMessage httpResponseMessage = client.Send(request);
            httpResponseMessage.EnsureSuccessStatusCode();
            return httpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        private static partial class RegexLib
        {
            // Windows 64-bit only signal (explicit)
            [GeneratedRegex(@"(?:64bit|x64|x86[-_]?64|win64|win[-_]?x64|windows[-_]?x64|windows64)", RegexOptions.IgnoreCase)]
            public static partial Regex Windows64AssetPatternRegex();

            /// <summary>
            /// Matches the token in parentheses that MAME prints on its first -help line, such as
            /// "(mame0261)"; the case must match exactly.
            /// </summary>
            [GeneratedRegex(@"\(mame\d{4}\)")]
            public static partial Regex MameVersionTokenRegex();
        }
    }
}
