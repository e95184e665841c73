namespace ValtaLor.Windows.Installer.Services;

/// <summary>
/// Writes the files embedded in the installer out to a temporary folder. A resource path such as
/// Files\Components\X.tar.br is embedded under the name Files.Components.X.tar.br.
/// </summary>
public static class EmbeddedResourceExtractor
{
    public static string TempDirectory { get; } = Path.Combine(Path.GetTempPath(), "ValtaLor.Installer");

    /// <summary>
    /// Returns the extracted file's path, which keeps the resource's file name; throws
    /// FileNotFoundException when the installer does not carry the resource.
    /// </summary>
    public static async Task<string> ExtractResourceAsync(string resourcePath)
    {
        var assembly = typeof(EmbeddedResourceExtractor).Assembly;
        await using var resource = assembly.GetManifestResourceStream(ToResourceName(resourcePath))
            ?? throw new FileNotFoundException($"The installer carries no resource {resourcePath}.", resourcePath);
        Directory.CreateDirectory(TempDirectory);
        var path = Path.Combine(TempDirectory, resourcePath[(resourcePath.LastIndexOf('\\') + 1)..]);
        await using (var file = File.Create(path))
            await resource.CopyToAsync(file);
        return path;
    }

    /// <summary>
    /// Extracts the resource whose name starts with prefix and ends with suffix and has the highest
    /// version between the two; null when there is none.
    /// </summary>
    public static async Task<string?> ExtractLatestResourceAsync(string prefix, string suffix)
    {
        string resourcePrefix = ToResourceName(prefix), resourceSuffix = ToResourceName(suffix);
        var latest = typeof(EmbeddedResourceExtractor).Assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(resourcePrefix, StringComparison.Ordinal)
                && name.EndsWith(resourceSuffix, StringComparison.Ordinal)
                && name.Length >= resourcePrefix.Length + resourceSuffix.Length)
            .Select(name => (Name: name, Version: GetVersionNumbers(name[resourcePrefix.Length..^resourceSuffix.Length])))
            .OrderByDescending(entry => entry.Version, Comparer<long[]>.Create(CompareNumbers))
            .Select(entry => entry.Name)
            .FirstOrDefault();
        return latest is null
            ? null
            : await ExtractResourceAsync(prefix + latest[resourcePrefix.Length..]);
    }

    private static string ToResourceName(string resourcePath) => resourcePath.Replace('\\', '.');

    private static long[] GetVersionNumbers(string text)
        => text.Split(['.', '_', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => long.TryParse(part, out var number) ? number : 0)
            .ToArray();

    private static int CompareNumbers(long[] first, long[] second)
    {
        for (var i = 0; i < Math.Min(first.Length, second.Length); i++)
        {
            if (first[i] != second[i])
                return first[i].CompareTo(second[i]);
        }

        return first.Length.CompareTo(second.Length);
    }
}
