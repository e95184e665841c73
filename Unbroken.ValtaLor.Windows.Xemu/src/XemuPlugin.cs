/*
 * Integrates the Xemu emulator into the host launcher on Windows. It recognises existing Xemu
 * installs by executable name, reads their file version, and finds the newest Windows x86_64 build
 * through the GitHub releases API. InstallEmulator downloads and extracts that build and lifts a
 * wrapping folder so xemu.exe sits at the install root. It then writes xemu.toml through
 * PopulateConfigFile, briefly runs xemu hidden, and either updates an existing emulator record or
 * registers a new one, moving matching games and default platforms to it. PopulateConfigFile is
 * also called by GetBiosFilesForPlatform, and the folder paths it returns, relative to the
 * emulator folder, feed GetBiosFiles. All network calls share one static HttpClient and block on
 * their async results.
 */
using System;
using System.Net.Http.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Unbroken.ValtaLor.Plugins;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Windows.Xemu
{
    public class XemuPlugin : EmulatorPlugin
    {
        // Check the following:
        // - https://github.com/xemu-project/xemu/tags
        // - https://github.com/xemu-project/xemu/releases


        readonly string[] supportedPlatforms = ["Microsoft Xbox"];



        /// <summary>
        /// A single client is shared by every instance and every request: the release query, the
        /// archive download and the HDD image download.
        /// </summary>
        private static readonly HttpClient httpClient;

        static XemuPlugin()
        {
            httpClient = new HttpClient();
            // The GitHub API rejects requests that have no User-Agent header, so one is set once
            // here for all requests.
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("application/jsonResult");
        }



        public override string EmulatorName => "Xemu";



        /// <summary>
        /// Matches on the executable's file name only, case-insensitively. For example,
        /// "D:\Emu\XEMU.exe" is kept, but "D:\xemu\launcher.exe" is not. Null input gives an empty
        /// list, and null entries or blank paths are skipped through emu?.
        /// </summary>
        public override IEnumerable<IEmulator> GetApplicableEmulators(IEnumerable<IEmulator> emulators)
        {
            List<IEmulator> results = [];

            if (emulators == null)
            {
                return results;
            }

            foreach (var emu in emulators)
            {
                if (string.IsNullOrWhiteSpace(emu?.ApplicationPath) == false && Path.GetFileName(emu.ApplicationPath).Contains("xemu", StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(emu);
                }
            }

            return results;
        }

        public override string? GetCurrentVersion(string applicationPath)
        {
            try
            {
                // Reads the version from the executable's version resource. Any exception, such as
                // a bad path, becomes null.
                return FileVersionInfo.GetVersionInfo(applicationPath).FileVersion;
            }
            catch
            {
                return null;
            }
        }

        public override IEnumerable<EmulatorControllerVersion> GetInstallableVersions()
        {
            try
            {
                // Blocks the calling thread until the latest-release JSON arrives. A network or
                // HTTP error is caught below and returns an empty list.
                var latestReleaseJson = httpClient.GetStringAsync("https://api.github.com/repos/xemu-project/xemu/releases/latest").GetAwaiter().GetResult();

                if (string.IsNullOrWhiteSpace(latestReleaseJson))
                {
                    // Returns null here, not an empty list. InstallEmulator copes with this
                    // because it reads the result through a null-conditional call.
                    return default;
                }

                var downloadJson = JsonSerializer.Deserialize<XemuReleasesModel.DownloadResults>(latestReleaseJson);


                // Keeps the first asset whose name contains "windows-x86_64.zip" and does not
                // contain "-dbg-", so a debug build is never chosen. If no asset matches, the URL
                // is null and the method returns an empty list.
                var downloadUrl = downloadJson?.Assets?.Where(r => r.Name?.Contains("windows-x86_64.zip") == true && r.Name.Contains("-dbg-") == false).Select(r => r.BrowserDownloadUrl).FirstOrDefault();

                // At most one version is returned. Its download URL is what InstallEmulator later
                // reads as Identifier and downloads. The release name has its leading 'v' trimmed,
                // so "v1.2.3" shows as "1.2.3".
                return downloadUrl == null ? [] : [
                    new EmulatorControllerVersion(downloadUrl, downloadJson?.Name?.TrimStart('v') ?? string.Empty)
                ];
            }
            catch
            {
                return [];
            }
        }

        public override EmulatorInstallResponse InstallEmulator(InstallEmulatorArgs args)
        {
            // args.Version is passed straight to GetStreamAsync, so it must be a download URL.
            // When it is absent, the latest release's URL is used.
            var versionToInstall = args?.Version ?? GetInstallableVersions()?.FirstOrDefault()?.Identifier;
            string[] supportedPlatformNames;


            if (string.IsNullOrWhiteSpace(versionToInstall))
            {
                return new EmulatorInstallResponse("Could not determine which version of Xemu to install!");
            }

            var downloadedFile = Path.GetTempFileName() + ".7z";

            try
            {
                // The using declarations close both streams when the try block ends, so the file
                // is complete and closed before extraction reads it. Any download error returns a
                // failure response.
                using var remoteStream = httpClient.GetStreamAsync(versionToInstall!).GetAwaiter().GetResult();

                using var localStream = new FileStream(downloadedFile, FileMode.Create);
                remoteStream.CopyTo(localStream);
            }
            catch
            {
                return new EmulatorInstallResponse("Failed to download Xemu!");
            }

            if (!File.Exists(downloadedFile))
            {
                return new EmulatorInstallResponse("Failed to download Xemu!");
            }

            string targetPath;

            // An upgrade extracts into the folder of the existing executable, overwriting files
            // with the same names.
            if (args?.ExistingEmulator != null)
            {
                targetPath = Path.GetDirectoryName(args.ExistingEmulator.ApplicationPath)!;
            }
            else
            {
                // A new install takes the first free folder under the working directory:
                // "Emulators\Xemu", then "Xemu (1)", "Xemu (2)" and so on.
                targetPath = Path.Combine(Directory.GetCurrentDirectory(), "Emulators", "Xemu");

                var extraCount = 1;
                while (Directory.Exists(targetPath))
                {
                    targetPath = Path.Combine(Directory.GetCurrentDirectory(), "Emulators", $"Xemu ({extraCount})");
                    extraCount++;
                }
            }

            if (Directory.Exists(targetPath) == false)
            {
                Directory.CreateDirectory(targetPath);
            }

            // When extraction fails, the method returns at once and the downloaded file stays in
            // the temp folder.
            if (ZipExtract(downloadedFile, targetPath) == false)
            {
                return new EmulatorInstallResponse("Could not install Xemu because the archive could not be extracted; perhaps it is corrupt or files are in use?");
            }

            File.Delete(downloadedFile);


            // Some archives wrap everything in one folder. When exactly one xemu.exe exists
            // anywhere below targetPath, the contents of its folder are moved up to targetPath,
            // replacing entries with the same names. If there are zero or several matches, nothing
            // moves. Errors are swallowed, and later steps use whatever layout results.
            if (!File.Exists(Path.Combine(targetPath, "xemu.exe")))
            {
                try
                {
                    var foundFiles = Directory.GetFiles(targetPath, "xemu.exe", SearchOption.AllDirectories);
                    if (foundFiles.Length == 1)
                    {
                        var subFolder = Path.GetDirectoryName(foundFiles[0])!;
                        // Guards against treating targetPath itself as the subfolder, which would
                        // move its contents onto themselves and then delete it.
                        if (!string.Equals(subFolder, targetPath, StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (var dir in Directory.GetDirectories(subFolder))
                            {
                                var dirName = Path.GetFileName(dir);
                                var newDir = Path.Combine(targetPath, dirName);
                                if (Directory.Exists(newDir)) Directory.Delete(newDir, true);
                                Directory.Move(dir, newDir);
                            }
                            foreach (var file in Directory.GetFiles(subFolder))
                            {
                                var fileName = Path.GetFileName(file);
                                var newFile = Path.Combine(targetPath, fileName);
                                if (File.Exists(newFile)) File.Delete(newFile);
                                File.Move(file, newFile);
                            }
                            // The subfolder is empty after the moves above, so the recursive
                            // delete removes only that shell.
                            Directory.Delete(subFolder, true);
                        }
                    }
                }
                catch
                {
                    // do nothing
                }
            }


            // Upgrade path: an existing xemu.toml and its settings are left untouched, and a
            // config is written only when none exists yet.
            if (args?.ExistingEmulator != null) // This means that it is being upgraded. We don't want to change any of the settings. So just update the path.
            {
                if (!File.Exists(Path.Combine(targetPath, "xemu.toml")))
                {
                    PopulateConfigFile(targetPath, Path.Combine(targetPath, "xemu.toml"));
                    // Starts xemu hidden with "-display none", waits 1.5 seconds, then ends it if
                    // it is still running. Process.Start is outside the try, so a missing xemu.exe
                    // throws out of InstallEmulator.
                    using (Process process = new Process())
                    {
                        process.StartInfo.FileName = Path.Combine(targetPath, "xemu.exe");
                        process.StartInfo.Arguments = "-display none";
                        process.StartInfo.UseShellExecute = true;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.Start();
                        System.Threading.Thread.Sleep(1500);
                        try
                        {
                            if (!process.HasExited)
                            {
                                process.Kill();
                            }
                        }
                        catch { }
                    }
                }

                // The record keeps its identity, and only ApplicationPath is changed to point at
                // xemu.exe under targetPath.
                args.ExistingEmulator.ApplicationPath = Path.IsPathFullyQualified(targetPath) == false
                    ? Path.Combine(targetPath, "xemu.exe")
                    : Path.GetRelativePath(Directory.GetCurrentDirectory(), Path.Combine(targetPath, "xemu.exe"));

                return new EmulatorInstallResponse(args.ExistingEmulator);
            }
            else
            {
                // Only supports Windows for the time being...

                supportedPlatformNames = !string.IsNullOrWhiteSpace(args.Platform) && !supportedPlatforms.Contains(args.Platform)
                    ? [.. supportedPlatforms, args.Platform]
                    : supportedPlatforms;

                // The record is created first and filled in afterwards. Any exception while
                // filling it or reassigning data returns the failure message below.
                var newEmulator = PluginHelper.DataManager.AddNewEmulator();
                try
                {
                    newEmulator.Title = "Xemu";
                    // Stored relative to the working directory, for example "Emulators\Xemu
                    // (1)\xemu.exe".
                    newEmulator.ApplicationPath = Path.GetRelativePath(Directory.GetCurrentDirectory(), Path.Combine(targetPath, "xemu.exe"));
                    // Xemu's -dvd_path option takes the next argument as the disc image, so the
                    // path the launcher appends after this line becomes the game disc.
                    newEmulator.CommandLine = @"-full-screen -dvd_path";

                    newEmulator.NoQuotes = false;
                    newEmulator.NoSpace = false;
                    newEmulator.HideConsole = false;
                    newEmulator.FileNameWithoutExtensionAndPath = false;

                    newEmulator.AutoExtract = false;
                    newEmulator.UseStartupScreen = true;
                    newEmulator.DisableShutdownScreen = false;
                    newEmulator.HideMouseCursorInGame = true;
                    newEmulator.AggressiveWindowHiding = false;
                    newEmulator.HideAllNonExclusiveFullscreenWindows = false;

                    newEmulator.StartupLoadDelay = 5000;
                    // In AutoHotkey syntax, Escape sends Alt+F4, and the $ prefix keeps the sent
                    // keys from retriggering the hotkey.
                    newEmulator.AutoHotkeyScript = "$Esc::Send, !{F4}";

                    // supportedPlatformNames is "Microsoft Xbox" plus args.Platform when it is
                    // non-blank and not an exact match. For example, "Xbox" gives two entries.
                    // Each entry is made the default for its platform.
                    foreach (var platform in supportedPlatformNames)
                    {
                        var newEmulatorPlatform = newEmulator.AddNewEmulatorPlatform();
                        newEmulatorPlatform.Platform = platform;
                        newEmulatorPlatform.IsDefault = true;
                        newEmulatorPlatform.M3uDiscLoadEnabled = false;
                    }


                        // Games are reassigned when they belong to a matching platform. The check
                        // matches a platform by ScrapeAs or Name.
                        foreach (var game in PluginHelper.DataManager.GetAllPlatforms()
                    .Where(platform => supportedPlatformNames.Any(supportedPlatform => platform.ScrapeAs?.Equals(supportedPlatform) == true || platform.Name?.Equals(supportedPlatform) == true))
                    .SelectMany(platform => PluginHelper.DataManager.GetAllGames(), (platform, game) => new { platform, game })
                    .Where(r => r.game.Platform?.Equals(r.platform.Name) == true)
                    .Select(r => r.game))
                    {
                        // The platform match uses ScrapeAs or Name, but the game match uses the
                        // platform's Name only, exactly. A platform named "My Xbox" with ScrapeAs
                        // "Microsoft Xbox" therefore moves the games whose Platform is "My Xbox".
                        game.EmulatorId = newEmulator.Id;
                    }


                    // Other emulators lose default status on matching platforms, compared
                    // case-insensitively. Emulators whose title is exactly "Xemu", or blank, are
                    // skipped, so they keep any default flag they already have.
                    foreach (var emulatorPlatform in PluginHelper.DataManager.GetAllEmulators()
                        .Where(emulator => string.IsNullOrWhiteSpace(emulator.Title) == false && emulator.Title.Equals(newEmulator.Title) == false)
                        .SelectMany(emulator => emulator.GetAllEmulatorPlatforms(), (emulator, emulatorPlatform) => new { emulator, emulatorPlatform })
                        .Where(r => r.emulatorPlatform.IsDefault && supportedPlatformNames.Contains(r.emulatorPlatform.Platform, StringComparer.OrdinalIgnoreCase))
                        .Select(r => r.emulatorPlatform))
                    {
                        emulatorPlatform.IsDefault = false;
                    }
                }
                catch
                {
                    return new EmulatorInstallResponse("Attempt to create new emulator failed.");
                }

                // The config is written and xemu is run only after registration succeeds.
                // Exceptions from these steps are not caught here.
                PopulateConfigFile(targetPath, Path.Combine(targetPath, "xemu.toml"));
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = Path.Combine(targetPath, "xemu.exe");
                    process.StartInfo.Arguments = "-display none";
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                    System.Threading.Thread.Sleep(1500);
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch { }
                }

                return new EmulatorInstallResponse(newEmulator);
            }
        }

        public override EmulatorSupportResponse IsPlatformSupported(string platform)
        {
            // The comparison ignores case, and the same result fills both fields of the response.
            var supported = supportedPlatforms.Contains(platform, StringComparer.OrdinalIgnoreCase);
            return new EmulatorSupportResponse(supported, supported);
        }

        private static bool ZipExtract(string source, string destination)
        {
            // A relative destination is resolved against the working directory. Passing true
            // allows overwriting, so an upgrade replaces existing files. Any exception is reported
            // as false.
            if (Path.IsPathFullyQualified(destination) == false)
                destination = Path.GetFullPath(destination, Directory.GetCurrentDirectory());

            try
            {
                ZipFile.ExtractToDirectory(source, destination, true);
                return true;
            }
            catch
            {
                return false;
            }
        }




        public override IEnumerable<EmulatorBiosFile> GetBiosFilesForPlatform(string emulatorApplicationPath, string platform, string commandLine)
        {
            // Only "Microsoft Xbox" gets files, after trimming and ignoring case. Every other
            // platform gets an empty list.
            if (string.Equals("Microsoft Xbox", platform.Trim(), StringComparison.InvariantCultureIgnoreCase) == false)
            {
                return [];
            }

            string configFile;
            string emulatorFolder;

            try
            {
                // Prefers an xemu.toml beside the executable and otherwise uses xemu's own folder
                // under the roaming AppData path. If building either path throws, the default
                // install folder is used instead.
                if (File.Exists(Path.Combine(Path.GetDirectoryName(emulatorApplicationPath)!, "xemu.toml")))
                {
                    configFile = Path.Combine(Path.GetDirectoryName(emulatorApplicationPath)!, "xemu.toml");
                }
                else
                {
                    configFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "xemu", "xemu", "xemu.toml");
                }
                emulatorFolder = Path.GetDirectoryName(emulatorApplicationPath)!;
            }
            catch
            {
                emulatorFolder = Path.Combine(Directory.GetCurrentDirectory(), "Emulators", "Xemu");
                configFile = Path.Combine(emulatorFolder, "xemu.toml");
            }


            // Not a read-only query: this can create folders, write or edit xemu.toml, and
            // download the HDD image. The tuple is read by element name because its order differs
            // from GetBiosFiles' parameters.
            var outPaths = PopulateConfigFile(emulatorFolder, configFile);

            return GetBiosFiles(outPaths.bootRomPath, outPaths.hddPath, outPaths.flashRomPath);
        }

        /// <summary>
        /// Creates the saves and bios folders, creates a config if it is missing, then reconciles
        /// hdd_path, bootrom_path and flashrom_path one after another, saving after each key that
        /// changed. Each path starts as the default folder and switches to the folder of a file the
        /// config points at, if that file exists.
        /// </summary>
        private static (string hddPath, string flashRomPath, string bootRomPath) PopulateConfigFile(string emulatorFolder, string configFile)
        {
            var hddPath = Path.Combine(emulatorFolder, "saves");

            var flashRomPath = Path.Combine(emulatorFolder, "bios");

            var bootRomPath = Path.Combine(emulatorFolder, "bios");
            Directory.CreateDirectory(bootRomPath);
            Directory.CreateDirectory(hddPath);

            if (!File.Exists(configFile))
            {
                // A missing config is always created beside the emulator, even if the caller
                // passed the AppData path. The rest of the method then edits that new file.
                configFile = Path.Combine(emulatorFolder, "xemu.toml");
                File.Create(configFile).Dispose();
                try
                {
                    using var remoteStream = httpClient.GetStreamAsync("https://github.com/xemu-project/xemu-dashboard/releases/latest/download/xbox_hdd.qcow2").GetAwaiter().GetResult();

                    using var localStream = new FileStream(Path.Combine(hddPath, "xbox_hdd.qcow2"), FileMode.Create);
                    remoteStream.CopyTo(localStream);
                }
                catch
                {
                    // Removes a partly downloaded image so the File.Exists checks below do not
                    // treat a truncated file as present.
                    if (File.Exists(Path.Combine(hddPath, "xbox_hdd.qcow2")))
                    {
                        try { File.Delete(Path.Combine(hddPath, "xbox_hdd.qcow2")); } catch { }
                    }
                }

                // Values are single-quoted, which makes them TOML literal strings, so backslashes
                // in Windows paths need no escaping. hdd_path is written even if the download
                // failed. The step below then drops it because the file is missing.
                File.AppendAllLines(configFile, ["[general]", "show_welcome = false", "", "[sys.files]", @"hdd_path = '" + Path.Combine(Path.GetFullPath(hddPath), "xbox_hdd.qcow2") + "'", @"eeprom_path = '" + Path.Combine(Path.GetFullPath(emulatorFolder), "eeprom.bin") + "'"]);

            }

            var optionList = File.ReadAllLines(configFile).ToList();
            bool listChanged = false;

            // The value is the text between the first pair of quotes. "hdd_path =
            // 'C:\E\saves\xbox_hdd.qcow2'" yields the path, and a line without quotes yields "",
            // which fails File.Exists and is removed. StartsWith ignores indented lines.
            var writeIndex = optionList.FindIndex(x => x.StartsWith("hdd_path"));
            if (writeIndex >= 0)
            {
                var values = optionList[writeIndex].Split(@"'");
                var fileName = values.Length > 1 ? values[1] : string.Empty;

                if (File.Exists(fileName))
                {
                    // A file found elsewhere moves the returned folder there. It can then lie
                    // outside emulatorFolder and come back as a ".." relative path.
                    hddPath = Path.GetDirectoryName(fileName)!;
                }
                else
                {
                    // Should automatically generate the correct options. But we'd like to only show the required ones.
                    optionList.RemoveAt(writeIndex);
                    listChanged = true;
                }
            }
            else if (File.Exists(Path.Combine(hddPath, "xbox_hdd.qcow2")))
            {
                // Inserted directly after the first line containing "sys.files". If there is no
                // such section, nothing is added.
                writeIndex = optionList.FindIndex(x => x.Contains("sys.files"));

                if (writeIndex >= 0)
                {
                    optionList.Insert(writeIndex + 1, @"hdd_path = '" + Path.Combine(Path.GetFullPath(hddPath), "xbox_hdd.qcow2") + "'");
                    listChanged = true;
                }
            }

            if (listChanged)
            {
                File.WriteAllLines(configFile, optionList);
                listChanged = false;
            }


            // Same rule as hdd_path, with the default file being mcpx_1.0.bin in the bios folder.
            writeIndex = optionList.FindIndex(x => x.StartsWith("bootrom_path"));
            if (writeIndex >= 0)
            {
                var values = optionList[writeIndex].Split(@"'");
                var fileName = values.Length > 1 ? values[1] : string.Empty;

                if (File.Exists(fileName))
                {
                    bootRomPath = Path.GetDirectoryName(fileName)!;
                }
                else
                {
                    // Should automatically generate the correct options. But we'd like to only show the required ones.
                    optionList.RemoveAt(writeIndex);
                    listChanged = true;
                }
            }
            else if (File.Exists(Path.Combine(bootRomPath, "mcpx_1.0.bin")))
            {
                writeIndex = optionList.FindIndex(x => x.Contains("sys.files"));

                if (writeIndex >= 0)
                {
                    optionList.Insert(writeIndex + 1, @"bootrom_path = '" + Path.Combine(Path.GetFullPath(bootRomPath), "mcpx_1.0.bin") + "'");
                    listChanged = true;
                }
            }

            if (listChanged)
            {
                File.WriteAllLines(configFile, optionList);
                listChanged = false;
            }


            // Order sets priority: the first of these names found in the bios folder is the one
            // written.
            List<string> preferedBios = ["complex_4627v1.03.bin", "complex_4627.bin", "bios_debug_4627.bin", "bios_retail_4627.bin", "xbox-4627_debug.bin"];

            writeIndex = optionList.FindIndex(x => x.StartsWith("flashrom_path"));
            if (writeIndex >= 0)
            {
                var values = optionList[writeIndex].Split(@"'");
                var fileName = values.Length > 1 ? values[1] : string.Empty;

                if (File.Exists(fileName))
                {
                    flashRomPath = Path.GetDirectoryName(fileName)!;
                }
                else
                {
                    bool fileFound = false;

                    // The break keeps only the first existing preferred file, replacing the stale
                    // line in place. If none exists, the line is removed.
                    foreach (var file in preferedBios.Where(r => File.Exists(Path.Combine(flashRomPath, r))))
                    {
                        optionList[writeIndex] = @"flashrom_path = '" + Path.Combine(Path.GetFullPath(flashRomPath), file) + @"'";
                        listChanged = true;
                        fileFound = true;
                        break;
                    }

                    if (!fileFound)
                    {
                        // Should automatically generate the correct options. But we'd like to only show the required ones.
                        optionList.RemoveAt(writeIndex);
                        listChanged = true;
                    }
                }
            }
            else
            {
                // Unlike the two keys above, no file check precedes this. The loop inserts the
                // first preferred file found, or nothing at all.
                writeIndex = optionList.FindIndex(x => x.Contains("sys.files"));

                if (writeIndex >= 0)
                {
                    foreach (var file in preferedBios.Where(s => File.Exists(Path.Combine(flashRomPath, s))))
                    {
                        optionList.Insert(writeIndex + 1, @"flashrom_path = '" + Path.Combine(Path.GetFullPath(flashRomPath), file) + @"'");
                        listChanged = true;
                        break;
                    }
                }
            }

            if (listChanged)
            {
                File.WriteAllLines(configFile, optionList);
            }

            // Results are relative to emulatorFolder. For example, C:\E\Xemu with C:\E\Xemu\saves
            // gives "saves", and a path equal to the folder gives ".".
            hddPath = Path.GetRelativePath(emulatorFolder, hddPath);
            flashRomPath = Path.GetRelativePath(emulatorFolder, flashRomPath);
            bootRomPath = Path.GetRelativePath(emulatorFolder, bootRomPath);

            return (hddPath, flashRomPath, bootRomPath);
        }

        /// <summary>
        /// Builds a fixed list of seven entries in three groups. The boot ROM and HDD file names
        /// match the ones PopulateConfigFile checks, and the five flash ROM names follow the
        /// preferedBios order. The HDD entry carries no checksum.
        /// </summary>
        private static IEnumerable<EmulatorBiosFile> GetBiosFiles(string bootromPath, string hddPath, string flashromPath)
        {
            var bootRomGroup = new EmulatorBiosGroup("xemu boot", "Xemu Boot ROM Image", true, false);
            var hddGroup = new EmulatorBiosGroup("xemu hdd", "Xemu HDD Image", true, false);
            var flashRomGroup = new EmulatorBiosGroup("xemu bios", "Xemu BIOS", true, false);


            return new List<EmulatorBiosFile>{
                new EmulatorBiosFile(bootromPath, "mcpx_1.0.bin", true, "Boot ROM", "d49c52a4102f6df7bcf8d0617ac475ed", bootRomGroup),
                new EmulatorBiosFile(hddPath, "xbox_hdd.qcow2", false,"HDD Image", null, hddGroup),
                new EmulatorBiosFile(flashromPath, "Complex_4627v1.03.bin", false, "(1mb) Complex 4627 (1.03)",  "21445c6f28fca7285b0f167ea770d1e5", flashRomGroup),
                new EmulatorBiosFile(flashromPath, "Complex_4627.bin", false, "(1mb) Complex 4627 Retail (1.0)",  "ec00e31e746de2473acfe7903c5a4cb7", flashRomGroup),
                new EmulatorBiosFile(flashromPath, "bios_debug_4627.bin", false, "(1mb) Complex 4627 Debug (1.02)", "19b5c6d3d42a707bba620634fe6d4baf", flashRomGroup),
                new EmulatorBiosFile(flashromPath, "bios_retail_4627.bin", false, "(1mb) Complex 4627 Retail (1.02)",  "39cee882148a87f93cb440b99dde3ceb", flashRomGroup),
                new EmulatorBiosFile(flashromPath, "xbox-4627_debug.bin", false, "Complex BIOS Debug", "e8dd61cc6abdbd06aac185e371312dc1", flashRomGroup),


            };
        }
    }
}
