/*
 * Connects the host application to RetroArch installs: it finds, imports and groups save files and
 * save states, lists BIOS needs, installs or updates RetroArch and its cores, and prepares
 * RetroAchievements settings for a launch. Save locations come from reading retroarch.cfg beside
 * the emulator through LoadConfiguration. GetGameSaveDirectory and GetSaveStateDirectory feed both
 * GetSaves and AddSaveFile. Files with the three Saturn extensions form one group keyed by base
 * name, which GetSaturnGroupId, GetCompanionSaveFiles and TryComputeSaveSignature all build on.
 * Downloads go through one shared HttpClient and end as 7z archives that SevenZip renames and
 * extracts beside the install folder.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken;
using Unbroken.ValtaLor;
using Unbroken.ValtaLor.LocalDb;
using Unbroken.ValtaLor.Properties;
using Unbroken.ValtaLor.Windows;
using Unbroken.ValtaLor.Windows.Data;
using Unbroken.ValtaLor.Windows.RetroArch.Models;
using Unbroken.ValtaLor.Windows.Search;
using System.Net.Http;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using System.Data;

namespace Unbroken.ValtaLor.Windows.RetroArch
{
    public partial class RetroArchPlugin : EmulatorPlugin, IEmulatorWithCores
    {
        /// <summary>
        /// Collects every stdout and stderr line from one --version run. GetCurrentVersion swaps in
        /// a fresh bag before each run. Process_GetVersionDataReceived appends to it from the
        /// process's reader threads, which is why a thread-safe collection is used.
        /// </summary>
        private ConcurrentBag<string> versionOutputLines = new ConcurrentBag<string>();

        /// <summary>
        /// One static HttpClient serves every page fetch and file download; reusing a single
        /// instance rather than creating one per request is the usual way to avoid exhausting
        /// sockets.
        /// </summary>
        private static readonly HttpClient client = new();

        /// <summary>
        /// The extensions that make up one Saturn save set. Every Saturn helper tests membership in
        /// this array ignoring case, and CopySaturnCompanionFiles walks it in this order.
        /// </summary>
        private static readonly string[] saturnSaveExtensions = new[] { ".bcr", ".bkr", ".smpc" };

        #region EmulatorPlugin Members

        public RetroArchPlugin()
        {
        }

        public override string EmulatorName => "RetroArch";

        /// <summary>
        /// Reports whether a file is a non-primary member of a Saturn save set. .bkr and .smpc give
        /// true; .bcr, any other extension and blank paths give false. For example A.BKR is
        /// secondary and A.bcr is not, which matches the .bcr-first rank in GetSaturnExtensionRank.
        /// </summary>
        public override bool IsSecondarySaveFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            var extension = Path.GetExtension(filePath);
            if (!saturnSaveExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                return false;

            return !extension.Equals(".bcr", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists the other Saturn files that sit next to a primary save and share its base name, in
        /// .bcr, .bkr, .smpc order. A case-insensitive path comparison leaves out the primary
        /// itself, and non-Saturn or blank input yields an empty list.
        /// </summary>
        public override IReadOnlyList<string> GetCompanionSaveFiles(string primaryFilePath)
        {
            if (string.IsNullOrWhiteSpace(primaryFilePath))
                return Array.Empty<string>();

            var extension = Path.GetExtension(primaryFilePath);
            if (!saturnSaveExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                return Array.Empty<string>();

            var directory = Path.GetDirectoryName(primaryFilePath);
            var baseName = Path.GetFileNameWithoutExtension(primaryFilePath);
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(baseName))
                return Array.Empty<string>();

            var companions = new List<string>();

            // Example: for the primary D:\s\A.bkr with A.bcr and A.smpc present, the result is
            // D:\s\A.bcr then D:\s\A.smpc; A.bkr is left out because it equals the primary.
            var bcrPath = Path.Combine(directory, baseName + ".bcr");
            if (File.Exists(bcrPath) && !bcrPath.Equals(primaryFilePath, StringComparison.OrdinalIgnoreCase))
                companions.Add(bcrPath);

            var bkrPath = Path.Combine(directory, baseName + ".bkr");
            if (File.Exists(bkrPath) && !bkrPath.Equals(primaryFilePath, StringComparison.OrdinalIgnoreCase))
                companions.Add(bkrPath);

            var smpcPath = Path.Combine(directory, baseName + ".smpc");
            if (File.Exists(smpcPath) && !smpcPath.Equals(primaryFilePath, StringComparison.OrdinalIgnoreCase))
                companions.Add(smpcPath);

            return companions;
        }

        /// <summary>
        /// Gives a save its group id and display name when it is a Saturn save, judged by the
        /// file's extension or by the word saturn in its core name. Both outs stay null whenever
        /// the method returns false. The id comes from GetSaturnGroupId, so every file of one set
        /// lands in the same group.
        /// </summary>
        public override bool TryGetSaveGroupInfo(GameSaveBase save, string primaryFilePath, out string saveGroupId, out string saveGroupName)
        {
            saveGroupId = null;
            saveGroupName = null;

            if (save == null)
                return false;

            // An explicit primary path takes precedence over the save's own location, so callers
            // can ask about a file other than the one stored on the record.
            var filePath = !string.IsNullOrWhiteSpace(primaryFilePath) ? primaryFilePath : save.FileLocation;
            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            var extension = Path.GetExtension(filePath);
            var isSaturnFile = saturnSaveExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
            var isSaturnContext = !string.IsNullOrWhiteSpace(save.EmulatorCore) && save.EmulatorCore.Contains("saturn", StringComparison.OrdinalIgnoreCase);
            if (!isSaturnFile && !isSaturnContext)
                return false;

            // Example: D:\s\Game.bkr gives the id saturn-game and the name Game; the name keeps
            // its case while the id is lowercased.
            var baseName = Path.GetFileNameWithoutExtension(filePath);
            if (string.IsNullOrWhiteSpace(baseName))
                return false;

            saveGroupId = GetSaturnGroupId(baseName);
            saveGroupName = baseName;
            return true;
        }

        /// <summary>
        /// Only ids beginning with saturn, as every id from GetSaturnGroupId does, are used for
        /// persisted matching. A null save or a blank id returns false.
        /// </summary>
        public override bool UseSaveGroupIdForPersistedMatch(GameSaveBase save)
        {
            return save != null &&
                   !string.IsNullOrWhiteSpace(save.SaveGroupId) &&
                   save.SaveGroupId.StartsWith("saturn", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds one fingerprint for a whole Saturn save set, so a change to any member changes
        /// it. Each existing sibling is hashed with MD5, and its lowercased file name and uppercase
        /// hex hash are joined into a line. The UTF-8 bytes of all the lines are then hashed again.
        /// Returns false with a null signature when the primary is missing, the save is not Saturn,
        /// no sibling exists, or any read fails.
        /// </summary>
        public override bool TryComputeSaveSignature(GameSaveBase save, string emulatorApplicationPath, out string signature)
        {
            signature = null;
            if (save == null)
                return false;

            var primaryPath = save.FileLocation;
            if (string.IsNullOrWhiteSpace(primaryPath) || !File.Exists(primaryPath))
                return false;

            if (!TryIsSaturnSave(save, primaryPath))
                return false;

            var directory = Path.GetDirectoryName(primaryPath);
            var baseName = Path.GetFileNameWithoutExtension(primaryPath);
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(baseName))
                return false;

            // Sorting by full path makes the line order independent of which file is the primary.
            // Since directory and base name are shared, the order comes down to .bcr, .bkr, .smpc.
            // Example: with A.bkr and A.bcr present, the text is the A.bcr line then the A.bkr
            // line, whichever one the save points at.
            var saturnFiles = saturnSaveExtensions
                .Select(extension => Path.Combine(directory, baseName + extension))
                .Where(File.Exists)
                .Select(path => path)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (saturnFiles.Count == 0)
                return false;

            try
            {
                var signatureText = new StringBuilder();
                foreach (var path in saturnFiles)
                {
                    // FileShare.ReadWrite lets the hash be read even while the emulator still
                    // holds the save open for writing.
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var hashBytes = MD5.HashData(stream);
                    // Including the file name means two sets whose members hold identical bytes
                    // under different extensions still produce different signatures.
                    signatureText.Append(Path.GetFileName(path).ToLowerInvariant());
                    signatureText.Append('|');
                    signatureText.Append(Convert.ToHexString(hashBytes).ToUpperInvariant());
                    signatureText.AppendLine();
                }

                // AppendLine uses Environment.NewLine, so the bytes hashed here include those line
                // breaks; changing the separator would change every stored signature.
                var combinedBytes = Encoding.UTF8.GetBytes(signatureText.ToString());
                signature = Convert.ToHexString(MD5.HashData(combinedBytes)).ToUpperInvariant();
                return true;
            }
            catch
            {
                // An I/O or access error on any member abandons the signature rather than
                // returning a partial one.
                return false;
            }
        }

        /// <summary>
        /// Saturn test used by TryComputeSaveSignature: true for a Saturn extension or for a core
        /// name containing saturn. Unlike IsSaturnSaveContext, it never looks at the game's
        /// platform.
        /// </summary>
        private static bool TryIsSaturnSave(GameSaveBase save, string path)
        {
            var extension = Path.GetExtension(path);
            var isSaturnFile = saturnSaveExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
            var isSaturnCore = !string.IsNullOrWhiteSpace(save.EmulatorCore) && save.EmulatorCore.Contains("saturn", StringComparison.OrdinalIgnoreCase);
            return isSaturnFile || isSaturnCore;
        }

        /// <summary>
        /// Downloads the cores archive for the given stable version to a fresh temp .7z file and
        /// returns its path. A cancellation removes the partial file and returns null. Any other
        /// failure is rethrown as InvalidOperationException carrying the download error text.
        /// </summary>
        private static string DownloadCores(string version, Action<long, long> progressAction, Func<bool> getCancelledFunc)
        {
            var url = $"https://buildbot.libretro.com/stable/{version}/windows/x86_64/RetroArch_cores.7z";
            var destinationPath = Paths.GetTempFilePath() + ".7z";

            try
            {
                DownloadFile(url, destinationPath, progressAction, getCancelledFunc);
                return destinationPath;
            }
            catch (OperationCanceledException)
            {
                // Cleanup is best effort: a failure to delete the partial archive is swallowed, so
                // the caller still sees a plain cancellation.
                try
                {
                    if (File.Exists(destinationPath))
                        File.Delete(destinationPath);
                }

                catch
                {
                }
                return null;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(Strings.ErrorUnableToDownloadRetroArch, e);
            }
        }

        /// <summary>
        /// Runs after an import when the user opts in. For every RetroArch emulator it makes sure
        /// each imported platform has an emulator platform entry and that the matching core file
        /// exists beside retroarch.exe. One missing core triggers a single full cores download and
        /// extraction for that emulator through UpdateCores. Platforms that are already covered
        /// cause no download.
        /// </summary>
        private static void DownloadMissingCores(IEnumerable<IEmulator> emulators, IEnumerable<string> platforms, Action<double> progressAction, Func<bool> getCancelledFunc)
        {
            // The RetroArch platform list from the games database is fetched once and reused for
            // every emulator and platform. An unknown emulator yields an empty list, so no
            // platform entries get added.
            var dbPlatforms = GamesDb.GetEmulatorsByNameWithPlatformsAsync("RetroArch").GetAwaiter().GetResult().FirstOrDefault()?.Platforms ?? new List<Unbroken.ValtaLor.LocalDb.DbModels.DbEmulatorPlatform>();
            var platformList = platforms.ToList();
            foreach (var emulator in emulators ?? Array.Empty<IEmulator>())
            {
                var coreUpdateNeeded = false;
                foreach (var platform in platformList)
                {
                    // The imported platform name is matched against the emulator's existing
                    // entries ignoring case; a new entry is built from the database only when none
                    // matches.
                    var platformRecord = emulator?.GetAllEmulatorPlatforms().FirstOrDefault(p => p.Platform?.Equals(platform, StringComparison.OrdinalIgnoreCase) ?? false);
                    if (platformRecord == null)
                    {
                        // Look up official name
                        var officialPlatformName = GamesDb.GetValidPlatformNameAsync(platform).GetAwaiter().GetResult();
                        // A platform name the database cannot resolve, or one with no RetroArch
                        // entry, is skipped entirely, including the core check below.
                        if (string.IsNullOrWhiteSpace(officialPlatformName))
                            continue;

                        var corePlatformRecord = dbPlatforms.FirstOrDefault(p => p.Platform == officialPlatformName);
                        if (corePlatformRecord == null)
                            continue;

                        if (emulator != null)
                        {
                            // Add Platform
                            var newPlatformRecord = emulator.AddNewEmulatorPlatform();
                            newPlatformRecord.Platform = platform;
                            newPlatformRecord.CommandLine = corePlatformRecord.CommandLine;
                            // The new entry becomes the platform's default only when no default
                            // emulator exists for it yet, so an existing choice is never
                            // displaced. M3U disc loading starts off.
                            newPlatformRecord.IsDefault = !Root.DataManager.GetDefaultEmulatorExistsForPlatform(emulator.Title, platform);
                            newPlatformRecord.M3uDiscLoadEnabled = false;
                        }
                    }
                    // The core check needs a real install folder; an emulator with no application
                    // path, or whose folder is missing, never triggers a download.
                    if (!string.IsNullOrWhiteSpace(emulator?.ApplicationPath))
                    {
                        var handlerFilesFolder = Path.GetDirectoryName(emulator.ApplicationPath);
                        if (!string.IsNullOrWhiteSpace(handlerFilesFolder) && Directory.Exists(handlerFilesFolder))
                        {
                            var expectedCoreFilePath = Path.Combine(handlerFilesFolder, LocalDbWindows.GetRetroArchCoreFileName(platformRecord?.CommandLine));
                            if (!File.Exists(expectedCoreFilePath))
                            {
                                coreUpdateNeeded = true;
                            }
                        }
                    }
                }
                // The download runs at most once per emulator, after all platforms are checked,
                // because UpdateCores always fetches the whole cores archive rather than a single
                // core.
                if (coreUpdateNeeded)
                {
                    UpdateCores(emulator, progressAction, getCancelledFunc);
                }
            }
        }

        /// <summary>
        /// Same flow as DownloadCores, but for the main RetroArch archive of the given version: a
        /// temp .7z path on success, null after cleanup on cancellation, and
        /// InvalidOperationException on any other error.
        /// </summary>
        private static string DownloadRelease(string version, Action<long, long> progressAction, Func<bool> getCancelledFunc)
        {
            var url = $"https://buildbot.libretro.com/stable/{version}/windows/x86_64/RetroArch.7z";
            var destinationPath = Paths.GetTempFilePath() + ".7z";

            try
            {
                DownloadFile(url, destinationPath, progressAction, getCancelledFunc);
                return destinationPath;
            }
            catch (OperationCanceledException)
            {
                try
                {
                    if (File.Exists(destinationPath))
                        File.Delete(destinationPath);
                }

                catch
                {
                }
                return null;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(Strings.ErrorUnableToDownloadRetroArch, e);
            }
        }

        /// <summary>
        /// Copies an external save or state into the folder RetroArch uses for the target game or
        /// additional application, and returns a new record describing the copy. Each failed
        /// precondition returns an error response instead of throwing. The copy takes the content
        /// file's base name, the same name GetSaves searches for, and Saturn sets bring their
        /// sibling files along.
        /// </summary>
        public override AddSaveResponse AddSaveFile(AddSaveArgs args)
        {
            if (string.IsNullOrWhiteSpace(args.SaveToAdd?.FileLocation) || !File.Exists(args.SaveToAdd.FileLocation))
                return new AddSaveResponse("The save file doesn't exist!");

            var game = PluginHelper.DataManager.GetGameById(args.SaveToAdd.GameId);
            if (game == null)
                return new AddSaveResponse("Game doesn't exist!");

            // When the save belongs to an additional application, that application's emulator
            // replaces the game's; an unknown application id aborts.
            IAdditionalApplication app = null;
            var emulatorId = game.EmulatorId;
            if (!string.IsNullOrWhiteSpace(args.SaveToAdd.AdditionalApplicationId))
            {
                app = game.GetAllAdditionalApplications()?.FirstOrDefault(a => a.Id == args.SaveToAdd.AdditionalApplicationId);
                if (app == null)
                    return new AddSaveResponse("App doesn't exist!");
                emulatorId = app.EmulatorId;
            }

            if (string.IsNullOrWhiteSpace(emulatorId))
                return new AddSaveResponse("Can't get emulator record for game/app in question!");
            var emulator = PluginHelper.DataManager.GetEmulatorById(emulatorId);
            if (emulator == null)
                return new AddSaveResponse("Can't get emulator record game/app in question!");

            // The content path, taken from the app first and then the game, supplies the base name
            // of the destination file.
            var applicationPath = !string.IsNullOrWhiteSpace(app?.ApplicationPath) ? app.ApplicationPath : game.ApplicationPath;
            if (string.IsNullOrWhiteSpace(applicationPath))
                return new AddSaveResponse("No Game/App application path found!");

            string destinationPath;
            if (args.SaveToAdd is GameSaveState saveStateToAdd)
            {
                // Slot numbers map to state extensions: 0 gives .state, a positive slot n gives
                // .stateN with no separator (slot 3 gives .state3), and a negative slot gives
                // .state.auto. GetSaves reverses this mapping.
                var extension = ".state";
                if (saveStateToAdd.Slot > 0)
                    extension = ".state" + saveStateToAdd.Slot;
                else if (saveStateToAdd.Slot < 0)
                    extension = ".state.auto";

                // createIfMissing is true here, so a configured state folder that does not exist
                // yet is created instead of failing the import.
                var directory = GetSaveStateDirectory(emulator, game, app, true);
                if (string.IsNullOrWhiteSpace(directory))
                    return new AddSaveResponse("Couldn't determine where to place this save!");

                // Example: content C:\roms\Game.cue with slot 3 gives Game.state3 inside the state
                // folder.
                destinationPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(applicationPath) + extension);
            }
            else
            {
                var directory = GetGameSaveDirectory(emulator, game, app, true);
                if (string.IsNullOrWhiteSpace(directory))
                    return new AddSaveResponse("Couldn't determine where to place this save!");

                // In-game saves keep the source file's extension but take the content's base name:
                // importing D:\backup\old.srm for C:\roms\Game.cue gives Game.srm in the save
                // folder.
                destinationPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(applicationPath) + Path.GetExtension(args.SaveToAdd.FileLocation));
            }

            // An existing destination is overwritten only when the callback explicitly returns
            // true; a missing callback counts as refusal.
            if (File.Exists(destinationPath))
            {
                if (args.ShouldOverwriteFunc?.Invoke() != true)
                    return new AddSaveResponse("Operation cancelled by user!");
            }

            // The core name is parsed from the effective command line of the app, or of the game
            // when there is no app. It becomes the record's EmulatorCore and feeds the Saturn
            // test; when there is no -L match it stays empty.
            var commandLine = app?.GetEffectiveCommandLine() ?? game.GetEffectiveCommandLine();
            var core = string.Empty;
            var coreMatch = RegexLib.RetroArchCoreRegex().Match(commandLine);
            if (coreMatch.Success)
                core = coreMatch.Groups["core"].ToString();
            // IsSaturnSaveContext also checks the game's platform, so a Saturn game is detected
            // even when no core was parsed.
            var isSaturnSaveState = IsSaturnSaveContext(core, game);

            try
            {
                // The true argument lets File.Copy overwrite, which the confirmation above has
                // already approved.
                File.Copy(args.SaveToAdd.FileLocation, destinationPath, true);
                // Companions are copied only in a Saturn context, after the primary, and under the
                // destination's base name.
                if (isSaturnSaveState)
                    CopySaturnCompanionFiles(args.SaveToAdd.FileLocation, destinationPath);

                GameSaveBase saveToImport;
                if (args.SaveToAdd is GameSaveState existingSave)
                {
                    // For Saturn the group id is rebuilt from the destination base name, so the
                    // imported set joins the group GetSaves will produce for that content. Other
                    // saves keep the caller's group id, and blank group names fall back to fixed
                    // defaults.
                    saveToImport = new GameSaveState
                    {
                        GameId = existingSave.GameId,
                        AdditionalApplicationId = existingSave.AdditionalApplicationId,
                        FileLocation = destinationPath,
                        Slot = existingSave.Slot,
                        EmulatorFileName = Path.GetFileName(emulator.ApplicationPath),
                        EmulatorCore = core,
                        SaveGroupId = isSaturnSaveState ? GetSaturnGroupId(Path.GetFileNameWithoutExtension(destinationPath)) : existingSave.SaveGroupId,
                        SaveGroupName = !string.IsNullOrWhiteSpace(existingSave.SaveGroupName) ? existingSave.SaveGroupName : "My Save State",
                        Title = existingSave.Title
                    };
                }
                else
                {
                    // Anything that is not a GameSaveState is recreated as a GameSaveGame, which
                    // carries no slot.
                    saveToImport = new GameSaveGame
                    {
                        GameId = args.SaveToAdd.GameId,
                        AdditionalApplicationId = args.SaveToAdd.AdditionalApplicationId,
                        FileLocation = destinationPath,
                        EmulatorFileName = Path.GetFileName(emulator.ApplicationPath),
                        EmulatorCore = core,
                        SaveGroupId = isSaturnSaveState ? GetSaturnGroupId(Path.GetFileNameWithoutExtension(destinationPath)) : args.SaveToAdd.SaveGroupId,
                        SaveGroupName = !string.IsNullOrWhiteSpace(args.SaveToAdd.SaveGroupName) ? args.SaveToAdd.SaveGroupName : "My Save File",
                        Title = args.SaveToAdd.Title
                    };
                }

                return new AddSaveResponse(saveToImport);
            }
            catch
            {
                // A copy failure, whether of the primary or of a companion, becomes a single error
                // response.
                return new AddSaveResponse("Could not copy file to destination!");
            }
        }

        /// <summary>
        /// Keeps only emulators whose executable file name is retroarch.exe, ignoring case and
        /// folder. Entries without a path are dropped, and a null input gives an empty list.
        /// </summary>
        public override IEnumerable<IEmulator> GetApplicableEmulators(IEnumerable<IEmulator> emulators)
        {
            var results = new List<IEmulator>();
            if (emulators == null)
                return results;
            foreach (var emulator in emulators)
            {
                if (string.IsNullOrWhiteSpace(emulator?.ApplicationPath))
                    continue;

                if (Path.GetFileName(emulator.ApplicationPath)?.Equals("retroarch.exe", StringComparison.OrdinalIgnoreCase) == true)
                {
                    results.Add(emulator);
                }
            }
            return results;
        }

        /// <summary>
        /// Lists core names by scanning the cores folder beside the executable for DLLs and
        /// returning their names without extension; for example cores\abc_libretro.dll gives
        /// abc_libretro. Blank paths or a missing folder give an empty array.
        /// </summary>
        private static string[] GetAvailableCores(string retroarchFilePath)
        {
            if (string.IsNullOrWhiteSpace(retroarchFilePath))
                return Array.Empty<string>();

            var directoryName = Path.GetDirectoryName(retroarchFilePath);
            if (string.IsNullOrWhiteSpace(directoryName))
                return Array.Empty<string>();

            var coresFolder = FileHelper.GetFullPath(Path.Combine(directoryName, "cores"));
            if (!Directory.Exists(coresFolder))
                return Array.Empty<string>();

            var dllFilePaths = Directory.GetFiles(coresFolder, "*.dll");
            return dllFilePaths.Select(FileHelper.GetFileNameWithoutExtensionSafe).ToArray();
        }

        /// <summary>
        /// Platform-only BIOS lookup. With no install to read, the system folder is reset to its
        /// default, and the answer is the single required file the database lists for the platform,
        /// or nothing.
        /// </summary>
        public override IEnumerable<EmulatorBiosFile> GetBiosFilesForPlatform(string platform)
        {
            // Resets the static BiosFile.SystemFolder to system, so a folder set by an earlier
            // query that had an install path does not carry over.
            UpdateSystemPath(null);
            var dbPlatform = GamesDb.GetEmulatorsByNameWithPlatformsAsync("RetroArch").GetAwaiter().GetResult()?.FirstOrDefault()?
                .Platforms?.FirstOrDefault(p => string.Equals(p.Platform, platform, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(dbPlatform?.RequiredBiosFile))
                return Array.Empty<EmulatorBiosFile>();

            return new[] { new BiosFile(dbPlatform.RequiredBiosFile, true, null, null, null) };
        }

        /// <summary>
        /// BIOS lookup for a known install and command line. It points the shared system folder at
        /// the install's configured one, then reads the embedded tab-separated requirements table
        /// for rows of the core named after -L. If the core cannot be parsed, or parsing the table
        /// throws, it falls back to the database's single required file for the platform.
        /// </summary>
        public override IEnumerable<EmulatorBiosFile> GetBiosFilesForPlatform(string emulatorApplicationPath, string platform, string commandLine)
        {
            UpdateSystemPath(!string.IsNullOrWhiteSpace(emulatorApplicationPath) ? Path.GetDirectoryName(emulatorApplicationPath) : null);

            if (!string.IsNullOrWhiteSpace(emulatorApplicationPath) && !string.IsNullOrWhiteSpace(commandLine))
            {
                // RetroArchCoreFileRegex keeps dots inside the core file name, so a dotted name is
                // still captured whole.
                var coreMatch = RegexLib.RetroArchCoreFileRegex().Match(commandLine);
                if (coreMatch.Success)
                {
                    try
                    {
                        var coreFileName = coreMatch.Groups["corefile"].Value;
                        var groupsById = new Dictionary<string, EmulatorBiosGroup>();
                        var results = new List<EmulatorBiosFile>();
                        // Rows are split on CRLF and fields on tabs. The columns read are: 0 the
                        // core file name, 1 a platform filter, 2 to 5 BiosFile arguments with 5
                        // parsed as the required flag, and 6 to 9 an optional group id, name,
                        // default flag and last group argument.
                        foreach (var line in Resources.Bios_Requirements.Split("\r\n"))
                        {
                            var splitted = line.Split('\t');
                            // Core names compare ignoring case, so a row for abc_libretro also
                            // matches a command line naming ABC_libretro.dll.
                            if (string.Equals(coreFileName, splitted[0], StringComparison.InvariantCultureIgnoreCase))
                            {
                                // A blank platform column applies the row to every platform;
                                // otherwise the column must equal the requested platform, ignoring
                                // case.
                                if (string.IsNullOrWhiteSpace(splitted[1]) || string.Equals(splitted[1], platform, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // An unparseable required flag counts as not required, and a
                                    // blank column 4 becomes null.
                                    if (string.IsNullOrWhiteSpace(splitted[6]))
                                    {
                                        results.Add(new BiosFile(splitted[3], bool.TryParse(splitted[5], out var required) && required, splitted[2], !string.IsNullOrWhiteSpace(splitted[4]) ? splitted[4] : null, default));
                                    }
                                    else
                                    {
                                        // TryAdd keeps the group built from the first row with a
                                        // given id, so later rows of that group share one
                                        // EmulatorBiosGroup instance even if their name or default
                                        // columns differ.
                                        groupsById.TryAdd(splitted[6], new EmulatorBiosGroup(splitted[6], splitted[7], bool.TryParse(splitted[8], out var default_) && default_, splitted[9]));
                                        results.Add(new BiosFile(splitted[3], bool.TryParse(splitted[5], out var required) && required, splitted[2], !string.IsNullOrWhiteSpace(splitted[4]) ? splitted[4] : null, groupsById[splitted[6]]));
                                    }
                                }
                            }
                        }
                        // Once the core pattern matched and parsing succeeded, this list is final:
                        // a core with no rows for the platform gives an empty list, and the
                        // database is not consulted.
                        return results;
                    }
                    catch (Exception)
                    {

                        // Failover to less accurate methods
                    }
                }
            }

            // Failover to less accurate methods below...
            var dbPlatform = GamesDb.GetEmulatorsByNameWithPlatformsAsync("RetroArch").GetAwaiter().GetResult()?.FirstOrDefault()?
                            .Platforms?.FirstOrDefault(p => string.Equals(p.Platform, platform, StringComparison.OrdinalIgnoreCase));
            // Fallback: the first RetroArch database platform whose name matches, ignoring case,
            // supplies one required BIOS file with no further details.
            if (string.IsNullOrWhiteSpace(dbPlatform?.RequiredBiosFile))
                return Array.Empty<EmulatorBiosFile>();

            return new[] { new BiosFile(dbPlatform.RequiredBiosFile, true, null, null, null) };
        }

        /// <summary>
        /// Finds the installed version by running the executable hidden with --version and
        /// collecting both output streams into one bag. Returns null for a missing file, a start
        /// failure, or output with no line starting with Version: followed by a space.
        /// </summary>
        public override string GetCurrentVersion(string applicationPath)
        {
            if (string.IsNullOrWhiteSpace(applicationPath) || !File.Exists(applicationPath))
                return null;

            // A fresh bag for each call keeps lines from an earlier run out of this result.
            versionOutputLines = new ConcurrentBag<string>();
            var emulatorProcessStartInfo = new ProcessStartInfo
            {
                FileName = applicationPath,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (var versionProcess = new Process())
            {
                versionProcess.StartInfo = emulatorProcessStartInfo;
                versionProcess.EnableRaisingEvents = true;
                versionProcess.OutputDataReceived += Process_GetVersionDataReceived;
                versionProcess.ErrorDataReceived += Process_GetVersionDataReceived;

                try
                {
                    versionProcess.Start();
                    versionProcess.BeginErrorReadLine();
                    versionProcess.BeginOutputReadLine();
                    // The parameterless WaitForExit also waits for the asynchronous output readers
                    // to finish, so the bag is complete when it is read below.
                    versionProcess.WaitForExit();
                }
                catch
                {
                    return null;
                }

                var version = versionOutputLines.FirstOrDefault(l => l?.StartsWith("Version: ") ?? false);
                if (string.IsNullOrWhiteSpace(version))
                    return null;

                // The nine-character prefix Version: plus its space is removed and only the first
                // space-separated token is kept, so Version: A.B (extra) gives A.B. UpdateEmulator
                // compares this string with the latest published version.
                version = version.Remove(0, 9).Split(' ')[0];
                return version;
            }
        }

        /// <summary>
        /// Offers one import-time option, on by default; its id DownloadCores is what
        /// FireEmulatorImportAction checks for.
        /// </summary>
        public override IEnumerable<EmulatorImportAction> GetImportActions()
        {
            return new EmulatorImportAction[]
            {
                new BooleanEmulatorImportAction("DownloadCores", Strings.LabelDownloadRetroArchCore, true)
            };
        }

        public override PluginResponse FireEmulatorImportAction(ImportActionArgs args)
        {
            // Only a DownloadCores action set to true does anything. The imported games' emulators
            // are looked up, deduplicated and filtered to RetroArch installs, then passed with the
            // games' distinct platforms. Progress is reported under the core download label, and
            // cancellation comes from the import arguments. The response is always success, while
            // exceptions from DownloadMissingCores propagate.
            if (args.Action is BooleanEmulatorImportAction { Id: "DownloadCores", Value: true })
                DownloadMissingCores(GetApplicableEmulators(args.GamesImported.Select(g => PluginHelper.DataManager.GetEmulatorById(g.EmulatorId)).Distinct()), args.GamesImported.Select(g => g.Platform).Distinct(), p => args.ReportActionProgress(Strings.LabelDownloadRetroArchCore, p), args.ShouldCancelAction);
            return new PluginResponse(true);
        }

        /// <summary>
        /// Offers only the latest published version. Returns null when none was found, while errors
        /// from the fallback lookup propagate.
        /// </summary>
        public override IEnumerable<EmulatorControllerVersion> GetInstallableVersions()
        {
            var version = GetLatestVersionNumber();
            if (string.IsNullOrWhiteSpace(version))
                return null;

            return new[] { new EmulatorControllerVersion(version, version, null) };
        }

        /// <summary>
        /// Action to handle received data
        /// </summary>
        private void Process_GetVersionDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Runs on the process's reader threads for both streams; a null line, which marks the
            // end of a stream, is stored as an empty string.
            versionOutputLines.Add(e.Data ?? string.Empty);
        }

        /// <summary>
        /// Tries the build server's stable directory first. Any exception there, whether network,
        /// status code, or an entry that is not a version number, switches to the GitHub tags list.
        /// </summary>
        private static string GetLatestVersionNumber()
        {
            try
            {
                return GetLatestVersionNumberFromBuildBot();
            }
            catch (Exception)
            {
                return GetLatestVersionNumberFromGithub();
            }
        }

        /// <summary>
        /// Uses the first entry of the GitHub tags API response and strips leading v characters, so
        /// a tag vX.Y becomes X.Y. An empty response or an empty array throws with the parse error
        /// text.
        /// </summary>
        private static string GetLatestVersionNumberFromGithub()
        {
            // A non-null second argument turns on a User-Agent header; the GitHub API rejects
            // requests that lack one.
            var tagInfoPageString = DownloadString("https://api.github.com/repos/libretro/RetroArch/tags", "request");
            if (string.IsNullOrWhiteSpace(tagInfoPageString))
                throw new InvalidOperationException(Strings.ErrorParseRetroArchWebsite);

            var tagsArray = Newtonsoft.Json.Linq.JArray.Parse(tagInfoPageString);
            if (tagsArray.Count == 0)
                throw new InvalidOperationException(Strings.ErrorParseRetroArchWebsite);
            // The tag name is read dynamically as name.Value from the first array element, so the
            // API's own order decides which tag counts as the latest.
            return ((string)((dynamic)tagsArray[0]).name.Value).TrimStart('v');
        }

        /// <summary>
        /// Scrapes the stable directory listing. Every link of the form href="/stable/NAME/"
        /// contributes NAME parsed as a Version, and the highest one is returned. Throws when the
        /// page is blank, when a name is not a version, or when no link is found, which lets
        /// GetLatestVersionNumber fall back.
        /// </summary>
        private static string GetLatestVersionNumberFromBuildBot()
        {
            var tagInfoPageString = DownloadString("https://buildbot.libretro.com/stable/", "request");
            if (string.IsNullOrWhiteSpace(tagInfoPageString))
                throw new InvalidOperationException(Strings.ErrorParseRetroArchWebsite);

            var versions = new List<Version>();
            var index = 0;
            while (index >= 0 && index < tagInfoPageString.Length)
            {

                // Each search resumes from the last match; a result of 0 or -1 ends the scan.
                index = tagInfoPageString.IndexOf("<a href=\"/stable/", index, StringComparison.OrdinalIgnoreCase);
                if (index <= 0)
                    break;

                // 17 is the length of <a href="/stable/, so temp starts at the folder name, and
                // index2 then finds the closing /" that ends it.
                var temp = tagInfoPageString[(index + 17)..];

                var index2 = temp.IndexOf("/\"", StringComparison.OrdinalIgnoreCase);
                if (index2 <= 0)
                    break;

                temp = temp[..index2];

                versions.Add(new Version(temp));

                // Advancing by the name length moves the next search past the start of this link,
                // so the same link is not found twice.
                index += temp.Length;
            }

            // Version sorts each component numerically, so a minor part of 10 ranks above 9 where
            // a string sort would not; Last then picks the highest.
            versions.Sort();

            return versions.Last().ToString();
        }

        /// <summary>
        /// Slots offered for save states: -1 labelled Auto, which maps to the .state.auto file,
        /// then 0 to 9, eleven entries in all.
        /// </summary>
        public override IReadOnlyDictionary<int, string> GetPotentialSaveSlots()
        {
            var results = new Dictionary<int, string>();
            for (var i = -1; i < 10; i++)
            {
                results[i] = i < 0 ? "Auto" : i.ToString();
            }
            return results;
        }

        /// <summary>
        /// Finds existing saves, first for the given additional applications, then for games that
        /// have no application sharing their content path. For each item it resolves the core and
        /// looks up the save and state folders without creating them. It then builds GameSaveGame
        /// records from files named after the content and GameSaveState records from its state
        /// files. Missing folders simply contribute nothing.
        /// </summary>
        public override GetSavesResponse GetSaves(GetSavesArgs args)
        {
            var saves = new List<GameSaveBase>();
            //Check AdditionalApplications
            if (args.AdditionalApplications != null)
            {
                foreach (var app in args.AdditionalApplications)
                {
                    // Applications without a content path have no base name to match files
                    // against, so they are skipped.
                    if (string.IsNullOrWhiteSpace(app?.ApplicationPath))
                        continue;

                    var commandLine = app.GetEffectiveCommandLine();
                    var core = string.Empty;
                    var coreMatch = RegexLib.RetroArchCoreRegex().Match(commandLine);
                    if (coreMatch.Success)
                        core = coreMatch.Groups["core"].ToString();

                    // Save and state files are matched by this base name, so C:\roms\Game.cue is
                    // searched as Game.* and Game.state*.
                    var fileName = Path.GetFileNameWithoutExtension(app.ApplicationPath);
                    var game = PluginHelper.DataManager.GetGameById(app.GameId);
                    //In-Game Save Files
                    var gameSaveDir = GetGameSaveDirectory(args.Emulator, game, app);
                    // A null folder means the config is missing, a sorting option could not be
                    // resolved, or the folder does not exist yet.
                    if (gameSaveDir != null)
                    {
                        // The pattern Game.* picks up every file with that base name and any
                        // extension, Saturn members included.
                        var gameSaveFiles = Directory.GetFiles(gameSaveDir, fileName + ".*");
                        var processedSaturnFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Saturn sets are collected first and their files recorded in
                        // processedSaturnFiles, so each set becomes one grouped save instead of
                        // loose files below.
                        if (IsSaturnSaveContext(core, game))
                        {
                            foreach (var saturnSave in GetSaturnSaves(gameSaveFiles, game?.Id, app.Id, args.Emulator, core, processedSaturnFiles))
                                saves.Add(saturnSave);
                        }

                        // Only files not taken by a Saturn group are left for the ordinary rules.
                        var remainingSaveFiles = gameSaveFiles.Where(f => !processedSaturnFiles.Contains(f)).ToArray();

                        //FOUND ONE!
                        if (remainingSaveFiles.Length == 1)
                        {
                            // A single remaining file is taken as the save, whatever its
                            // extension.
                            saves.Add(new GameSaveGame
                            {
                                GameId = game?.Id,
                                AdditionalApplicationId = app.Id,
                                FileLocation = remainingSaveFiles[0],
                                EmulatorFileName = Path.GetFileName(args.Emulator?.ApplicationPath),
                                EmulatorCore = core,
                                SaveGroupName = "My Save File"
                            });
                        }
                        //FOUND A FEW!
                        else
                        {
                            // With several files, .srm and .mcr count as primary saves and each
                            // one present is added; when neither exists, every remaining file is
                            // added. With zero files this branch adds nothing.
                            var addedPrimary = false;
                            var orderedExtensions = new[] { ".srm", ".mcr" };
                            foreach (var extension in orderedExtensions)
                            {
                                // The extension comparison here is case-sensitive, so Game.SRM
                                // does not count as a primary and falls to the add-all branch.
                                var save = remainingSaveFiles.FirstOrDefault(f => Path.GetExtension(f) == extension);
                                if (!string.IsNullOrWhiteSpace(save))
                                {
                                    addedPrimary = true;
                                    saves.Add(new GameSaveGame
                                    {
                                        GameId = game?.Id,
                                        AdditionalApplicationId = app.Id,
                                        FileLocation = save,
                                        EmulatorFileName = Path.GetFileName(args.Emulator?.ApplicationPath),
                                        EmulatorCore = core,
                                        SaveGroupName = "My Save File"
                                    });
                                }
                            }

                            // No recognised primary was found, so nothing is filtered out and each
                            // file becomes its own save.
                            if (!addedPrimary)
                            {
                                foreach (var save in remainingSaveFiles)
                                {
                                    saves.Add(new GameSaveGame
                                    {
                                        GameId = game?.Id,
                                        AdditionalApplicationId = app.Id,
                                        FileLocation = save,
                                        EmulatorFileName = Path.GetFileName(args.Emulator?.ApplicationPath),
                                        EmulatorCore = core,
                                        SaveGroupName = "My Save File"
                                    });
                                }
                            }
                        }
                    }

                    //Save States
                    var saveStateDir = GetSaveStateDirectory(args.Emulator, game, app);
                    if (saveStateDir != null)
                    {
                        // Matches Game.state, Game.stateN and Game.state.auto, as well as any
                        // other file whose name begins with Game.state.
                        foreach (var stateFile in Directory.GetFiles(saveStateDir, fileName + ".state*"))
                        {
                            // Path.GetExtension returns only the last part. Game.state3 gives
                            // .state3 and slot 3, Game.state gives .state and slot 0, and
                            // Game.state.auto gives .auto, which is why .auto is tested for slot
                            // -1. Any other suffix that is not a number, such as in
                            // Game.state3.png, is skipped.
                            var slotSuffix = Path.GetExtension(stateFile).Replace(".state", string.Empty).Trim();
                            int slotNumber;
                            if (string.IsNullOrWhiteSpace(slotSuffix))
                                slotNumber = 0;
                            else if (string.Equals(slotSuffix, ".auto", StringComparison.OrdinalIgnoreCase) || string.Equals(slotSuffix, "auto", StringComparison.OrdinalIgnoreCase))
                                slotNumber = -1;
                            else if (!int.TryParse(slotSuffix, out slotNumber))
                                continue;

                            saves.Add(new GameSaveState
                            {
                                GameId = game?.Id,
                                AdditionalApplicationId = app.Id,
                                FileLocation = stateFile,
                                Slot = slotNumber,
                                EmulatorFileName = Path.GetFileName(args.Emulator?.ApplicationPath),
                                EmulatorCore = core,
                                SaveGroupName = "My Save State"
                            });
                        }
                    }
                }
            }

            //Check Games
            foreach (var game in args.Games ?? Array.Empty<IGame>())
            {
                if (string.IsNullOrWhiteSpace(game?.ApplicationPath))
                    continue;

                //Only consider games that doesn't have an additional application
                if (!(game.GetAllAdditionalApplications()?.Any(a => a.ApplicationPath == game.ApplicationPath) ?? false))
                {
                    // Games whose content path is shared by one of their additional applications
                    // are left to the application loop, so only standalone games reach here.
                    var commandLine = game.GetEffectiveCommandLine();
                    var core = string.Empty;
                    var coreMatch = RegexLib.RetroArchCoreRegex().Match(commandLine);
                    if (coreMatch.Success)
                        core = coreMatch.Groups["core"].ToString();

                    var fileName = Path.GetFileNameWithoutExtension(game.ApplicationPath);

                    //In-Game Save Files
                    var gameSaveDir = GetGameSaveDirectory(args.Emulator, game, null);
                    if (gameSaveDir != null)
                    {
                        var gameSaveFiles = Directory.GetFiles(gameSaveDir, fileName + ".*");
                        var processedSaturnFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (IsSaturnSaveContext(core, game))
                        {
                            foreach (var saturnSave in GetSaturnSaves(gameSaveFiles, game.Id, null, args.Emulator, core, processedSaturnFiles))
                                saves.Add(saturnSave);
                        }
                        var remainingSaveFiles = gameSaveFiles.Where(f => !processedSaturnFiles.Contains(f)).ToArray();

                        //FOUND ONE!
                        if (remainingSaveFiles.Length == 1)
                        {
                            // Game-level records carry no AdditionalApplicationId; otherwise the
                            // rules mirror the application loop above.
                            saves.Add(new GameSaveGame
                            {
                                GameId = game.Id,
                                FileLocation = remainingSaveFiles[0],
                                EmulatorFileName = Path.GetFileName(args.Emulator?.ApplicationPath),
                                EmulatorCore = core,
                                SaveGroupName = "My Save File"
                            });
                        }
                        //FOUND A FEW!
                        else
                        {
                            var addedPrimary = false;
                            var orderedExtensions = new[] { ".srm", ".mcr" };
                            foreach (var extension in orderedExtensions)
                            {
                                var save = remainingSaveFiles.FirstOrDefault(f => Path.GetExtension(f) == extension);
                                if (!string.IsNullOrWhiteSpace(save))
                                {
                                    addedPrimary = true;
                                    saves.Add(new GameSaveGame
                                    {
                                        GameId = game.Id,
                                        FileLocation = save,
                                        EmulatorFileName = Path.GetFileName(args.Emulator?.ApplicationPath),
                                        EmulatorCore = core,
                                        SaveGroupName = "My Save File"
                                    });
                                }
                            }

                            if (!addedPrimary)
                            {
                                foreach (var save in remainingSaveFiles)
                                {
                                    saves.Add(new GameSaveGame
                                    {
                                        GameId = game.Id,
                                        FileLocation = save,
                                        EmulatorFileName = Path.GetFileName(args.Emulator?.ApplicationPath),
                                        EmulatorCore = core,
                                        SaveGroupName = "My Save File"
                                    });
                                }
                            }
                        }
                    }
                    //Save States
                    var saveStateDir = GetSaveStateDirectory(args.Emulator, game, null);
                    if (saveStateDir != null)
                    {
                        // State files use the same slot decoding as in the application loop.
                        foreach (var stateFile in Directory.GetFiles(saveStateDir, fileName + ".state*"))
                        {
                            var slotSuffix = Path.GetExtension(stateFile).Replace(".state", string.Empty).Trim();
                            int slotNumber;
                            if (string.IsNullOrWhiteSpace(slotSuffix))
                                slotNumber = 0;
                            else if (string.Equals(slotSuffix, ".auto", StringComparison.OrdinalIgnoreCase) || string.Equals(slotSuffix, "auto", StringComparison.OrdinalIgnoreCase))
                                slotNumber = -1;
                            else if (!int.TryParse(slotSuffix, out slotNumber))
                                continue;

                            saves.Add(new GameSaveState
                            {
                                GameId = game.Id,
                                FileLocation = stateFile,
                                Slot = slotNumber,
                                EmulatorFileName = Path.GetFileName(args.Emulator?.ApplicationPath),
                                EmulatorCore = core,
                                SaveGroupName = "My Save State"
                            });
                        }
                    }
                }
            }

            return new GetSavesResponse(saves);
        }

        /// <summary>
        /// Turns raw files into one save per Saturn set. Only Saturn extensions are kept, and files
        /// are grouped by base name ignoring case. Every member is recorded in processedFiles, and
        /// the group's best-ranked member becomes FileLocation. The group id ties the set together
        /// for signature and companion handling.
        /// </summary>
        private static IEnumerable<GameSaveGame> GetSaturnSaves(IEnumerable<string> files, string gameId, string additionalApplicationId, IEmulator emulator, string coreName, ISet<string> processedFiles)
        {
            var results = new List<GameSaveGame>();
            var saturnGroups = files
                .Where(f => saturnSaveExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                .GroupBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.OrdinalIgnoreCase);

            foreach (var group in saturnGroups)
            {
                foreach (var file in group)
                    processedFiles?.Add(file);

                // Example: a group with A.bkr and A.smpc but no A.bcr gets A.bkr as its primary.
                var primary = group.OrderBy(f => GetSaturnExtensionRank(Path.GetExtension(f))).First();
                var saveGroupId = GetSaturnGroupId(group.Key);

                results.Add(new GameSaveGame
                {
                    GameId = gameId,
                    AdditionalApplicationId = additionalApplicationId,
                    FileLocation = primary,
                    EmulatorFileName = Path.GetFileName(emulator?.ApplicationPath),
                    EmulatorCore = coreName,
                    SaveGroupId = saveGroupId,
                    SaveGroupName = "My Save File"
                });
            }

            return results;
        }

        /// <summary>
        /// Builds the Saturn group id from a trimmed, lowercased base name: " Game " gives
        /// saturn-game, and a blank name gives just saturn. UseSaveGroupIdForPersistedMatch relies
        /// on the saturn prefix.
        /// </summary>
        private static string GetSaturnGroupId(string baseName)
        {
            if (string.IsNullOrWhiteSpace(baseName))
                return "saturn";
            return ("saturn-" + baseName.Trim()).ToLowerInvariant();
        }

        /// <summary>
        /// Ranks Saturn members when choosing a primary: .bcr 0, .bkr 1, .smpc 2, and anything else
        /// last.
        /// </summary>
        private static int GetSaturnExtensionRank(string extension)
        {
            if (extension.Equals(".bcr", StringComparison.OrdinalIgnoreCase))
                return 0;
            if (extension.Equals(".bkr", StringComparison.OrdinalIgnoreCase))
                return 1;
            if (extension.Equals(".smpc", StringComparison.OrdinalIgnoreCase))
                return 2;
            return int.MaxValue;
        }

        /// <summary>
        /// Decides whether a game uses Saturn-style multi-file saves. It returns true when the core
        /// name, the game's platform name, or that platform's ScrapeAs value contains saturn,
        /// ignoring case. A null game or a blank platform stops after the core check.
        /// </summary>
        private static bool IsSaturnSaveContext(string coreName, IGame game)
        {
            if (!string.IsNullOrWhiteSpace(coreName) && coreName.IndexOf("saturn", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (game == null || string.IsNullOrWhiteSpace(game.Platform))
                return false;

            if (game.Platform.IndexOf("saturn", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // Covers user-named platforms that are scraped as Saturn; the lookup uses the platform
            // dictionary keyed by the game's platform name.
            if (Root.DataManager?.Platforms != null && Root.DataManager.Platforms.TryGetValue(game.Platform, out var platform))
            {
                if (!string.IsNullOrWhiteSpace(platform?.ScrapeAs) && platform.ScrapeAs.IndexOf("saturn", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the Saturn siblings of an imported primary to the destination folder, renamed to
        /// the destination's base name. Importing D:\in\X.bcr as C:\saves\Game.bcr copies X.bkr to
        /// Game.bkr and X.smpc to Game.smpc. Only base names are used, so for a state such as
        /// X.state3 all three siblings of X are copied.
        /// </summary>
        private static void CopySaturnCompanionFiles(string sourcePrimaryPath, string destinationPrimaryPath)
        {
            var sourceDirectory = Path.GetDirectoryName(sourcePrimaryPath);
            var destinationDirectory = Path.GetDirectoryName(destinationPrimaryPath);
            if (string.IsNullOrWhiteSpace(sourceDirectory) || string.IsNullOrWhiteSpace(destinationDirectory))
                return;

            var sourceBase = Path.Combine(sourceDirectory, Path.GetFileNameWithoutExtension(sourcePrimaryPath));
            var destinationBase = Path.Combine(destinationDirectory, Path.GetFileNameWithoutExtension(destinationPrimaryPath));

            foreach (var extension in saturnSaveExtensions)
            {
                var sourceCompanion = sourceBase + extension;
                // The primary is skipped because the caller has already copied it.
                if (!File.Exists(sourceCompanion) || sourceCompanion.Equals(sourcePrimaryPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                var destinationCompanion = destinationBase + extension;
                // Sibling files already at the destination are overwritten without asking; the
                // prompt in AddSaveFile covered only the primary.
                File.Copy(sourceCompanion, destinationCompanion, true);
            }
        }

        /// <summary>
        /// Get the folder where In-Game saves are stored
        /// </summary>
        private static string GetGameSaveDirectory(IEmulator emulator, IGame game, IAdditionalApplication app, bool createIfMissing = false)
        {
            // Rebuilds RetroArch's save-file folder from retroarch.cfg beside the executable. The
            // base is the content folder or savefile_directory, then an optional content-folder
            // subfolder is added, then an optional core-name subfolder. A missing setting, an
            // unresolved core or any exception gives null. The folder is created only when
            // createIfMissing is set.
            try
            {
                if (string.IsNullOrWhiteSpace(emulator?.ApplicationPath))
                    return null;

                // The content path, from the app first and then the game, is what the
                // content-based options work from.
                var applicationPath = !string.IsNullOrWhiteSpace(app?.ApplicationPath) ? app.ApplicationPath : game?.ApplicationPath;
                if (string.IsNullOrWhiteSpace(applicationPath))
                    return null;

                var configFilePath = Path.Combine(Path.GetDirectoryName(emulator.ApplicationPath), "retroarch.cfg");
                if (!File.Exists(configFilePath))
                    return null;
                // LoadConfiguration strips the surrounding quotes, so the options compare against
                // a plain true.
                var configValues = LoadConfiguration(configFilePath);

                string folder;
                //Set folder to GetDirectoryName of applicationPath if toggle is enabled
                if (configValues.TryGetValue("savefiles_in_content_dir", out var valueOut) && valueOut == "true")
                    folder = Path.GetDirectoryName(applicationPath);
                else
                {
                    // A config without savefile_directory gives null rather than a guessed default
                    // location.
                    if (!configValues.TryGetValue("savefile_directory", out folder))
                        return null;

                    if (folder == null)
                        return null;

                    // A value starting with :\ is treated as relative to the emulator's folder.
                    // The two marker characters are removed, and the rest is resolved against the
                    // executable's directory, itself made absolute from NamingHelper.RootFolder.
                    // Example: :\saves with Emulators\RetroArch\retroarch.exe gives
                    // Emulators\RetroArch\saves under the root.
                    if (folder.StartsWith(":\\"))
                        folder = Path.GetFullPath(folder.Remove(0, 2), Path.GetDirectoryName(Path.GetFullPath(emulator.ApplicationPath, NamingHelper.RootFolder)));
                }

                //Set folder to GetFileName of GetDirectoryName if toggle is enabled
                if (configValues.TryGetValue("sort_savefiles_by_content_enable", out valueOut) && valueOut == "true")
                    folder = Path.Combine(folder, Path.GetFileName(Path.GetDirectoryName(applicationPath)));

                // The content option above appends the content's parent folder name, so
                // C:\roms\Console\Game.bin adds Console. The core name is appended after it,
                // giving base\Console\corename when both options are on.
                if (configValues.TryGetValue("sort_savefiles_enable", out valueOut) && valueOut == "true")
                {
                    //Let's determine the core name this way:
                    string emulatorCommand;
                    // 1. Check command line of the additional application
                    if (!string.IsNullOrWhiteSpace(app?.CommandLine))
                        emulatorCommand = app.CommandLine;
                    // 2. Check command line of the game
                    else if (!string.IsNullOrWhiteSpace(game?.CommandLine))
                        emulatorCommand = game.CommandLine;
                    // 3. Check command line for emulator platform
                    else
                    {
                        // With no command line on the app or game, the platform is needed to find
                        // the emulator's platform entry, so a blank platform gives null.
                        if (string.IsNullOrWhiteSpace(game?.Platform))
                            return null;
                        // Platform names compare exactly here. When no entry matches or its
                        // command line is blank, the emulator's own command line is the last
                        // resort.
                        emulatorCommand = emulator.GetAllEmulatorPlatforms()?.FirstOrDefault(p => p.Platform == game.Platform)?.CommandLine;
                        // 4. Check command line for emulator
                        if (string.IsNullOrWhiteSpace(emulatorCommand))
                            emulatorCommand = emulator.CommandLine;
                    }

                    if (string.IsNullOrWhiteSpace(emulatorCommand))
                        return null;
                    var coreMatch = RegexLib.RetroArchCoreRegex().Match(emulatorCommand);
                    if (!coreMatch.Success)
                        return null;

                    //Parse the core file for the corename then use GetFileName of the value from the core file
                    var corefilepath = Path.Combine(Path.GetDirectoryName(emulator.ApplicationPath), "info", $"{coreMatch.Groups["core"]}.info");
                    // The core name used for the folder comes from the core's .info file in the
                    // info folder beside the executable, not from the DLL name.
                    if (!File.Exists(corefilepath))
                        return null;

                    // The slice 12..^1 assumes the form corename = "Name": it drops the first
                    // twelve characters, up to and including the opening quote, and the closing
                    // quote. So corename = "Abc" gives Abc. A shorter line throws, and the outer
                    // catch returns null.
                    var corenameString = File.ReadLines(corefilepath).FirstOrDefault(l => l.StartsWith("corename"));
                    var corename = corenameString?[12..^1];
                    if (string.IsNullOrWhiteSpace(corename))
                        return null;

                    folder = Path.Combine(folder, corename);
                }

                if (string.IsNullOrWhiteSpace(folder))
                    return null;
                // Lookups from GetSaves pass createIfMissing as false, so a scan reports a missing
                // folder as null instead of creating it.
                if (!Directory.Exists(folder))
                {
                    if (!createIfMissing)
                        return null;
                    Directory.CreateDirectory(folder);
                }
                return folder;
            }
            catch
            {
                // Any failure in path handling, config reading or .info reading yields null, which
                // callers treat as no folder.
                return null;
            }
        }

        /// <summary>
        /// Same rules as GetGameSaveDirectory, applied to the savestate settings of retroarch.cfg.
        /// </summary>
        private static string GetSaveStateDirectory(IEmulator emulator, IGame game, IAdditionalApplication app, bool createIfMissing = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(emulator?.ApplicationPath))
                    return null;

                var applicationPath = !string.IsNullOrWhiteSpace(app?.ApplicationPath) ? app.ApplicationPath : game?.ApplicationPath;
                if (string.IsNullOrWhiteSpace(applicationPath))
                    return null;

                var configFilePath = Path.Combine(Path.GetDirectoryName(emulator.ApplicationPath), "retroarch.cfg");
                if (!File.Exists(configFilePath))
                    return null;
                var configValues = LoadConfiguration(configFilePath);

                string folder;
                //Set folder to GetDirectoryName of applicationPath if toggle is enabled
                if (configValues.TryGetValue("savestates_in_content_dir", out var valueOut) && valueOut == "true")
                    folder = Path.GetDirectoryName(applicationPath);
                else
                {
                    if (!configValues.TryGetValue("savestate_directory", out folder))
                        return null;

                    if (folder == null)
                        return null;

                    if (folder.StartsWith(":\\"))
                        folder = Path.GetFullPath(folder.Remove(0, 2), Path.GetDirectoryName(Path.GetFullPath(emulator.ApplicationPath, NamingHelper.RootFolder)));
                }

                //Set folder to GetFileName of GetDirectoryName if toggle is enabled
                if (configValues.TryGetValue("sort_savestates_by_content_enable", out valueOut) && valueOut == "true")
                    folder = Path.Combine(folder, Path.GetFileName(Path.GetDirectoryName(applicationPath)));

                if (configValues.TryGetValue("sort_savestates_enable", out valueOut) && valueOut == "true")
                {
                    //Let's determine the core name this way:
                    var emulatorCommand = app?.GetEffectiveCommandLine() ?? game?.GetEffectiveCommandLine();
                    // Unlike the save-file lookup, the core comes only from the effective command
                    // line of the app or game, with no fallback to the emulator platform or the
                    // emulator.
                    if (string.IsNullOrWhiteSpace(emulatorCommand))
                        return null;
                    var coreMatch = RegexLib.RetroArchCoreRegex().Match(emulatorCommand);
                    if (!coreMatch.Success)
                        return null;

                    //Parse the core file for the corename then use GetFileName of the value from the core file
                    var corefilepath = Path.Combine(Path.GetDirectoryName(emulator.ApplicationPath), "info", $"{coreMatch.Groups["core"]}.info");
                    if (!File.Exists(corefilepath))
                        return null;

                    var corenameString = File.ReadLines(corefilepath).FirstOrDefault(l => l.StartsWith("corename"));
                    var corename = corenameString?[12..^1];
                    if (string.IsNullOrWhiteSpace(corename))
                        return null;

                    folder = Path.Combine(folder, corename);
                }

                if (string.IsNullOrWhiteSpace(folder))
                    return null;
                if (!Directory.Exists(folder))
                {
                    if (!createIfMissing)
                        return null;
                    Directory.CreateDirectory(folder);
                }
                return folder;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets suggested core for platform
        /// </summary>
        private static string GetSuggestedCore(string platformName)
        {
            // Suggests a core for a platform from the games database. Entries are ordered with
            // recommended ones first, the first whose name matches ignoring case is taken, and its
            // command line goes through LocalDbWindows.GetCommandLineOrCore. A blank result or an
            // unknown platform gives null.
            if (string.IsNullOrWhiteSpace(platformName))
                return null;

            var dbPlatform = GamesDb.GetEmulatorsByNameWithPlatformsAsync("RetroArch").GetAwaiter().GetResult()?.FirstOrDefault()?.Platforms?.OrderBy(p => p.Recommended ? 0 : 1)
                .FirstOrDefault(p => p.Platform.Equals(platformName, StringComparison.InvariantCultureIgnoreCase));
            if (dbPlatform == null)
                return null;

            var commandLine = LocalDbWindows.GetCommandLineOrCore(true, dbPlatform.CommandLine, true);
            if (!string.IsNullOrWhiteSpace(commandLine))
                return commandLine.Trim();
            return null;
        }

        /// <summary>
        /// Installs RetroArch and its cores, or reinstalls them over an existing record. Both
        /// archives are downloaded, renamed so their top folder matches the target folder name,
        /// extracted into the target's parent, then deleted. An existing record only gets its
        /// application path refreshed. Otherwise a new record is built with default settings and
        /// platforms from the database, and unassigned games on those platforms are attached to it.
        /// </summary>
        public override EmulatorInstallResponse InstallEmulator(InstallEmulatorArgs args)
        {
            // Existing installs are updated in place in the folder of their executable; new ones
            // go to Emulators\RetroArch under the application root.
            var folder = !string.IsNullOrWhiteSpace(args.ExistingEmulator?.ApplicationPath) ? Path.GetDirectoryName(args.ExistingEmulator.ApplicationPath) : Path.Combine(NamingHelper.RootFolder, "Emulators", "RetroArch");
            // A version given in the arguments wins; otherwise the latest-version lookup runs,
            // which throws when both sources fail.
            var version = args.Version ?? GetLatestVersionNumber();
            // The release download fills the first half of the progress bar: 30 of 60 bytes
            // reports 0.25. The cores download below maps to 0.5 to 1.0.
            var path = DownloadRelease(version, (progressBytes, fileLength) => { args?.ReportProgressAction?.Invoke(Strings.LabelDownloadingRetroArch, string.Empty, ((double)progressBytes / fileLength) * 0.5); }, () => args?.ShouldCancelFunc?.Invoke() ?? false);

            // Cancellation during the download ends with an empty response before anything is
            // extracted; DownloadRelease has already removed the partial file.
            if (args?.ShouldCancelFunc?.Invoke() ?? false)
                return new EmulatorInstallResponse(string.Empty);

            //Begin Extraction
            Directory.CreateDirectory(folder);

            // The archive's top folder RetroArch-Win64 is renamed to the target's leaf name, and
            // extraction goes to the parent. For C:\X\Emulators\RetroArch the folder is renamed to
            // RetroArch and extracted into C:\X\Emulators, which lands it in the target. No rename
            // happens when the leaf already is RetroArch-Win64.
            var folderLeafName = Path.GetFileName(folder);
            //Rename RetroArch-Win64 to installed folder leaf dir name
            if (folderLeafName != "RetroArch-Win64" && !SevenZip.RenameArchiveFolder(path, "RetroArch-Win64", folderLeafName))
                throw new System.AccessViolationException(Strings.ErrorRetroArchArchive);

            //Extract RetroArch
            if (!SevenZip.Extract(path, new DirectoryInfo(folder).Parent?.FullName))
                throw new System.AccessViolationException(Strings.ErrorRetroArchArchive);

            //Delete 'RetroArch.7z' archive.
            try
            {
                // A failure to delete the archive is logged and ignored, since extraction has
                // already succeeded.
                File.Delete(path);
            }
            catch (Exception e)
            {
                Root.Logging.PublishIgnoredException(e);
            }

            //Download Cores Archive

            path = DownloadCores(version, (progressBytes, fileLength) => { args?.ReportProgressAction?.Invoke(Strings.LabelDownloadingRetroArch, string.Empty, 0.5 + (((double)progressBytes / fileLength) * 0.5)); }, () => args?.ShouldCancelFunc?.Invoke() ?? false);

            // A cancellation here leaves RetroArch extracted but without the cores archive.
            if (args?.ShouldCancelFunc?.Invoke() ?? false)
                return new EmulatorInstallResponse(string.Empty);

            //Rename RetroArch-Win64 to installed folder leaf dir name
            if (folderLeafName != "RetroArch-Win64" && !SevenZip.RenameArchiveFolder(path, "RetroArch-Win64", folderLeafName))
                throw new AccessViolationException(Strings.ErrorCouldNotExtractRetroArchCores);

            //Extract Cores
            if (!SevenZip.Extract(path, new DirectoryInfo(folder).Parent?.FullName))
                throw new AccessViolationException(Strings.ErrorCouldNotExtractRetroArchCores);

            //Delete 'RetroArch_cores.7z' archive.
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                Root.Logging.PublishIgnoredException(e);
            }

            //Return emulator record
            if (args?.ExistingEmulator != null)
            {
                // An existing record keeps all its settings and platforms; only its path is
                // pointed at the installed retroarch.exe, passed through
                // FileHelper.GetRelativePath.
                args.ExistingEmulator.ApplicationPath = FileHelper.GetRelativePath(Path.Combine(folder, "retroarch.exe"));
                return new EmulatorInstallResponse(args.ExistingEmulator);
            }

            // Defaults for a new RetroArch record, including the stock AutoHotkey scripts from
            // LocalDbEmulator for pause, resume, reset, states, disc swaps and exit.
            var emulator = new Windows.Data.Emulator
            {
                Title = "RetroArch",
                ApplicationPath = FileHelper.GetRelativePath(Path.Combine(folder, "retroarch.exe")),
                AdditionalFileTypes = ".bin;.compressed;.chd;.mcr;.srm",
                CommandLine = string.Empty,
                NoQuotes = false,
                NoSpace = false,
                HideConsole = true,
                FileNameWithoutExtensionAndPath = false,
                AutoExtract = true,
                UseStartupScreen = true,
                DisableShutdownScreen = false,
                HideMouseCursorInGame = true,
                AggressiveWindowHiding = false,
                HideAllNonExclusiveFullscreenWindows = false,
                StartupLoadDelay = 5000,
                UsePauseScreen = true,
                SuspendProcessOnPause = true,
                ForcefulPauseScreenActivation = true,
                PauseAutoHotkeyScript = LocalDbEmulator.GetPauseAutoHotkeyScript("RetroArch"),
                ResumeAutoHotkeyScript = LocalDbEmulator.GetResumeAutoHotkeyScript("RetroArch"),
                ResetAutoHotkeyScript = LocalDbEmulator.GetResetAutoHotkeyScript("RetroArch"),
                SaveStateAutoHotkeyScript = LocalDbEmulator.GetSaveStateAutoHotkeyScript("RetroArch"),
                LoadStateAutoHotkeyScript = LocalDbEmulator.GetLoadStateAutoHotkeyScript("RetroArch"),
                SwapDiscsAutoHotkeyScript = LocalDbEmulator.GetSwapDiscsAutoHotkeyScript("RetroArch"),
                AutoHotkeyScript = LocalDbEmulator.GetAutoHotkeyScript("RetroArch"),
                ExitAutoHotkeyScript = LocalDbEmulator.GetExitAutoHotkeyScript("RetroArch"),
            };

            // The database record is read once and drives both platform creation and the check for
            // the requested platform.
            var dbEmulator = GamesDb.GetEmulatorsByNameWithPlatformsAsync("RetroArch").GetAwaiter().GetResult()?.FirstOrDefault();
            var addedPlatform = false;

            //Add platform info for this emulator
            foreach (var dbPlatform in dbEmulator?.Platforms ?? new List<Unbroken.ValtaLor.LocalDb.DbModels.DbEmulatorPlatform>())
            {
                // The requested platform counts as covered only on an exact, case-sensitive name
                // match with a database platform.
                if (string.Equals(dbPlatform.Platform, args?.Platform))
                    addedPlatform = true;

                // Each database platform becomes an entry with its stored command line; it is the
                // default only where no default emulator exists yet.
                emulator.Platforms.Add(new EmulatorPlatform(
                        emulator.Id,
                        dbPlatform.Platform,
                        dbPlatform.CommandLine,
                        !Root.DataManager.GetDefaultEmulatorExistsForPlatform("RetroArch", dbPlatform.Platform)));

                // Local platforms match by Name or by ScrapeAs, so renamed platforms that are
                // scraped as a database platform are included.
                foreach (var localPlatform in Root.DataManager.Platforms.Values.Where(p => (p.ScrapeAs?.Equals(dbPlatform.Platform) ?? false) || (p.Name?.Equals(dbPlatform.Platform) ?? false)))
                {
                    foreach (var game in Root.DataManager.Games.Values.Where(g => g.Platform.Equals(localPlatform.Name)))
                    {
                        // Only games and applications whose EmulatorId is the empty GUID string
                        // are attached to the new emulator; those already assigned elsewhere keep
                        // their emulator.
                        if (game.EmulatorId?.Equals(Guid.Empty.ToString()) ?? false)
                            game.EmulatorId = emulator.Id;

                        if (game.AdditionalApplications != null)
                        {
                            foreach (var additionalApplication in game.AdditionalApplications.Where(a => a.EmulatorId?.Equals(Guid.Empty.ToString()) ?? false))
                                additionalApplication.EmulatorId = emulator.Id;
                        }
                    }
                }
            }

            //Couldn't find the neccessary platform info. We will need to construct it ourselves.
            if (!addedPlatform && !string.IsNullOrWhiteSpace(args?.Platform))
            {
                // Runs when the requested platform is not a database name: the command line is
                // borrowed from the database entry that matches the platform's ScrapeAs value, or
                // is left empty.
                var platform = Root.DataManager.GetPlatform(args.Platform);

                //Build RetroArch Commandline based on platform to establish the best match
                string? commandLine = null;
                if (!string.IsNullOrWhiteSpace(platform?.ScrapeAs))
                {
                    commandLine = dbEmulator?.Platforms?.FirstOrDefault(p => p.Platform.Equals(platform.ScrapeAs))?.CommandLine;
                }

                //Add platform info for this emulator
                emulator.Platforms.Add(new EmulatorPlatform(
                    emulator.Id,
                    args.Platform,
                    commandLine ?? string.Empty,
                    !Root.DataManager.GetDefaultEmulatorExistsForPlatform("RetroArch", args.Platform)));
            }

            return new EmulatorInstallResponse(emulator);
        }

        /// <summary>
        /// Support is a case-insensitive database lookup. When several entries share the name a
        /// recommended one wins, and the response also says whether it is recommended.
        /// </summary>
        public override EmulatorSupportResponse IsPlatformSupported(string platform)
        {
            var dbEmulator = GamesDb.GetEmulatorsByNameWithPlatformsAsync("RetroArch").GetAwaiter().GetResult()?.FirstOrDefault();
            var dbPlatform = dbEmulator?.Platforms?.Where(p => p.Platform.Equals(platform, StringComparison.InvariantCultureIgnoreCase)).OrderBy(p => p.Recommended ? 0 : 1).FirstOrDefault();
            if (dbPlatform == null)
                return new EmulatorSupportResponse(false, false);
            return new EmulatorSupportResponse(true, dbPlatform.Recommended);
        }

        /// <summary>
        /// Reads retroarch.cfg lines of the form key = "value" into a dictionary. It trims around
        /// the equals sign and removes the value's first and last characters, the quotes:
        /// savefile_directory = ":\saves" gives the key savefile_directory and the value :\saves. A
        /// later duplicate key overwrites an earlier one, and a blank or missing path gives an
        /// empty dictionary.
        /// </summary>
        private static Dictionary<string, string> LoadConfiguration(string filePath)
        {
            var settings = new Dictionary<string, string>();

            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return settings;

            foreach (var fileLine in File.ReadAllLines(filePath))
            {
                var keyValue = fileLine.Split(new[] { '=' }, StringSplitOptions.TrimEntries);
                settings[keyValue[0]] = keyValue[1][1..^1];
            }
            return settings;
        }


        /// <summary>
        /// Updates an existing RetroArch record by reinstalling the latest version into its folder.
        /// When the installed version string equals the latest one, it returns a not-performed
        /// response with a message instead. A failure while checking the version is logged, and the
        /// update goes ahead.
        /// </summary>
        public PluginResponse UpdateEmulator(InstallEmulatorArgs args)
        {
            if (string.IsNullOrWhiteSpace(args.ExistingEmulator?.ApplicationPath))
                throw new InvalidOperationException(Strings.ErrorNoRetroArchAppPath);

            var directoryName = Path.GetDirectoryName(args.ExistingEmulator.ApplicationPath);
            if (string.IsNullOrWhiteSpace(directoryName))
                throw new InvalidOperationException(Strings.ErrorNoRetroArchAppPath);

            var latestVersion = GetLatestVersionNumber();
            // A missing executable skips the comparison, so the install runs and puts it back.
            if (File.Exists(args.ExistingEmulator.ApplicationPath))
            {
                try
                {
                    if (GetCurrentVersion(args.ExistingEmulator.ApplicationPath) == latestVersion)
                        return new PluginResponse(false, "You are already on the latest version of RetroArch!");
                }
                catch (Exception e)
                {
                    Root.Logging.PublishIgnoredException(e);
                }
            }

            // ExistingEmulator is set, so InstallEmulator downloads into the same folder and only
            // rewrites the record's application path.
            return new RetroArchPlugin().InstallEmulator(args);
        }

        public override bool SupportsSaveManagement() => true;

        #endregion

        #region RetroAchievements

        /// <summary>
        /// Replaces the cores of an existing install with those from the latest release, using the
        /// same rename and extract-to-parent steps as InstallEmulator. Progress is the byte
        /// fraction from 0 to 1. getCancelledFunc must not be null, since it is called directly. A
        /// missing application path throws, as do rename or extraction failures.
        /// </summary>
        private static void UpdateCores(IEmulator emulator, Action<double> progressAction, Func<bool> getCancelledFunc)
        {
            var path = DownloadCores(GetLatestVersionNumber(), (progressBytes, fileLength) => { progressAction((double)progressBytes / fileLength); }, getCancelledFunc);

            // After a cancellation, DownloadCores has returned null and removed its file, so
            // nothing is extracted.
            if (getCancelledFunc())
                return;

            if (string.IsNullOrWhiteSpace(emulator?.ApplicationPath))
                throw new InvalidOperationException(Strings.ErrorNoRetroArchAppPath);

            //Rename RetroArch-Win64 to installed folder leaf dir name
            var folder = Path.GetDirectoryName(emulator.ApplicationPath);
            var folderLeafName = Path.GetFileName(folder);
            // A path with no directory part leaves nothing to extract into, so it throws.
            if (string.IsNullOrWhiteSpace(folder))
                throw new AccessViolationException(Strings.ErrorCouldNotExtractRetroArchCores);
            if (folderLeafName != "RetroArch-Win64" && !SevenZip.RenameArchiveFolder(path, "RetroArch-Win64", folderLeafName))
                throw new AccessViolationException(Strings.ErrorCouldNotExtractRetroArchCores);

            //Extract Cores
            if (!SevenZip.Extract(path, new DirectoryInfo(folder).Parent?.FullName))
                throw new AccessViolationException(Strings.ErrorCouldNotExtractRetroArchCores);

            //Delete 'RetroArch_cores.7z' archive.
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                Root.Logging.PublishIgnoredException(e);
            }
        }

        /// <summary>
        /// Sets the static BiosFile.SystemFolder used by the BIOS queries. Without a config it
        /// falls back to system. Otherwise it takes the value after the first equals sign of the
        /// first line starting with system_directory, removes the quotes and trims it. A leading :\
        /// marker is dropped so the result stays relative: system_directory = ":\system" gives
        /// system.
        /// </summary>
        private static void UpdateSystemPath(string emulatorRootFolder)
        {
            if (string.IsNullOrWhiteSpace(emulatorRootFolder) || !File.Exists(Path.Combine(emulatorRootFolder, "retroarch.cfg")))
            {
                BiosFile.SystemFolder = "system";
                return;
            }

            var systemLine = File.ReadAllLines(Path.Combine(emulatorRootFolder, "retroarch.cfg")).FirstOrDefault(l => l.StartsWith("system_directory"));
            if (systemLine == null || !systemLine.Contains('='))
            {
                BiosFile.SystemFolder = "system";
                return;
            }

            // Everything after the first equals sign is the value, so an equals sign inside the
            // path is kept.
            var systemFolder = systemLine[(systemLine.IndexOf('=') + 1)..].Replace("\"", "").Trim();
            if (systemFolder.StartsWith(":\\"))
                systemFolder = systemFolder[2..];
            BiosFile.SystemFolder = systemFolder;
        }

        public string[] GetAllAvailableCores(string emulatorFilePath)
        {
            return GetAvailableCores(emulatorFilePath);
        }

        /// <summary>
        /// Wraps GetSuggestedCore as an array with zero or one entry.
        /// </summary>
        public string[] GetSuggestedCores(string emulatorFilePath, string platform)
        {
            var core = GetSuggestedCore(platform);
            if (!string.IsNullOrWhiteSpace(core))
                return new[] { core };
            return Array.Empty<string>();
        }

        /// <summary>
        /// All RetroAchievements settings live in one file in the plugin's Config folder below the
        /// application root; null when the root folder is not set.
        /// </summary>
        private string GetAppendConfigFilePath()
        {
            if (string.IsNullOrWhiteSpace(NamingHelper.RootFolder))
                return null;
            return Path.Combine(NamingHelper.RootFolder, "Plugins", "RetroArch ValtaLor Integration", "Config", "RetroAchievements.cfg");
        }

        /// <summary>
        /// When credentials are supplied, writes them to the shared append-config file and returns
        /// the command line with --appendconfig pointing at it, so RetroArch layers these settings
        /// over retroarch.cfg for this launch. Without credentials the launch goes ahead unchanged.
        /// A write failure returns the exception message.
        /// </summary>
        public override PrepareForLaunchResponse PrepareEmulatorForLaunch(PrepareForLaunchArgs args)
        {
            // Do nothing when we aren't setting RetroAchievements
            if (args.RetroAchievementCredentials == null)
                return new PrepareForLaunchResponse(true);

            var path = GetAppendConfigFilePath();
            if (path == null)
                return new PrepareForLaunchResponse(false, "Couldn't find plugin's configuration folder!");

            // The Config folder is created first because File.WriteAllText does not create
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            try
            {
                var configBuilder = new StringBuilder();
                configBuilder.AppendLine("cheevos_enable = \"true\"");
                configBuilder.AppendLine($"cheevos_token = \"{args.RetroAchievementCredentials.Value.Token}\"");
                configBuilder.AppendLine($"cheevos_username = \"{args.RetroAchievementCredentials.Value.Username}\"");
                // Hardcore mode follows the emulator being launched, and is false when there is no
                // emulator.
                configBuilder.AppendLine($"cheevos_hardcore_mode_enable = \"{(args.EmulatorBeingLaunched?.EnableHardcoreAchievements ?? false ? "true" : "false")}\"");

                // The whole file is rewritten on each launch, replacing whatever
                // InjectRetroAchievementsCredentials or an earlier launch left there.
                File.WriteAllText(path, configBuilder.ToString());
                return new PrepareForLaunchResponse(true)
                {
                    NewCommandLine = args.CurrentCommandLine + " --appendconfig \"" + path + "\""
                };
            }
            catch (Exception e)
            {
                return new PrepareForLaunchResponse(false, e.Message);
            }
        }

        /// <summary>
        /// Reads the append-config file back to report the stored RetroAchievements state. Support
        /// is always reported as true; a missing or unreadable file reports disabled with no
        /// credentials.
        /// </summary>
        public override RetroAchievementSupportResponse SupportsRetroAchievements(string emulatorApplicationPath)
        {
            var configFilePath = GetAppendConfigFilePath();
            try
            {
                if (configFilePath != null && File.Exists(configFilePath))
                {
                    var isEnabled = false;
                    var hardcore = false;
                    string username = null;
                    string token = null;
                    var lines = File.ReadAllLines(configFilePath);
                    foreach (var line in lines)
                    {
                        // A flag counts as on when its line contains true anywhere. Values are
                        // recovered by removing the key name, every equals sign and every quote,
                        // then trimming, so cheevos_username = "abc" gives abc.
                        if (line.StartsWith("cheevos_enable"))
                            isEnabled = line.Contains("true");
                        else if (line.StartsWith("cheevos_hardcore_mode_enable"))
                            hardcore = line.Contains("true");
                        else if (line.StartsWith("cheevos_token"))
                            token = line.Replace("cheevos_token", string.Empty).Replace("=", string.Empty).Replace("\"", string.Empty).Trim();
                        else if (line.StartsWith("cheevos_username"))
                            username = line.Replace("cheevos_username", string.Empty).Replace("=", string.Empty).Replace("\"", string.Empty).Trim();
                    }
                    return new RetroAchievementSupportResponse(true, isEnabled, hardcore, username, token);
                }
            }
            catch (Exception)
            {

            }
            return new RetroAchievementSupportResponse(true, false, false);
        }

        /// <summary>
        /// Stores RetroAchievements settings in the append-config file that
        /// PrepareEmulatorForLaunch writes and SupportsRetroAchievements reads, overwriting it
        /// entirely. A write failure returns the exception message.
        /// </summary>
        public override PluginResponse InjectRetroAchievementsCredentials(InjectRetroAchievementsCredentialsArgs args)
        {
            var path = GetAppendConfigFilePath();
            if (path == null)
                return new PluginResponse(false, "Couldn't find plugin's configuration folder!");

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                var configBuilder = new StringBuilder();
                // The != false tests write true unless the flag is explicitly false.
                configBuilder.AppendLine($"cheevos_enable = \"{(args.IsEnabled != false ? "true" : "false")}\"");
                configBuilder.AppendLine($"cheevos_token = \"{args.Token}\"");
                configBuilder.AppendLine($"cheevos_username = \"{args.Username}\"");
                configBuilder.AppendLine($"cheevos_hardcore_mode_enable = \"{(args.HardcoreEnabled != false ? "true" : "false")}\"");

                File.WriteAllText(path, configBuilder.ToString());
                return new PluginResponse(true);
            }
            catch (Exception e)
            {
                return new PluginResponse(false, e.Message);
            }
        }

        #endregion


        /// <summary>
        /// Fetches a page synchronously and returns its body. Non-success status codes throw, and
        /// GetLatestVersionNumber relies on that to fall back.
        /// </summary>
        private static string DownloadString(string url, string referer = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (referer != null)
                request.Headers.UserAgent.ParseAdd("request");

            using var response = client.Send(request);
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Blocking wrapper over DownloadFileAsync for the synchronous install and core update
        /// paths.
        /// </summary>
        private static void DownloadFile(string url, string filePath, Action<long, long> progressAction = null, Func<bool> getCancelledFunc = null, Action<HttpRequestMessage> configureRequest = null, CancellationToken cancellationToken = default)
            => DownloadFileAsync(url, filePath, progressAction, getCancelledFunc, configureRequest, cancellationToken).GetAwaiter().GetResult();

        /// <summary>
        /// Streams a URL to a file and reports bytes received against the Content-Length, which is
        /// -1 when the server sends none. getCancelledFunc is polled after every chunk. A true
        /// result cancels the linked token and throws OperationCanceledException, which the callers
        /// catch in order to delete the partial file. Non-success status codes throw
        /// HttpRequestException.
        /// </summary>
        private static async Task DownloadFileAsync(string url, string filePath, Action<long, long> progressAction, Func<bool> getCancelledFunc, Action<HttpRequestMessage> configureRequest = null, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(url);
            ArgumentException.ThrowIfNullOrEmpty(filePath);

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            configureRequest?.Invoke(request);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // rather than buffered whole in memory.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            // The response stream is disposed through the await using on the next line.
            var responseStream = await response.Content.ReadAsStreamAsync(linkedCts.Token).ConfigureAwait(false);

            await using var responseStreamToDispose = responseStream.ConfigureAwait(false);
            // File.Create truncates any existing file. Both streams are disposed on the way out of
            // this method, so a caller's catch can delete the file after a cancellation.
            await using var fileStream = File.Create(filePath);
            // 81920 bytes is the default buffer size of .NET stream copying, which stays below the
            // large object heap threshold.
            var buffer = new byte[81920];
            var bytesReceived = 0L;
            int bytesRead;

            while ((bytesRead = await responseStream.ReadAsync(buffer, linkedCts.Token).ConfigureAwait(false)) > 0)
            {
                // The check runs after a chunk is read but before it is written, so the chunk read
                // at cancellation is dropped.
                if (getCancelledFunc?.Invoke() == true)
                {
                    // Cancelling the linked source also signals any operation sharing its token
                    // before the exception is raised.
                    await linkedCts.CancelAsync();
                    throw new OperationCanceledException(linkedCts.Token);
                }

                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), linkedCts.Token).ConfigureAwait(false);
                bytesReceived += bytesRead;
                // Example: after two full reads the progress reports 163840 bytes of the total.
                progressAction?.Invoke(bytesReceived, totalBytes);
            }
        }

        private static partial class RegexLib
        {
            /// <summary>
            /// Captures the core name after -L "cores\ up to the first dot, so -L
            /// "cores\abc_libretro.dll" gives abc_libretro. A name with an extra dot before .dll,
            /// such as a.b.dll, does not match.
            /// </summary>
            [GeneratedRegex(@"-L ""cores\\(?<core>[^\.]+).dll""")]
            public static partial Regex RetroArchCoreRegex();

            /// <summary>
            /// Captures the whole file name before .dll, dots included, so a.b.dll gives a.b;
            /// GetBiosFilesForPlatform compares this name against the requirements table.
            /// </summary>
            [GeneratedRegex(@"-L ""cores\\(?<corefile>.+)\.dll""")]
            public static partial Regex RetroArchCoreFileRegex();
        }
    }
}
