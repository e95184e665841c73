/*
 * Runs the program's plug-in command lines against the loaded emulator plug-ins and the library.
 * Run looks the command word up in a table, checks the argument count and calls the handler. Each
 * handler resolves ids through GetPlugin, GetEmulator and GetGame, calls the plug-in and passes
 * its response through Check; the jobs that change the library then save it. Expected failures
 * travel as CommandException and print their message alone, while any other exception prints after
 * the command word; both give exit code 1, and too few arguments give 2. Progress goes to the
 * error stream through PrintProgress, so standard output carries only results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unbroken.ValtaLor.Plugins;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Windows.Plugins
{
    /// <summary>
    /// The program's plug-in commands: each does the host's part of one plug-in job, as the desktop
    /// app would (adds to and saves the library, prints what the plug-in returns), and gives a
    /// non-zero exit code with the plug-in's message when the job fails.
    /// </summary>
    public static class PluginCommands
    {
        /// <summary>
        /// Printed whole, after "Usage: ValtaLor ", whenever a command gets fewer words than its
        /// entry in commands requires. Bracketed words are optional and are read by position, so an
        /// optional word can only be given after every word before it.
        /// </summary>
        public const string Usage =
            "emulators [platform] | versions <plugin> | install <plugin> <version> [platform] | update <emulatorId> | " +
            "bios <emulatorId> <platform> | cores <emulatorId> [platform] | import <emulatorId> <actionId> <gameId>... | " +
            "saves <gameId> | restore-save <gameId> <file> [slot] | remove-save <gameId> <number> | " +
            "achievements <emulatorId> <user> <token> [hardcore] | prepare <gameId> [user token]";

        /// <summary>
        /// Each command with the fewest words its command line takes, the command's own included.
        /// </summary>
        private static readonly Dictionary<string, (int Words, Func<string[], int> Run)> commands = new Dictionary<string, (int, Func<string[], int>)>
        {
            // Counts cover only the required words: import needs at least one game id beyond its
            // three, which Import checks itself, and restore-save, achievements and prepare read
            // further optional words when they are present.
            ["emulators"] = (1, Emulators),
            ["versions"] = (2, Versions),
            ["install"] = (3, Install),
            ["update"] = (2, Update),
            ["bios"] = (3, Bios),
            ["cores"] = (2, Cores),
            ["import"] = (3, Import),
            ["saves"] = (2, Saves),
            ["restore-save"] = (3, RestoreSave),
            ["remove-save"] = (3, RemoveSave),
            ["achievements"] = (4, Achievements),
            ["prepare"] = (2, Prepare),
        };

        /// <summary>
        /// The table uses the default ordinal comparer, so command words are case-sensitive:
        /// "Emulators" is not handled.
        /// </summary>
        public static bool Handles(string command) => commands.ContainsKey(command);

        /// <summary>
        /// Runs the command args[0] with its arguments; an error is printed to the error stream, and
        /// too few arguments print the usage.
        /// </summary>
        public static int Run(string[] args)
        {
            // Precondition: args holds at least the command word and Handles(args[0]) is true.
            // This lookup runs before the try, so an unknown word throws KeyNotFoundException
            // instead of giving an exit code.
            var command = commands[args[0]];
            // Words counts args[0] too: "versions" alone has Length 1 against 2, so it prints the
            // usage and returns 2 without running the handler.
            if (args.Length < command.Words)
            {
                Console.Error.WriteLine("Usage: ValtaLor " + Usage);
                return 2;
            }

            try
            {
                return command.Run(args);
            }
            catch (CommandException e)
            {
                // Expected failures, such as unknown ids or a failed plug-in response, already
                // name the problem, so they print as they are.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            catch (Exception e)
            {
                // Anything else is prefixed with the command word. For example, a FormatException
                // from a save number that isn't an integer prints as "remove-save failed: ...".
                Console.Error.WriteLine($"{args[0]} failed: {e.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Every command reads and saves through the one data manager that PluginHelper exposes.
        /// </summary>
        private static IDataManager Library => PluginHelper.DataManager;

        private static int Emulators(string[] args)
        {
            // The platform is optional; without it no support is asked for, and only plug-in names
            // and their library entries print.
            var platform = args.ElementAtOrDefault(1);
            foreach (var plugin in BundledPlugins.EmulatorPlugins)
            {
                var support = platform == null ? null : plugin.IsPlatformSupported(platform);
                Console.WriteLine(plugin.EmulatorName + (support == null ? string.Empty : $"\t{platform}: {(support.Supported ? "supported" : "not supported")}{(support.Recommended ? ", recommended" : string.Empty)}"));
                // Lists the library emulators this plug-in claims, one indented line each with id,
                // title and path. A null list from the plug-in prints as none.
                foreach (var emulator in plugin.GetApplicableEmulators(Library.GetAllEmulators()) ?? Array.Empty<IEmulator>())
                    Console.WriteLine($"\t{emulator.Id}\t{emulator.Title}\t{emulator.ApplicationPath}");
            }
            return 0;
        }

        private static int Versions(string[] args)
        {
            // Either the label or the identifier printed here can then be given to install.
            foreach (var version in GetVersions(GetPlugin(args[1])))
                Console.WriteLine($"{version.Label}\t{version.Identifier}\t{version.Description}");
            return 0;
        }

        private static int Install(string[] args)
        {
            var plugin = GetPlugin(args[1]);
            // Matching is exact and case-sensitive against either field, and the first match in
            // the plug-in's order wins.
            var version = GetVersions(plugin).FirstOrDefault(v => v.Label == args[2] || v.Identifier == args[2])
                ?? throw new CommandException($"{plugin.EmulatorName} has no version {args[2]}; see: versions {plugin.EmulatorName}");
            // The optional fourth word goes to the plug-in as its first argument. Unlike Update,
            // no existing emulator is passed.
            var response = plugin.InstallEmulator(new InstallEmulatorArgs(args.ElementAtOrDefault(3), PrintProgress, () => false, null, version.Identifier));
            // Checked before the library is touched, so a failed install adds nothing and saves
            // nothing.
            Check(response);
            Root.DataManager.Emulators[response.InstalledEmulator.Id] = (Data.Emulator)response.InstalledEmulator;
            Library.Save(true);
            Console.WriteLine($"Installed {response.InstalledEmulator.Title} {version.Label}: {response.InstalledEmulator.Id}\t{response.InstalledEmulator.ApplicationPath}");
            foreach (var emulatorPlatform in response.InstalledEmulator.GetAllEmulatorPlatforms())
                Console.WriteLine($"\t{emulatorPlatform.Platform}\t{emulatorPlatform.CommandLine}{(emulatorPlatform.IsDefault ? "\t(default)" : string.Empty)}");
            return 0;
        }

        /// <summary>
        /// Reports the installed and latest versions and, when the plug-in says an update is
        /// available, installs the latest over the emulator, which keeps its id and settings.
        /// </summary>
        private static int Update(string[] args)
        {
            var (emulator, plugin) = GetEmulator(args[1]);
            // latest comes from the out argument whatever the answer, and may be null, which
            // prints as unknown.
            var updateAvailable = plugin.IsUpdateAvailable(emulator, out var latest);
            // Read from the files at ApplicationPath before installing, so the closing line can
            // show both the old and the new version.
            var current = plugin.GetCurrentVersion(emulator.ApplicationPath) ?? "unknown";
            Console.WriteLine($"Current version: {current}");
            Console.WriteLine($"Latest version: {latest?.Label ?? "unknown"}");
            Console.WriteLine(updateAvailable ? "An update is available." : "Up to date.");
            if (!updateAvailable)
                return 0;
            // Unlike Install, this passes the existing library emulator and no first argument.
            // Check throws before the save when the plug-in fails, so the library is saved only
            // after success.
            Check(plugin.InstallEmulator(new InstallEmulatorArgs(null, PrintProgress, () => false, emulator, latest.Identifier)));
            Library.Save(true);
            Console.WriteLine($"Updated {emulator.Title} from {current} to {plugin.GetCurrentVersion(emulator.ApplicationPath) ?? "unknown"}: {emulator.Id}\t{emulator.ApplicationPath}");
            return 0;
        }

        private static int Bios(string[] args)
        {
            var (emulator, plugin) = GetEmulator(args[1]);
            // Uses the emulator's entry for that platform, matched ignoring case, when it has one;
            // otherwise it uses the emulator's general command line. For example, "bios e1 snes"
            // uses an entry for "SNES".
            var commandLine = emulator.GetAllEmulatorPlatforms().FirstOrDefault(p => string.Equals(p.Platform, args[2], StringComparison.OrdinalIgnoreCase))?.CommandLine ?? emulator.CommandLine;
            // Each line gives location/file name, required or optional, MD5, description and, for
            // a grouped file, the group text.
            foreach (var file in plugin.GetBiosFilesForPlatform(emulator.ApplicationPath, args[2], commandLine))
                Console.WriteLine($"{file.Location}/{file.FileName}\t{(file.Required ? "required" : "optional")}\t{file.Md5}\t{file.Description}\t{GetGroupText(file.ApplicableGroup)}");
            return 0;
        }

        private static string GetGroupText(EmulatorBiosGroup group)
        {
            if (group == null)
                return string.Empty;
            // A group that isn't required shows only its description; a required one adds whether
            // all of its files or just one of them are needed.
            return group.Description + (group.IsGroupRequired ? (group.AllItemsRequired ? " (all required)" : " (one required)") : string.Empty);
        }

        private static int Cores(string[] args)
        {
            var (emulator, plugin) = GetEmulator(args[1]);
            // Only plug-ins that implement IEmulatorWithCores can list cores; for any other
            // plug-in the command fails with exit code 1.
            if (plugin is not IEmulatorWithCores withCores)
                throw new CommandException($"{plugin.EmulatorName} has no cores.");
            // Giving a platform word switches from every core the emulator has to the cores
            // suggested for that platform.
            var cores = args.Length > 2 ? withCores.GetSuggestedCores(emulator.ApplicationPath, args[2]) : withCores.GetAllAvailableCores(emulator.ApplicationPath);
            foreach (var core in cores)
                Console.WriteLine(core);
            return 0;
        }

        private static int Import(string[] args)
        {
            // Only the plug-in is kept here: the emulator id just selects whose import actions
            // apply.
            var (_, plugin) = GetEmulator(args[1]);
            // Action ids match exactly and case-sensitively.
            var action = plugin.GetImportActions().FirstOrDefault(a => a.Id == args[2])
                ?? throw new CommandException($"{plugin.EmulatorName} has no import action {args[2]}.");
            // Every game id is looked up before the plug-in runs, so one unknown id fails the
            // whole command and nothing is imported.
            var games = args.Skip(3).Select(GetGame).ToList();
            if (games.Count == 0)
                throw new CommandException("Name the games being imported: import <emulatorId> <actionId> <gameId>...");
            // The import callback has no detail text, so its progress prints as label and
            // percentage only.
            Check(plugin.FireEmulatorImportAction(new ImportActionArgs(action, games, (label, progress) => PrintProgress(label, null, progress), () => false)));
            Library.Save(true);
            Console.WriteLine($"{action.Label}: done for {games.Count} game(s).");
            return 0;
        }

        private static int Saves(string[] args)
        {
            var number = 0;
            // Numbers start at 1 and follow the order the plug-in returns. remove-save takes these
            // numbers, so a number matches only while the plug-in returns the same order.
            foreach (var save in GetSaves(args[1]))
                Console.WriteLine($"{++number}\t{(save is GameSaveState state ? "state, slot " + state.Slot : "save")}\t{save.SaveGroupName}\t{save.FileLocation}");
            return 0;
        }

        private static int RestoreSave(string[] args)
        {
            var game = GetGame(args[1]);
            // A slot word makes a save state for that slot, parsed with the invariant culture;
            // without one the file is restored as a game save. For example, "restore-save g1
            // quick.sav 2" gives a state in slot 2.
            GameSaveBase save = args.Length > 3
                ? new GameSaveState { GameId = game.Id, FileLocation = args[2], Slot = int.Parse(args[3], CultureInfo.InvariantCulture) }
                : new GameSaveGame { GameId = game.Id, FileLocation = args[2] };
            // ShouldOverwriteFunc always answers true, so this command never declines an overwrite
            // the plug-in asks about.
            var response = GetEmulator(game.EmulatorId).Plugin.AddSaveFile(new AddSaveArgs { SaveToAdd = save, ShouldOverwriteFunc = () => true });
            Check(response);
            Console.WriteLine($"Restored to {response.SaveAdded.FileLocation}");
            return 0;
        }

        private static int RemoveSave(string[] args)
        {
            // The number is 1-based, as printed by saves. A number of 0, a negative number or one
            // past the last gives ElementAtOrDefault's null and the "no save number" error; a
            // non-number gives a FormatException instead.
            var save = GetSaves(args[1]).ElementAtOrDefault(int.Parse(args[2], CultureInfo.InvariantCulture) - 1)
                ?? throw new CommandException($"The game has no save number {args[2]}; see: saves {args[1]}");
            Check(GetEmulator(GetGame(args[1]).EmulatorId).Plugin.RemoveSave(save));
            Console.WriteLine($"Removed {save.FileLocation}");
            return 0;
        }

        private static int Achievements(string[] args)
        {
            var (emulator, plugin) = GetEmulator(args[1]);
            // Support is checked first, so an unsupported emulator's library entry is never
            // changed.
            if (!plugin.SupportsRetroAchievements(emulator.ApplicationPath).IsSupported)
                throw new CommandException($"{plugin.EmulatorName} doesn't support RetroAchievements.");
            // Hardcore is on only when the fifth word is exactly "hardcore", case-sensitive.
            // Leaving it out turns hardcore off on the library emulator.
            emulator.EnableHardcoreAchievements = args.ElementAtOrDefault(4) == "hardcore";
            // Check throws before the save, so on failure this command doesn't save the hardcore
            // flag set above.
            Check(plugin.InjectRetroAchievementsCredentials(new InjectRetroAchievementsCredentialsArgs(emulator.ApplicationPath, args[2], args[3], true, emulator.EnableHardcoreAchievements)));
            Library.Save(true);
            // Asked again after injecting, so the printed state is what the plug-in reads back,
            // not what was requested.
            var support = plugin.SupportsRetroAchievements(emulator.ApplicationPath);
            Console.WriteLine($"RetroAchievements {(support.IsEnabled ? "enabled" : "disabled")}{(support.IsHardcore ? ", hardcore" : string.Empty)}, user {support.CurrentUsername}");
            return 0;
        }

        private static int Prepare(string[] args)
        {
            var game = GetGame(args[1]);
            var (emulator, plugin) = GetEmulator(game.EmulatorId);
            // Credentials are sent only when both user and token are given; a user without a token
            // sends none.
            var credentials = args.Length > 3 ? new RetroAchievementCredentials(args[2], args[3]) : (RetroAchievementCredentials?)null;
            var commandLine = game.GetEffectiveCommandLine();
            var response = plugin.PrepareEmulatorForLaunch(new PrepareForLaunchArgs(emulator, game, commandLine, null, credentials));
            Check(response);
            // The game's effective command line is printed unchanged when the response carries no
            // new one.
            Console.WriteLine(response.NewCommandLine ?? commandLine);
            return 0;
        }

        private static EmulatorPlugin GetPlugin(string name)
        {
            // Names match ignoring case, and the first loaded plug-in with that name wins.
            return BundledPlugins.EmulatorPlugins.FirstOrDefault(p => string.Equals(p.EmulatorName, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new CommandException($"No plug-in named {name} is loaded; loaded: {string.Join(", ", BundledPlugins.EmulatorPlugins.Select(p => p.EmulatorName))}");
        }

        private static IEnumerable<EmulatorControllerVersion> GetVersions(EmulatorPlugin plugin)
        {
            // A null list becomes a command error instead of an empty listing.
            return plugin.GetInstallableVersions() ?? throw new CommandException($"Couldn't get the versions of {plugin.EmulatorName}.");
        }

        /// <summary>
        /// The library's emulator and the loaded plug-in that applies to it.
        /// </summary>
        private static (IEmulator Emulator, EmulatorPlugin Plugin) GetEmulator(string emulatorId)
        {
            // A null id is looked up as the empty string rather than passed on as null.
            var emulator = Library.GetEmulatorById(emulatorId ?? string.Empty) ?? throw new CommandException($"The library has no emulator {emulatorId}.");
            // Each loaded plug-in is asked about this emulator alone, and a null answer counts as
            // no. When several say yes, the first in BundledPlugins order is used.
            var plugin = BundledPlugins.EmulatorPlugins.FirstOrDefault(p => p.GetApplicableEmulators(new[] { emulator })?.Any() == true)
                ?? throw new CommandException($"No loaded plug-in applies to {emulator.Title}.");
            return (emulator, plugin);
        }

        private static IGame GetGame(string gameId)
        {
            return Library.GetGameById(gameId) ?? throw new CommandException($"The library has no game {gameId}.");
        }

        private static IReadOnlyCollection<GameSaveBase> GetSaves(string gameId)
        {
            var game = GetGame(gameId);
            var (emulator, plugin) = GetEmulator(game.EmulatorId);
            // Saves are asked for one game at a time, together with that game's emulator and its
            // additional applications.
            var response = plugin.GetSaves(new GetSavesArgs { Emulator = emulator, Games = new[] { game }, AdditionalApplications = game.GetAllAdditionalApplications() });
            Check(response);
            return response.FoundSaves;
        }

        private static void Check(PluginResponse response)
        {
            // A null response and an unsuccessful one both become a CommandException; the
            // plug-in's message is used when there is one.
            if (response?.WasSuccess != true)
                throw new CommandException(response?.Message ?? "The plug-in gave no answer.");
        }

        /// <summary>
        /// Shared by every progress callback in the process; it holds the last untrimmed line so
        /// that repeats can be dropped.
        /// </summary>
        private static string lastProgress;

        /// <summary>
        /// Prints a progress line each time the label or the whole percentage changes.
        /// </summary>
        private static void PrintProgress(string label, string detail, double? progress)
        {
            // progress is a fraction, and a null progress leaves the percentage out. For example,
            // 0.426 and then 0.429 both give floor(42.x) = 42, so the second call prints nothing;
            // 0.43 prints 43%.
            var line = $"{label} {detail} {(progress.HasValue ? Math.Floor(progress.Value * 100) + "%" : string.Empty)}";
            if (line == lastProgress)
                return;
            lastProgress = line;
            // Trim removes only the spaces left at the ends by an empty detail or percentage.
            Console.Error.WriteLine(line.Trim());
        }

        /// <summary>
        /// Private, so only these commands raise it, and Run alone turns it into exit code 1 with
        /// the bare message.
        /// </summary>
        private sealed class CommandException : Exception
        {
            public CommandException(string message) : base(message)
            {
            }
        }
    }
}
