/*
 * Scans two plug-in roots one folder level deep, loads every DLL found there and creates one
 * instance of each concrete public class derived from EmulatorPlugin or PlaylistProviderPlugin.
 * Load empties both lists first, so calling it again replaces the plug-ins rather than adding to
 * them. Types already created are remembered only within one call. A DLL that fails to load, or
 * one of whose types can't be created, is logged and skipped, and the remaining files still load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unbroken.ValtaLor.Plugins;

namespace Unbroken.ValtaLor.Windows.Plugins
{
    /// <summary>
    /// The plug-ins the program loads at its start: every assembly under
    /// &lt;root&gt;/System/Plugins/&lt;Name&gt;/ (the installer's layout) and &lt;root&gt;/Plugins/&lt;Name&gt;/,
    /// each public emulator plug-in and playlist provider created once.
    /// </summary>
    public static class BundledPlugins
    {
        /// <summary>
        /// A plug-in folder with exactly this name is never scanned.
        /// </summary>
        private const string installerStagingFolderName = ".valtalor-tmp";

        public static List<EmulatorPlugin> EmulatorPlugins { get; } = new List<EmulatorPlugin>();

        public static List<PlaylistProviderPlugin> PlaylistProviders { get; } = new List<PlaylistProviderPlugin>();

        public static void Load(string rootFolder)
        {
            EmulatorPlugins.Clear();
            PlaylistProviders.Clear();
            var createdTypes = new HashSet<Type>();
            // Only direct subfolders are searched, and only for DLLs directly inside them, so DLLs
            // at the root of either Plugins folder are not loaded.
            var pluginFolders = new[] { Path.Combine(rootFolder, "System", "Plugins"), Path.Combine(rootFolder, "Plugins") }
                .Where(Directory.Exists)
                .SelectMany(Directory.GetDirectories)
                .Where(folder => Path.GetFileName(folder) != installerStagingFolderName);
            foreach (var file in pluginFolders.SelectMany(folder => Directory.GetFiles(folder, "*.dll")))
            {
                try
                {
                    // createdTypes.Add is true only the first time a type is seen, so a type
                    // reached twice is created once. Activator.CreateInstance throws for a type
                    // without a public parameterless constructor, and the catch then skips the
                    // rest of that file's types.
                    foreach (var type in Assembly.LoadFrom(file).GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract && createdTypes.Add(t)))
                    {
                        if (typeof(EmulatorPlugin).IsAssignableFrom(type))
                            EmulatorPlugins.Add((EmulatorPlugin)Activator.CreateInstance(type));
                        else if (typeof(PlaylistProviderPlugin).IsAssignableFrom(type))
                            PlaylistProviders.Add((PlaylistProviderPlugin)Activator.CreateInstance(type));
                    }
                }
                catch (Exception e)
                {
                    Root.Logging.PublishWarning($"Couldn't load the plug-in assembly {file}: {e.Message}");
                }
            }
        }
    }
}
