using System;
using System.IO;

namespace Unbroken.ValtaLor
{
    /// <summary>
    /// Library paths are stored relative to the root folder where they lie under it, and resolved
    /// against it when used.
    /// </summary>
    public static class FileHelper
    {
        public static string GetFullPath(string path, string baseFolder = null)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;
            return Path.GetFullPath(path, baseFolder ?? NamingHelper.RootFolder);
        }

        /// <summary>
        /// A path outside the base folder stays as it is.
        /// </summary>
        public static string GetRelativePath(string path, string baseFolder = null)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;
            baseFolder ??= NamingHelper.RootFolder;
            var relativePath = Path.GetRelativePath(baseFolder, GetFullPath(path, baseFolder));
            return relativePath == ".." || relativePath.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relativePath) ? path : relativePath;
        }

        public static string GetFileNameWithoutExtensionSafe(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFileNameWithoutExtension(path);
        }
    }
}
