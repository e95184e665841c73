using System;
using Unbroken.ValtaLor.Plugins;

namespace Unbroken.ValtaLor.Windows.Plugins
{
    /// <summary>
    /// The playlists command: each loaded playlist provider's ranked lists, then its random ones;
    /// manual lists with their games, automatic lists with their criteria. A provider's failure
    /// message goes to the error stream and makes the exit code non-zero.
    /// </summary>
    public static class PlaylistCommand
    {
        public static int Run()
        {
            var exitCode = 0;
            foreach (var provider in BundledPlugins.PlaylistProviders)
            {
                foreach (var (kind, response) in new[] { ("ranked", provider.ProvidePrioritizedPlaylists()), ("random", provider.ProvideRandomPlaylists()) })
                {
                    if (response?.Success != true)
                    {
                        Console.Error.WriteLine($"{provider.GetType().Name}: {response?.Message}");
                        exitCode = 1;
                        continue;
                    }

                    while (response.Enumerator.MoveNext())
                        Print(kind, response.Enumerator.Current);
                }
            }
            return exitCode;
        }

        private static void Print(string kind, PlaylistBase playlist)
        {
            if (playlist == null)
                return;
            Console.WriteLine($"{kind}\t{playlist.Id}\t{playlist.Title}\t{playlist.Subtitle}\t{playlist.ListType}");
            if (playlist is ManualPlaylist manual)
            {
                foreach (var item in manual.Items)
                    Console.WriteLine($"\tgame\t{item.ValtaLorGamesDatabaseId}\t{item.GameTitle}\t{item.Platform}");
            }
            else if (playlist is AutomaticPlaylist automatic)
            {
                foreach (var criterion in automatic.Criteria)
                    Console.WriteLine($"\twhere\t{criterion.Field} {criterion.Comparison} {criterion.Value}");
            }
        }
    }
}
