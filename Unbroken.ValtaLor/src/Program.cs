extern alias LocalDbLib;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LocalDbLib::Unbroken.ValtaLor.LocalDb;
using Unbroken.ValtaLor.Integrations.RetroAchievements;
using Unbroken.ValtaLor.Windows.Plugins;

namespace Unbroken.ValtaLor
{
    /// <summary>
    /// The program's start: sets up what the desktop app sets up, then runs the one job its
    /// command line names.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: ValtaLor <command> [arguments]; commands: " + PluginCommands.Usage + " | playlists";

        public static int Main(string[] args)
        {
            Start();

            switch (args.FirstOrDefault())
            {
                case string command when PluginCommands.Handles(command):
                    return PluginCommands.Run(args);
                case "playlists":
                    return PlaylistCommand.Run();
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }

        /// <summary>
        /// The root folder and current directory, the one log, this installation's id and version,
        /// and the local games database (made from its shipped schema and seed when missing) with the
        /// helpers it asks of its host. Runs again harmlessly. Then the library, loaded from
        /// &lt;root&gt;/Data, and the bundled plug-ins.
        /// </summary>
        public static void Start()
        {
            var root = NamingHelper.RootFolder;
            Directory.SetCurrentDirectory(root);

            State.Logging = Logging.Instance;

            State.Version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var idFile = Path.Combine(root, "Data", "Id.txt");
            State.Id = File.Exists(idFile) && Guid.TryParse(File.ReadAllText(idFile), out var id) ? id : Guid.NewGuid();
            Directory.CreateDirectory(Path.GetDirectoryName(idFile));
            File.WriteAllText(idFile, State.Id.ToString());

            var database = Search.LocalDb.DatabaseFile;
            LocalDbContextFactory.Initialize(database);
            LocalDbContextFactory.CreateDatabaseIfMissing(database);
            GamesDb.GetPlatformScrapeValueFunc = platform => Windows.Root.DataManager?.GetPlatform(platform)?.ScrapeAs is { Length: > 0 } scrapeAs ? scrapeAs : platform;
            GamesDb.StripDashesFromSingleFunc = title => title.Replace("-", " ");
            LocalDbHelpers.GetTitleForComparingFunc = NamingHelper.GetTitleForComparing;
            LocalDbHelpers.GetTitleFromPathFunc = NamingHelper.GetTitleFromPath;

            Windows.DataManager.Start(root);

            RetroAchievements.ExtractionAction = archive =>
            {
                var folder = Paths.GetTempFilePath();
                return SevenZip.Extract(archive, folder) ? folder : null;
            };
            BundledPlugins.Load(root);
        }
    }
}
