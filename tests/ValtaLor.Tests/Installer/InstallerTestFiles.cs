/*
 * Gives each instance its own temp root, with helpers that write plug-in manifests,
 * Brotli-compressed tar archives and plain plug-in folders into it. Dispose deletes the root and
 * everything in it.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;

namespace ValtaLor.Tests.Installer;

/// <summary>
/// A temporary install folder, and bundled payloads written the way the installer's build packs them.
/// </summary>
internal sealed class InstallerTestFiles : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("valtalor-installer-").FullName;

    /// <summary>
    /// Builds the manifest JSON by hand. The required version and the file list are added only when
    /// given. The file list is pasted in raw, so callers pass names already quoted:
    /// "\"Sample.dll\"" gives "Files": ["Sample.dll"].
    /// </summary>
    public static string Manifest(Guid pluginId, string name, string version, int schema = 1, string? required = null, string? files = null)
        => $$"""{ "PluginId": "{{pluginId}}", "Name": "{{name}}", "InstalledVersion": "{{version}}", "SchemaVersion": {{schema}}"""
           + (required is null ? "" : $$""", "RequiredApplicationVersion": "{{required}}" """)
           + (files is null ? "" : $$""", "Files": [{{files}}] """) + "}";

    public string WriteArchive(string manifest, params string[] files)
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".tar.br");
        // The using declarations dispose in reverse order. The tar writer closes first, so the tar
        // ending is written before the Brotli stream finishes compressing.
        using var brotli = new BrotliStream(File.Create(path), CompressionLevel.Fastest);
        using var tar = new TarWriter(brotli);
        // manifest.json is always the first entry, followed by each named file containing the text
        // "bundle".
        foreach (var (name, content) in files.Select(file => (file, "bundle")).Prepend(("manifest.json", manifest)))
        {
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name)
            {
                DataStream = new MemoryStream(Encoding.UTF8.GetBytes(content))
            });
        }

        return path;
    }

    /// <summary>Writes an installed or legacy plug-in folder with its manifest and files.</summary>
    public string WriteFolder(string relativePath, string manifest, params string[] files)
    {
        var folder = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest);
        foreach (var file in files)
            File.WriteAllText(Path.Combine(folder, file), relativePath);
        return folder;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
