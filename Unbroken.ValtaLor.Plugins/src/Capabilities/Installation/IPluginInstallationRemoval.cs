/*
 * Defines the request, snapshot and plan objects used to ask about and carry out removal of an
 * installed item. The two request types wrap an ActionContext and read ItemId through it.
 * InstallationSnapshot pairs a status with an optional directory and offers a shared Unknown
 * instance. RemovalPlan copies its file lists and rejects combinations that leave nothing to
 * remove or that require a directory fallback without allowing one.
 */
using Unbroken.ValtaLor.Plugins.Models.Actions;
using Unbroken.ValtaLor.Plugins.Models.Items;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Installation;

public sealed class RemovalRequest
{
    public RemovalRequest(ActionContext item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Item = item;
    }

    public ActionContext Item { get; }
    /// <summary>
    /// Read through Item on every access, not stored separately.
    /// </summary>
    public string ItemId => Item.ItemId;
}

public sealed class InstallationSnapshot
{
    /// <summary>
    /// A single shared instance whose status is Unknown and whose directory is null.
    /// </summary>
    public static InstallationSnapshot Unknown { get; } = new(InstallationStatus.Unknown);

    public InstallationSnapshot(
        InstallationStatus installationState,
        string? installDirectory = null
    )
    {
        if (!Enum.IsDefined(installationState))
            throw new ArgumentOutOfRangeException(nameof(installationState));
        ActionContractGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(installDirectory, nameof(installDirectory));
        InstallationState = installationState;
        InstallDirectory = installDirectory;
    }

    public InstallationStatus InstallationState { get; }
    public string? InstallDirectory { get; }
}

public sealed class InstallationStateRequest
{
    public InstallationStateRequest(ActionContext item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Item = item;
    }

    public ActionContext Item { get; }
    public string ItemId => Item.ItemId;
}

public sealed class RemovalPlan
{
    /// <summary>
    /// Passed separately for the installed list and the receipt list, so each may reach this limit
    /// on its own.
    /// </summary>
    public const int MaximumFileCount = 1_000_000;

    public RemovalPlan(
        string installDirectory,
        IReadOnlyCollection<string> relativeInstalledFilePaths,
        string? receiptDirectory = null,
        IReadOnlyCollection<string>? relativeReceiptFilePaths = null,
        bool allowInstallDirectoryFallback = false,
        bool requiresInstallDirectoryFallback = false
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        ArgumentNullException.ThrowIfNull(relativeInstalledFilePaths);
        ActionContractGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(receiptDirectory, nameof(receiptDirectory));
        var installedReferences = ActionContractGuard.CopyStringCollection(
            relativeInstalledFilePaths,
            nameof(relativeInstalledFilePaths),
            MaximumFileCount
        );
        // A null receipt list is treated as an empty one.
        var receiptFileReferences = ActionContractGuard.CopyStringCollection(
            relativeReceiptFilePaths ?? [],
            nameof(relativeReceiptFilePaths),
            MaximumFileCount
        );
        // Uses the copied count, so any receipt file path needs a receipt directory to resolve
        // against.
        if (receiptFileReferences.Count > 0 && receiptDirectory is null)
        {
            throw new ArgumentException(
                "A receipt directory is required when receipt files are present.",
                nameof(receiptDirectory)
            );
        }

        // Required implies allowed: (requires true, allow false) throws, but allow true with
        // requires false is accepted.
        if (requiresInstallDirectoryFallback && !allowInstallDirectoryFallback)
        {
            throw new ArgumentException(
                "A required install-directory fallback must also be allowed.",
                nameof(requiresInstallDirectoryFallback)
            );
        }

        // For example, no installed files, no receipt files and requires false throws; the same
        // with requires true gives a plan that lists no files.
        if (
            installedReferences.Count == 0
            && receiptFileReferences.Count == 0
            && !requiresInstallDirectoryFallback
        )
        {
            throw new ArgumentException(
                "A removal plan must include at least one installed or receipt file unless an install-directory fallback is required.",
                nameof(relativeInstalledFilePaths)
            );
        }

        InstallDirectory = installDirectory;
        RelativeInstalledFilePaths = installedReferences;
        ReceiptDirectory = receiptDirectory;
        RelativeReceiptFilePaths = receiptFileReferences;
        AllowInstallDirectoryFallback = allowInstallDirectoryFallback;
        RequiresInstallDirectoryFallback = requiresInstallDirectoryFallback;
    }

    public bool AllowInstallDirectoryFallback { get; }
    public string InstallDirectory { get; }
    public IReadOnlyCollection<string> RelativeInstalledFilePaths { get; }
    public IReadOnlyCollection<string> RelativeReceiptFilePaths { get; }
    public bool RequiresInstallDirectoryFallback { get; }
    public string? ReceiptDirectory { get; }
}
