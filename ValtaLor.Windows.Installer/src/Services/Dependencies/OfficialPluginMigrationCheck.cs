/*
 * Migrates the four official integration plugins from legacy copies, found by
 * BundledComponentCheck, into System/Plugins/{Name} under the install directory. For each plugin
 * it picks the newest copy among the legacy ones and any matching managed copy, then copies it
 * into a DirectoryReplacementTransaction staging folder. It rewrites or keeps the manifest,
 * validates the result, swaps it into place, and only then deletes the legacy directories. A
 * failure in one plugin is logged and the rest still run, giving SuccessDegraded; IsFailureFatal
 * is false.
 */
using ValtaLor.BundledPlugins;

using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

/// <summary>
/// Move official plugin v1 directories in App Files to their managed System/Plugins layout.
/// </summary>
internal sealed class OfficialPluginMigrationCheck : IInstallableDependencyCheck
{
    /// <summary>
    /// Version written into rewritten manifests. Schema 2 manifests are accepted as they are and
    /// are never lowered to this value.
    /// </summary>
    private const int CurrentPluginManifestSchemaVersion = 1;
    private const string ValtaLorSourceKind = "ValtaLor";
    private static readonly JsonSerializerOptions ManifestWriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Each PluginId selects legacy copies and must match the migrated manifest. Each Name becomes
    /// both the target directory name and the manifest Name.
    /// </summary>
    internal static readonly OfficialPluginDefinition[] OfficialPlugins =
    [
        new(Guid.Parse("d1108bdc-04d7-42f4-87b1-5ad82dc9baf6"), "Azahar ValtaLor Integration"),
        new(Guid.Parse("947e10db-cf06-4b65-823e-8bc27e4c763b"), "CEMU ValtaLor Integration"),
        new(Guid.Parse("28bc2dc4-dab3-42c9-9450-dab3e6777a00"), "DuckStation ValtaLor Integration"),
        new(Guid.Parse("81e02f85-1cf2-4736-82c6-cbd61843285c"), "RPCS3 ValtaLor Integration"),
    ];

    /// <inheritdoc />
    public string Name => "official ValtaLor plugin migration";

    /// <inheritdoc />
    public bool IsOptional => false;

    /// <inheritdoc />
    public bool IsFailureFatal => false;

    /// <inheritdoc />
    public bool IsSlow => false;

    /// <inheritdoc />
    public Task<bool> CheckAsync()
        => string.IsNullOrWhiteSpace(App.InstallDirectory) ? Task.FromResult(false) : CheckAsync(App.InstallDirectory);

    /// <inheritdoc />
    public Task<InstallResult> InstallAsync(IProgress<string> progress)
    {
        // Progress is checked first, so a null reporter throws even when the install directory is
        // blank.
        ArgumentNullException.ThrowIfNull(progress);

        // A blank App.InstallDirectory makes InstallAsync return Failure here, and CheckAsync
        // report unsatisfied, rather than throw.
        return string.IsNullOrWhiteSpace(App.InstallDirectory)
            ? Task.FromResult(InstallResult.Failure)
            : InstallAsync(App.InstallDirectory, progress);
    }

    /// <summary>
    /// Returns false at the first plugin that still has a legacy copy, and true when none do.
    /// </summary>
    internal async Task<bool> CheckAsync(string installDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);

        foreach (var definition in OfficialPlugins)
        {
            var legacyPlugins = await BundledComponentCheck.GetMatchingLegacyComponentsAsync(
                installDirectory,
                definition.PluginId);
            if (legacyPlugins.Count > 0)
            {
                return false;
            }
        }

