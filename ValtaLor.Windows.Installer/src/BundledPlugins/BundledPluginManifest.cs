using System.Text.Json;
using Unbroken.ValtaLor.Windows.Plugins;

namespace ValtaLor.BundledPlugins;

/// <summary>
/// Reads and validates the manifest.json that a bundled plug-in package carries at its root.
/// </summary>
public static class BundledPluginManifest
{
    /// <summary>
    /// Manifests are written with PascalCase names; names are matched without regard to case.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A schema 2 manifest must name the application version it needs and list its files.
    /// </summary>
    public static void ValidateV2(PluginManifest manifest)
    {
        if (!ValtaLorSemanticVersion.TryParse(manifest.RequiredApplicationVersion, out _))
            throw new InvalidDataException($"Plugin manifest '{manifest.Name}' has no valid RequiredApplicationVersion.");
        if (manifest.Files is not { Count: > 0 } || manifest.Files.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException($"Plugin manifest '{manifest.Name}' lists no files or a blank one.");
    }

    /// <summary>
    /// Throws when a file that the manifest lists is not among the given relative paths.
    /// </summary>
    public static void RequireFiles(PluginManifest manifest, IEnumerable<string> relativePaths)
    {
        var present = new HashSet<string>(relativePaths.Select(Normalize), StringComparer.OrdinalIgnoreCase);
        var missing = (manifest.Files ?? []).FirstOrDefault(file => !present.Contains(Normalize(file)));
        if (missing is not null)
            throw new InvalidDataException($"Plugin '{manifest.Name}' is missing its file '{missing}'.");
    }

    public static bool IsCompatible(PluginManifest manifest, string informationalVersion)
        => ValtaLorSemanticVersion.TryParse(manifest.RequiredApplicationVersion, out var required)
           && ValtaLorSemanticVersion.Parse(informationalVersion, "Application version").CompareTo(required) >= 0;

    private static string Normalize(string path) => path.Replace('\\', '/');
}
