/*
 * Checks and installs a component shipped as an embedded Brotli-compressed tar archive into a
 * folder under the install directory, and migrates a newer copy from the legacy Plugins folder
 * when one exists. CheckAsync and InstallAsync both load the bundled payload, which is the archive
 * path plus a validated manifest. They derive the component directory from the manifest name and
 * InstallLocation, then compare the installed manifest's plugin id, version and application
 * compatibility against the bundle. Installing and migrating both stage files in a
 * DirectoryReplacementTransaction, verify them, replace the destination and run the subclass hook;
 * Complete is called only if that hook succeeds. Subclasses supply the name, resource path,
 * location and their own readiness test.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using ValtaLor.BundledPlugins;
using Unbroken.ValtaLor.Windows;
using Unbroken.ValtaLor.Windows.Plugins;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

public abstract class BundledComponentCheck : IInstallableDependencyCheck
{
  public abstract string Name { get; }
  protected abstract string ResourcePath { get; }
  protected abstract BundledComponentInstallLocation InstallLocation { get; }
  /// <summary>
  /// Subclass readiness test. During install and migration it receives the staging directory rather
  /// than the final one, so it should inspect the componentDirectory argument it is given.
  /// </summary>
  protected abstract Task<bool> IsComponentReadyAsync(string installDirectory, string componentDirectory);

  public virtual bool IsOptional => false;
  /// <summary>
  /// Not virtual, so it is false for every subclass.
  /// </summary>
  public bool IsFailureFatal => false;
  public virtual bool IsSlow => false;

  /// <summary>
  /// GetInstallDirectory returns null for a blank App.InstallDirectory; the overload below then
  /// logs the problem and reports false.
  /// </summary>
  public Task<bool> CheckAsync() => CheckAsync(GetInstallDirectory());

  /// <summary>
  /// Returns true only when all of these hold: no legacy copy with the same plugin id remains, the
  /// installed manifest exists and names the bundled plugin id, its version is at least the bundled
  /// one, it is compatible, and the readiness test passes.
  /// </summary>
  internal async Task<bool> CheckAsync(string installDirectory)
  {
    var payload = await LoadBundledPayloadAsync().ConfigureAwait(false);
    if (payload is null)
    {
      LoggingService.Logger.Error("{Name} bundled payload not found.", Name);
      return false;
    }
    if (installDirectory is null)
    {
      LoggingService.Logger.Error("{Name} install directory was not provided.", Name);
      return false;
    }

    var componentDirectory = GetComponentDirectory(installDirectory,
      payload.Manifest.Name);
    // Any matching legacy copy fails the check, even an older one. The check stays false until a
    // successful install has deleted those folders.
    var legacyComponents = await GetMatchingLegacyComponentsAsync(
        installDirectory, payload.Manifest.PluginId)
      .ConfigureAwait(false);
    if (legacyComponents.Count > 0)
      return false;

    var manifestPath = Path.Combine(componentDirectory, "manifest.json");
    if (!File.Exists(manifestPath))
      return false;

    var installedManifest = await ReadManifestFileAsync(manifestPath)
      .ConfigureAwait(false);
    // CompareVersions returns -1 when either string fails to parse, so an unparsable installed
    // version counts as older. Example: installed "1.2" against bundled "1.10" parses as minor 2
    // against minor 10, so the component is older and the check fails.
    if (installedManifest is null
        || installedManifest.PluginId != payload.Manifest.PluginId
        || CompareVersions(installedManifest.InstalledVersion,
          payload.Manifest.InstalledVersion) < 0
        || !IsInstalledManifestCompatibleWithTargetApplication(installedManifest))
    {
      return false;
    }

    return await IsInstalledComponentReadyAsync(installDirectory,
      componentDirectory).ConfigureAwait(false);
  }

  public Task<InstallResult> InstallAsync(IProgress<string> progress) => InstallAsync(GetInstallDirectory(), progress);

  /// <summary>
  /// Tries three paths in order: migrate a newer legacy copy, keep a usable installed copy that is
  /// at least the bundled version, or extract the bundled archive.
  /// </summary>
  internal async Task<InstallResult> InstallAsync(string installDirectory,
    IProgress<string> progress)
  {
    progress.Report($"Preparing {Name}...");

    var payload = await LoadBundledPayloadAsync().ConfigureAwait(false);
    if (payload is null)
    {
      LoggingService.Logger.Error("{Name} bundled payload not found.", Name);
      return InstallResult.Failure;
    }

    if (installDirectory is null)
    {
      LoggingService.Logger.Error("{Name} install directory was not provided.", Name);
      return InstallResult.Failure;
    }

    var componentDirectory = GetComponentDirectory(installDirectory,
      payload.Manifest.Name);
    var manifestPath = Path.Combine(componentDirectory, "manifest.json");
    var installedManifest = File.Exists(manifestPath)
      ? await ReadManifestFileAsync(manifestPath).ConfigureAwait(false)
      : null;
    var legacyComponent = await GetNewestUsableLegacyComponentAsync(
        installDirectory, payload.Manifest.PluginId)
      .ConfigureAwait(false);

    // Refuses to overwrite a non-empty directory whose manifest is absent, unreadable or names
    // another plugin id. An absent or empty directory passes.
    if (Directory.Exists(componentDirectory)
        && Directory.EnumerateFileSystemEntries(componentDirectory).Any()
        && installedManifest?.PluginId != payload.Manifest.PluginId)
    {
      LoggingService.Logger.Error("{Name} cannot replace {ComponentDirectory} because it belongs to another plugin or contains unmanaged files.",
        Name, componentDirectory);
      return InstallResult.Failure;
    }

    // Unlike CheckAsync, readiness here ignores version, so an older but working install still
    // counts as usable when compared with a legacy copy.
    var installedComponentIsReady = installedManifest is not null
      && installedManifest.PluginId == payload.Manifest.PluginId
      && IsInstalledManifestCompatibleWithTargetApplication(installedManifest)
      && await IsInstalledComponentReadyAsync(installDirectory,
          componentDirectory)
        .ConfigureAwait(false);
    var usableInstalledManifest = installedComponentIsReady
      ? installedManifest
      : null;
    // A legacy copy is considered only if it is strictly newer than the bundle, and it is migrated
    // only if it is also strictly newer than a usable installed copy. Example: bundle 2.0, legacy
    // 2.1 and ready install 2.0 leads to migrating 2.1. If the ready install is 2.1 instead,
    // migration is skipped and the next branch keeps it.
    var legacyIsNewerThanBundled = legacyComponent is not null
      && CompareVersions(legacyComponent.Manifest.InstalledVersion,
        payload.Manifest.InstalledVersion) > 0;
    var legacyComponentToMigrate = legacyIsNewerThanBundled
      ? legacyComponent
      : null;
    if (legacyComponentToMigrate is not null
        && (usableInstalledManifest is null
          || CompareVersions(legacyComponentToMigrate.Manifest.InstalledVersion,
            usableInstalledManifest.InstalledVersion) > 0))
    {
      progress.ReportInstalling(this);
      try
      {
        return await MigrateLegacyComponentTransactionallyAsync(
            legacyComponentToMigrate, installDirectory, componentDirectory,
            payload.Manifest.PluginId, progress)
          .ConfigureAwait(false);
      }
      catch (Exception exception)
      {
        LoggingService.Logger.Error(exception,
          "{Name} failed to migrate its newer legacy installation.", Name);
        return InstallResult.Failure;
      }
    }

    // Keeps the existing files but still runs the hook and the legacy cleanup through
    // CompleteComponentInstallationAsync.
    if (usableInstalledManifest is not null
        && CompareVersions(usableInstalledManifest.InstalledVersion,
          payload.Manifest.InstalledVersion) >= 0)
    {
      LoggingService.Logger.Information(
        "{Name} already installed at version {InstalledVersion}; bundled version is {BundledVersion}.",
        Name, usableInstalledManifest.InstalledVersion,
        payload.Manifest.InstalledVersion);
      return await CompleteComponentInstallationAsync(installDirectory,
          componentDirectory, payload.Manifest.PluginId, progress)
        .ConfigureAwait(false);
    }

    // Reached when the manifest version and compatibility are acceptable but readiness failed, so
    // the bundled archive is extracted over it. This branch only logs.
    if (installedManifest is not null
        && installedManifest.PluginId == payload.Manifest.PluginId
        && CompareVersions(installedManifest.InstalledVersion, payload.Manifest.InstalledVersion) >= 0
        && IsInstalledManifestCompatibleWithTargetApplication(installedManifest))
    {
      LoggingService.Logger.Warning("{Name} has installed version {InstalledVersion}, but required files are incomplete; reinstalling bundled version {BundledVersion}.",
        Name, installedManifest.InstalledVersion,
        payload.Manifest.InstalledVersion);
    }

    // Any exception from staging, extraction or the hook becomes InstallResult.Failure.
    progress.ReportInstalling(this);
    try
    {
      return await InstallComponentTransactionallyAsync(payload,
          installDirectory, componentDirectory, progress)
        .ConfigureAwait(false);
    }
    catch (Exception exception)
    {
      LoggingService.Logger.Error(exception, "{Name} failed to install.", Name);
      return InstallResult.Failure;
    }
  }

  /// <summary>
  /// Runs once the files are in their final directory. Returning anything other than Success or
  /// SuccessRebootRequired leaves the transaction uncompleted and the legacy folders in place.
  /// </summary>
  protected virtual Task<InstallResult> OnComponentReadyAsync(string installDirectory,
    string componentDirectory, IProgress<string> progress) => Task.FromResult(InstallResult.Success);

  /// <summary>
  /// A FileNotFoundException from here is treated by LoadBundledPayloadAsync as a missing payload
  /// rather than an error.
  /// </summary>
  protected virtual Task<string> GetBundledArchivePathAsync() =>
    EmbeddedResourceExtractor.ExtractResourceAsync(ResourcePath);

  /// <summary>
  /// Runs the subclass test first, then rereads manifest.json. For a package with schema version 2,
  /// it lists every file under the directory as a relative path and lets RequireFiles reject the
  /// set. Only InvalidDataException is turned into false; other exceptions propagate.
  /// </summary>
  private async Task<bool> IsInstalledComponentReadyAsync(
    string installDirectory, string componentDirectory)
  {
    if (!await IsComponentReadyAsync(installDirectory, componentDirectory)
        .ConfigureAwait(false))
      return false;

    var manifestPath = Path.Combine(componentDirectory, "manifest.json");
    var manifest = await ReadManifestFileAsync(manifestPath).ConfigureAwait(false);
    if (manifest is null)
      return false;
#pragma warning disable CS0618
    if (manifest.Package?.SchemaVersion == 2)
#pragma warning restore CS0618
    {
      var files = Directory.EnumerateFiles(componentDirectory, "*",
          SearchOption.AllDirectories)
        .Select(path => Path.GetRelativePath(componentDirectory, path));
      try
      {
        BundledPluginManifest.RequireFiles(manifest.Package, files);
      }
      catch (InvalidDataException)
      {
        return false;
      }
    }

    return true;
  }

  /// <summary>
  /// Extracts into the staging directory and verifies it before ReplaceDestination touches the real
  /// component directory. Complete is called only after a successful hook; on failure or exception
  /// the transaction is disposed without it.
  /// </summary>
  private async Task<InstallResult> InstallComponentTransactionallyAsync(
    BundledPayload payload, string installDirectory,
    string componentDirectory, IProgress<string> progress)
  {
    using var transaction = new DirectoryReplacementTransaction(
      componentDirectory);
    ExtractComponentArchive(payload.ArchivePath, transaction.NewDirectory);
    if (!await IsInstalledComponentReadyAsync(installDirectory,
        transaction.NewDirectory).ConfigureAwait(false))
    {
      throw new InvalidDataException(
        $"{Name} extracted payload was incomplete.");
    }

    transaction.ReplaceDestination();
    var result = await CompleteComponentInstallationAsync(installDirectory,
        componentDirectory, payload.Manifest.PluginId, progress)
      .ConfigureAwait(false);
    // Non-success results are returned as they are, skipping Complete and the success log.
    if (result is not InstallResult.Success
        and not InstallResult.SuccessRebootRequired)
    {
      return result;
    }

    transaction.Complete();
    LoggingService.Logger.Information(
      "{Name} installed version {Version} to {ComponentDirectory}.",
      Name, payload.Manifest.InstalledVersion, componentDirectory);
    return result;
  }

  /// <summary>
  /// Mirrors InstallComponentTransactionallyAsync but copies the legacy folder instead of
  /// extracting. On success the legacy source folder is itself deleted, because it matches the
  /// plugin id.
  /// </summary>
  private async Task<InstallResult> MigrateLegacyComponentTransactionallyAsync(
    InstalledComponent legacyComponent, string installDirectory,
    string componentDirectory, Guid pluginId, IProgress<string> progress)
  {
    using var transaction = new DirectoryReplacementTransaction(componentDirectory);
    CopyDirectory(legacyComponent.Directory, transaction.NewDirectory);
    if (!await IsInstalledComponentReadyAsync(installDirectory,
        transaction.NewDirectory).ConfigureAwait(false))
      throw new InvalidDataException($"{Name} legacy installation was incomplete.");

    transaction.ReplaceDestination();
    var result = await CompleteComponentInstallationAsync(installDirectory,
        componentDirectory, pluginId, progress)
      .ConfigureAwait(false);
    if (result is not InstallResult.Success
        and not InstallResult.SuccessRebootRequired)
      return result;

    transaction.Complete();
    LoggingService.Logger.Information(
      "{Name} migrated legacy version {Version} to {ComponentDirectory}.",
      Name, legacyComponent.Manifest.InstalledVersion,
      componentDirectory);
    return result;
  }

  /// <summary>
  /// The hook runs first, and matching legacy folders are deleted only when it reports success.
  /// </summary>
  private async Task<InstallResult> CompleteComponentInstallationAsync(
    string installDirectory, string componentDirectory, Guid pluginId, IProgress<string> progress)
  {
    var result = await OnComponentReadyAsync(installDirectory,
        componentDirectory, progress)
      .ConfigureAwait(false);
    if (result is InstallResult.Success or InstallResult.SuccessRebootRequired)
    {
      await DeleteLegacyPluginDirectoryAsync(installDirectory, pluginId)
        .ConfigureAwait(false);
    }

    return result;
  }

  /// <summary>
  /// Null for a null or blank value; otherwise Path.GetFullPath makes it absolute, resolving a
  /// relative value against the current working directory.
  /// </summary>
  private static string? GetInstallDirectory()
  {
    return string.IsNullOrWhiteSpace(App.InstallDirectory)
      ? null
      : Path.GetFullPath(App.InstallDirectory);
  }

  /// <summary>
  /// A missing resource yields null, which callers log and treat as failure. An archive without a
  /// usable manifest, or with an incompatible one, throws InvalidDataException instead, and
  /// CheckAsync and InstallAsync call this outside their try blocks.
  /// </summary>
  private async Task<BundledPayload?> LoadBundledPayloadAsync()
  {
    string archivePath;
    try
    {
      archivePath = await GetBundledArchivePathAsync().ConfigureAwait(false);
    }
    catch (FileNotFoundException)
    {
      return null;
    }
    var manifest = await ReadManifestFromArchiveAsync(archivePath)
      .ConfigureAwait(false);
    if (manifest is null)
    {
      throw new InvalidDataException(
        $"{ResourcePath} does not contain a usable manifest.json.");
    }
    if (!IsInstalledManifestCompatibleWithTargetApplication(manifest))
    {
      throw new InvalidDataException(
        $"{ResourcePath} is incompatible with this installer version.");
    }

    return new BundledPayload(archivePath, manifest);
  }

  /// <summary>
  /// Reads entries in archive order and uses the first regular entry whose file name is
  /// manifest.json at any depth. If that entry is invalid it returns null without searching
  /// further. ValidateV2 exceptions are not caught here.
  /// </summary>
  private static async Task<PluginManifest?> ReadManifestFromArchiveAsync(
    string archivePath)
  {
    if (!archivePath.EndsWith(".tar.br", StringComparison.OrdinalIgnoreCase))
    {
      throw new InvalidDataException(
        "Bundled component archive format is not supported: " + archivePath);
    }

    using var archiveStream = File.OpenRead(archivePath);
    using var brotliStream = new System.IO.Compression.BrotliStream(
      archiveStream, System.IO.Compression.CompressionMode.Decompress);
    using var tarReader = new System.Formats.Tar.TarReader(brotliStream,
      leaveOpen: false);
    while (tarReader.GetNextEntry() is { } entry)
    {
      // DataStream is null for directory and other non-file entries.
      if (entry.DataStream is null
          || !Path.GetFileName(entry.Name).Equals("manifest.json",
            StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      var rawManifest = await JsonSerializer.DeserializeAsync<Unbroken.ValtaLor.Windows.Plugins.PluginManifest>(
        entry.DataStream,
        BundledPluginManifest.JsonOptions);
      return TryCreatePluginManifest(rawManifest, out var manifest)
        ? manifest
        : null;
    }

    return null;
  }

  /// <summary>
  /// Every failure, including JSON errors, missing files and ValidateV2 rejections, is logged and
  /// returned as null.
  /// </summary>
  internal static async Task<PluginManifest?> ReadManifestFileAsync(
    string manifestPath)
  {
    try
    {
      await using var stream = new FileStream(manifestPath, FileMode.Open,
        FileAccess.Read, FileShare.Read);
      var rawManifest = await JsonSerializer.DeserializeAsync<Unbroken.ValtaLor.Windows.Plugins.PluginManifest>(
        stream,
        BundledPluginManifest.JsonOptions);
      return TryCreatePluginManifest(rawManifest, out var manifest)
        ? manifest
        : null;
    }
    catch (Exception exception)
    {
      LoggingService.Logger.Warning(exception,
        "Unable to read plugin manifest {ManifestPath}.", manifestPath);
      return null;
    }
  }

  /// <summary>
  /// Requires a non-empty plugin id, name and installed version. A missing SchemaVersion becomes 0,
  /// which the compatibility check then rejects. The raw object is kept as Package for the
  /// schema-version-2 file and compatibility checks.
  /// </summary>
  private static bool TryCreatePluginManifest(Unbroken.ValtaLor.Windows.Plugins.PluginManifest? raw,
    out PluginManifest? manifest)
  {
    if (raw is null
        || raw.PluginId == Guid.Empty
        || string.IsNullOrWhiteSpace(raw.Name)
        || string.IsNullOrWhiteSpace(raw.InstalledVersion))
    {
      manifest = null;
      return false;
    }

    if (raw.SchemaVersion == 2)
      BundledPluginManifest.ValidateV2(raw);
    manifest = new PluginManifest(raw.PluginId, raw.Name, raw.InstalledVersion,
      raw.SchemaVersion ?? 0, raw.RequiredApplicationVersion, raw);
    return true;
  }

  /// <summary>
  /// Only schema versions 1 and 2 pass. Schema 1 without a required application version is always
  /// compatible. Schema 2 needs a Package accepted by IsCompatible, and schema 1 with a requirement
  /// compares semantic versions. The attribute lookup throws when the installer assembly has no
  /// informational version.
  /// </summary>
  internal static bool IsInstalledManifestCompatibleWithTargetApplication(
    PluginManifest manifest)
  {
#pragma warning disable CS0618
    if (manifest.SchemaVersion is not 1 and not 2)
      return false;
    if (manifest.SchemaVersion == 1
        && string.IsNullOrWhiteSpace(manifest.RequiredApplicationVersion))
    {
      return true;
    }

    var targetVersion = Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
      ?? throw new InvalidOperationException(
        "The installer assembly does not define an informational version.");
    if (manifest.SchemaVersion == 2)
    {
      return manifest.Package is not null
        && BundledPluginManifest.IsCompatible(manifest.Package,
          targetVersion.InformationalVersion);
    }

    return IsTargetApplicationVersionCompatible(targetVersion.InformationalVersion,
      manifest.RequiredApplicationVersion);
#pragma warning restore CS0618
  }

  /// <summary>
  /// The installer version must parse, because Parse is used. A requirement that fails TryParse
  /// makes the manifest incompatible. Example: target 3.2.0 with required 3.1.0 compares at or
  /// above zero and is compatible.
  /// </summary>
  internal static bool IsTargetApplicationVersionCompatible(
    string? targetApplicationVersion, string requiredApplicationVersion)
  {
    var targetVersion = ValtaLorSemanticVersion.Parse(
      targetApplicationVersion, "Installer informational version");
    return ValtaLorSemanticVersion.TryParse(requiredApplicationVersion,
        out var required)
      && targetVersion.CompareTo(required) >= 0;
  }

  /// <summary>
  /// Existing files in the destination are overwritten by entries with the same path.
  /// </summary>
  private static void ExtractComponentArchive(string archivePath,
    string destinationDirectory)
  {
    if (!archivePath.EndsWith(".tar.br", StringComparison.OrdinalIgnoreCase))
    {
      throw new InvalidDataException(
        "Bundled component archive format is not supported: " + archivePath);
    }

    Directory.CreateDirectory(destinationDirectory);
    using var fileStream = File.OpenRead(archivePath);
    using var decompressionStream = new System.IO.Compression.BrotliStream(
      fileStream, System.IO.Compression.CompressionMode.Decompress);
    System.Formats.Tar.TarFile.ExtractToDirectory(decompressionStream,
      destinationDirectory, overwriteFiles: true);
  }

  /// <summary>
  /// Copies recursively, overwriting files, and creates each child directory before descending into
  /// it. It throws on the first file or directory that is a reparse point, which can leave a
  /// partial copy behind.
  /// </summary>
  internal static void CopyDirectory(string sourceDirectory,
    string destinationDirectory)
  {
    foreach (var file in Directory.EnumerateFiles(sourceDirectory))
    {
      if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
        throw new InvalidDataException("Legacy component contains an unsupported reparse point: " + file);
      File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)),
        true);
    }

    foreach (var directory in Directory.EnumerateDirectories(sourceDirectory))
    {
      if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
        throw new InvalidDataException("Legacy component contains an unsupported reparse point: " + directory);

      var childDestination = Path.Combine(destinationDirectory,
        Path.GetFileName(directory));
      Directory.CreateDirectory(childDestination);
      CopyDirectory(directory, childDestination);
    }
  }

  /// <summary>
  /// The name must be a single path segment that does not start with a dot and does not end with a
  /// dot or space, so ".." and "a\b" throw. The resolved path's parent must equal the root,
  /// compared case-insensitively. Example: "Foo" with SystemPlugins resolves to
  /// installDirectory\System\Plugins\Foo.
  /// </summary>
  private string GetComponentDirectory(string installDirectory, string componentName)
  {
    if (string.IsNullOrWhiteSpace(componentName)
        || !string.Equals(Path.GetFileName(componentName), componentName,
          StringComparison.Ordinal)
        || componentName.StartsWith(".", StringComparison.Ordinal)
        || componentName.EndsWith('.')
        || componentName.EndsWith(' '))
    {
      throw new InvalidDataException($"{Name} manifest contains an invalid component name.");
    }

    // Any enum value besides the two handled throws InvalidOperationException.
    var rootDirectory = InstallLocation switch
    {
      BundledComponentInstallLocation.SystemPlugins => Path.Combine(installDirectory, "System", "Plugins"),
      BundledComponentInstallLocation.SystemSoftware => Path.Combine(installDirectory, "System", "Software"),
      _ => throw new InvalidOperationException($"Unsupported bundled component install location: {InstallLocation}")
    };

    var componentRoot = Path.GetFullPath(rootDirectory);
    var componentDirectory = Path.GetFullPath(Path.Combine(componentRoot, componentName));
    if (!string.Equals(Path.GetDirectoryName(componentDirectory), componentRoot, StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException($"{Name} manifest resolves outside its component root.");

    return componentDirectory;
  }

  /// <summary>
  /// Returns the highest-version legacy copy that is both compatible and ready, or null. Because
  /// the comparison is strict, a tie keeps the copy that comes first in sorted directory order.
  /// </summary>
  internal async Task<InstalledComponent?> GetNewestUsableLegacyComponentAsync(
    string installDirectory, Guid pluginId)
  {
    InstalledComponent? newestComponent = null;
    foreach (var component in await GetMatchingLegacyComponentsAsync(
        installDirectory, pluginId).ConfigureAwait(false))
    {
      var isCompatible = IsInstalledManifestCompatibleWithTargetApplication(
          component.Manifest)
        && await IsInstalledComponentReadyAsync(installDirectory,
            component.Directory)
          .ConfigureAwait(false);
      if (isCompatible
          && (newestComponent is null
            || CompareVersions(component.Manifest.InstalledVersion,
                newestComponent.Manifest.InstalledVersion) > 0))
      {
        newestComponent = component;
      }
    }

    return newestComponent;
  }

  /// <summary>
  /// Deletion errors are logged per folder and do not stop the loop or reach the caller.
  /// </summary>
  internal static async Task DeleteLegacyPluginDirectoryAsync(string installDirectory, Guid pluginId)
  {
    var matchingComponents = await GetMatchingLegacyComponentsAsync(
        installDirectory, pluginId)
      .ConfigureAwait(false);
    foreach (var component in matchingComponents)
    {
      try
      {
        Directory.Delete(component.Directory, recursive: true);
      }
      catch (Exception exception)
      {
        LoggingService.Logger.Warning(exception,
          "Unable to delete legacy plugin directory {PluginDirectory}.",
          component.Directory);
      }
    }
  }

  internal static Task<IReadOnlyList<InstalledComponent>> GetMatchingLegacyComponentsAsync(
    string installDirectory, Guid pluginId)
  {
#pragma warning disable CA1416
    return GetMatchingLegacyComponentsAsync(installDirectory, pluginId,
      File.GetAttributes);
#pragma warning restore CA1416
  }

  /// <summary>
  /// Scans only the top level of installDirectory\Plugins in case-insensitive name order. It skips
  /// dot-prefixed names, reparse points and folders whose attributes cannot be read, then keeps
  /// those whose manifest reads successfully and carries the given plugin id. A missing root or an
  /// enumeration error yields an empty list.
  /// </summary>
  internal static async Task<IReadOnlyList<InstalledComponent>>
    GetMatchingLegacyComponentsAsync(string installDirectory, Guid pluginId,
      Func<string, FileAttributes> getAttributes)
  {
    ArgumentNullException.ThrowIfNull(getAttributes);

    var pluginRoot = Path.Combine(installDirectory, "Plugins");
    if (!Directory.Exists(pluginRoot))
      return Array.Empty<InstalledComponent>();

    string[] pluginDirectories;
    try
    {
      pluginDirectories = Directory.GetDirectories(pluginRoot, "*",
        SearchOption.TopDirectoryOnly);
    }
    catch (Exception exception)
    {
      LoggingService.Logger.Warning(exception,
        "Unable to enumerate legacy plugin directories in {PluginRoot}.",
        pluginRoot);
      return Array.Empty<InstalledComponent>();
    }

    var components = new List<InstalledComponent>();
    foreach (var pluginDirectory in pluginDirectories.OrderBy(path => path,
        StringComparer.OrdinalIgnoreCase))
    {
      var directoryName = Path.GetFileName(pluginDirectory);
      if (string.IsNullOrWhiteSpace(directoryName)
          || directoryName.StartsWith(".", StringComparison.Ordinal))
      {
        continue;
      }

      try
      {
        if ((getAttributes(pluginDirectory) & FileAttributes.ReparsePoint) != 0)
          continue;
      }
      catch (Exception exception)
      {
        LoggingService.Logger.Warning(exception,
          "Unable to inspect legacy plugin directory {PluginDirectory}.",
          pluginDirectory);
        continue;
      }

      var manifestPath = Path.Combine(pluginDirectory, "manifest.json");
      var manifest = File.Exists(manifestPath)
        ? await ReadManifestFileAsync(manifestPath).ConfigureAwait(false)
        : null;
#pragma warning disable CS0618
      if (manifest is not null && manifest.PluginId == pluginId)
        components.Add(new InstalledComponent(pluginDirectory, manifest));
#pragma warning restore CS0618
    }

    return components;
  }

  /// <summary>
  /// Uses System.Version, which needs two to four numeric parts, so "1" or "1.0.0-beta" fails to
  /// parse. Either failure returns -1 regardless of argument order. Example: "2.0" against "2.0.0"
  /// compares build -1 with 0, so "2.0" counts as older.
  /// </summary>
  internal static int CompareVersions(string firstVersion, string secondVersion)
  {
    if (Version.TryParse(firstVersion, out var parsedFirstVersion)
        && Version.TryParse(secondVersion, out var parsedSecondVersion))
    {
      return parsedFirstVersion.CompareTo(parsedSecondVersion);
    }

    LoggingService.Logger.Warning(
      "Unable to compare component versions. First version: {FirstVersion}; second version: {SecondVersion}. Treating the first version as older.",
      firstVersion, secondVersion);
    return -1;
  }

  private sealed record BundledPayload(string ArchivePath, PluginManifest Manifest);

  internal sealed record InstalledComponent(string Directory, PluginManifest Manifest);

  /// <summary>
  /// Package holds the raw deserialized manifest; it is used by the schema-version-2 file and
  /// compatibility checks.
  /// </summary>
  internal sealed record PluginManifest(Guid PluginId, string Name,
    string InstalledVersion, int SchemaVersion, string? RequiredApplicationVersion,
    Unbroken.ValtaLor.Windows.Plugins.PluginManifest? Package = null);
}