        return true;
    }

    internal async Task<InstallResult> InstallAsync(string installDirectory, IProgress<string> progress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        ArgumentNullException.ThrowIfNull(progress);

        // A failure is recorded and the loop continues, so later plugins still migrate. Plugins
        // with no legacy copy are skipped without a progress report.
        var failed = false;
        foreach (var definition in OfficialPlugins)
        {
            var legacyPlugins = await BundledComponentCheck.GetMatchingLegacyComponentsAsync(
                installDirectory,
                definition.PluginId);
            if (legacyPlugins.Count == 0)
            {
                continue;
            }

            progress.Report($"Migrating {definition.Name}...");
            try
            {
                await MigrateAsync(installDirectory, definition, legacyPlugins);
            }
            catch (Exception ex)
            {
                failed = true;
                LoggingService.Logger.Error(
                    ex,
                    "Unable to migrate official plugin {PluginName} ({PluginId}).",
                    definition.Name,
                    definition.PluginId);
            }
        }

        return failed ? InstallResult.SuccessDegraded : InstallResult.Success;
    }

    private static async Task MigrateAsync(
        string installDirectory,
        OfficialPluginDefinition definition,
        IReadOnlyList<BundledComponentCheck.InstalledComponent> legacyPlugins)
    {
        var destinationDirectory = GetSystemPluginDirectory(installDirectory, definition.Name);
        var managedManifestPath = Path.Combine(destinationDirectory, "manifest.json");
        var managedManifest = File.Exists(managedManifestPath)
            ? await BundledComponentCheck.ReadManifestFileAsync(managedManifestPath)
            : null;
        // A non-empty destination is replaced only when its manifest carries this plugin's id; an
        // empty or missing destination is always usable. This keeps the migration from overwriting
        // another plugin or unmanaged files.
        if (Directory.Exists(destinationDirectory)
            && Directory.EnumerateFileSystemEntries(destinationDirectory).Any()
            && managedManifest?.PluginId != definition.PluginId)
        {
            throw new InvalidOperationException($"Migration cannot replace '{destinationDirectory}' because it belongs to another plugin or contains unmanaged files.");
        }

        // Starts from the managed copy when it belongs to this plugin, otherwise from the first
        // legacy copy. A candidate wins only when CompareVersions returns a positive value, so on
        // equal versions the managed copy is kept.
        var newestPlugin = managedManifest?.PluginId == definition.PluginId
            ? new BundledComponentCheck.InstalledComponent(destinationDirectory, managedManifest)
            : legacyPlugins[0];
        foreach (var candidate in legacyPlugins)
        {
            if (BundledComponentCheck.CompareVersions(
                candidate.Manifest.InstalledVersion,
                newestPlugin.Manifest.InstalledVersion) > 0)
            {
                newestPlugin = candidate;
            }
        }

        // Any throw from here until Complete disposes the transaction and rolls the destination
        // back. The legacy copies stay untouched until after the swap.
        using var transaction = new DirectoryReplacementTransaction(destinationDirectory);
        // The chosen source is copied, never moved, and the manifest is rewritten only in the
        // staging copy.
        BundledComponentCheck.CopyDirectory(newestPlugin.Directory, transaction.NewDirectory);
        await WriteManagedManifestAsync(transaction.NewDirectory, definition);
        // Rereading the written manifest checks the end result: the id, a schema of 1 or 2, and
        // the exact Name must all match.
        var migratedManifest = await BundledComponentCheck.ReadManifestFileAsync(Path.Combine(transaction.NewDirectory, "manifest.json"));
        if (migratedManifest?.PluginId != definition.PluginId
            || migratedManifest.SchemaVersion is not (CurrentPluginManifestSchemaVersion or 2)
            || !string.Equals(migratedManifest.Name, definition.Name, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Migrated manifest for '{definition.Name}' was invalid.");
        }
        // Schema 2 manifests are kept as written. They must therefore also pass the
        // target-application compatibility check and list only files present in the staged tree,
        // as paths relative to the staging folder.
        if (migratedManifest.SchemaVersion == 2)
        {
            if (!BundledComponentCheck.IsInstalledManifestCompatibleWithTargetApplication(migratedManifest))
            {
                throw new InvalidDataException(
                    $"Migrated manifest for '{definition.Name}' is incompatible with this installer.");
            }

            BundledPluginManifest.RequireFiles(
                migratedManifest.Package!,
                Directory.EnumerateFiles(transaction.NewDirectory, "*", SearchOption.AllDirectories)
                    .Select(path => Path.GetRelativePath(transaction.NewDirectory, path)));
        }

        // The swap comes first, legacy deletion second, and Complete last. If legacy deletion
        // throws, disposal restores the previous destination.
        transaction.ReplaceDestination();
        await BundledComponentCheck.DeleteLegacyPluginDirectoryAsync(installDirectory, definition.PluginId);
        transaction.Complete();
        LoggingService.Logger.Information(
            "Migrated official plugin {PluginName} version {PluginVersion} to {PluginDirectory}.",
            definition.Name,
            newestPlugin.Manifest.InstalledVersion,
            destinationDirectory);
    }

    /// <summary>
    /// Accepts schema 0, 1 or 2 and throws on a null manifest. Schema 2 is left untouched; 0 or 1
    /// becomes 1, with the plugin's Name and the ValtaLor source kind.
    /// </summary>
    private static async Task WriteManagedManifestAsync(string pluginDirectory, OfficialPluginDefinition definition)
    {
        var manifestPath = Path.Combine(pluginDirectory, "manifest.json");
        var existingManifest = await BundledComponentCheck.ReadManifestFileAsync(manifestPath);
        if (existingManifest is null
            || existingManifest.SchemaVersion is not (
                0
                or CurrentPluginManifestSchemaVersion
                or 2))
        {
            throw new InvalidDataException($"Official plugin manifest '{manifestPath}' was invalid.");
        }
        if (existingManifest.SchemaVersion == 2)
        {
            return;
        }
        // The file is edited as raw JSON so every other property stays as written. The read stream
        // is closed before the rewrite below.
        JsonNode? parsedManifest;
        await using (var manifestStream = new FileStream(
            manifestPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read))
        {
            parsedManifest = await JsonNode.ParseAsync(manifestStream);
        }
        if (parsedManifest is not JsonObject manifest)
        {
            throw new InvalidDataException($"Official plugin manifest '{manifestPath}' was invalid.");
        }

        SetProperty(manifest, "SchemaVersion", JsonValue.Create(CurrentPluginManifestSchemaVersion));
        SetProperty(manifest, "Name", JsonValue.Create(definition.Name));
        SetProperty(manifest, "SourceKind", JsonValue.Create(ValtaLorSourceKind));

        await File.WriteAllTextAsync(manifestPath, manifest.ToJsonString(ManifestWriteOptions));
    }

    /// <summary>
    /// Accepts only a single path segment that does not start with a dot or end with a dot or
    /// space, then checks that the resolved path sits directly under System/Plugins. For example,
    /// "CEMU ValtaLor Integration" gives &lt;install&gt;\System\Plugins\CEMU ValtaLor Integration,
    /// while "..\x" fails because GetFileName returns "x".
    /// </summary>
    private static string GetSystemPluginDirectory(string installDirectory, string pluginName)
    {
        if (string.IsNullOrWhiteSpace(pluginName)
            || !string.Equals(Path.GetFileName(pluginName), pluginName, StringComparison.Ordinal)
            || pluginName.StartsWith(".", StringComparison.Ordinal)
            || pluginName.EndsWith('.')
            || pluginName.EndsWith(' '))
        {
            throw new InvalidDataException($"Official plugin name '{pluginName}' is not a safe directory name.");
        }

        var pluginsRoot = Path.GetFullPath(Path.Combine(installDirectory, "System", "Plugins"));
        var destinationDirectory = Path.GetFullPath(Path.Combine(pluginsRoot, pluginName));
        if (!string.Equals(Path.GetDirectoryName(destinationDirectory), pluginsRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Official plugin path '{destinationDirectory}' resolves outside its managed root.");
        }

        return destinationDirectory;
    }

    /// <summary>
    /// Overwrites an existing key that differs only in case and keeps its spelling. A manifest with
    /// "schemaVersion" has that key updated, instead of gaining a second "SchemaVersion".
    /// </summary>
    private static void SetProperty(JsonObject manifest, string propertyName, JsonNode? value)
    {
        var existingName = manifest
            .Select(property => property.Key)
            .FirstOrDefault(key => string.Equals(key, propertyName, StringComparison.OrdinalIgnoreCase));
        manifest[existingName ?? propertyName] = value;
    }

    /// <summary>
    /// Id and display name of one official plugin; the name also serves as its directory name.
    /// </summary>
    internal sealed record OfficialPluginDefinition(Guid PluginId, string Name);
}
