/*
 * Carries the evidence a plugin reports for finding a running session of an item, plus the request
 * that asks for it. Each of the four optional string collections becomes a copy made through
 * ActionContractGuard, with null treated as an empty collection. SessionEvidence.Empty is one
 * shared instance built with all four arguments null.
 */
using Unbroken.ValtaLor.Plugins.Models.Actions;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Launching;

public sealed class SessionEvidenceRequest
{
    public SessionEvidenceRequest(ActionContext item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Item = item;
    }

    public ActionContext Item { get; }
    public string ItemId => Item.ItemId;
}

public sealed class SessionEvidence
{
    /// <summary>
    /// Shared instance built with all four arguments null.
    /// </summary>
    public static SessionEvidence Empty { get; } = new();

    public SessionEvidence(
        IReadOnlyCollection<string>? executablePaths = null,
        IReadOnlyCollection<string>? installDirectories = null,
        IReadOnlyCollection<string>? candidateExecutableNames = null,
        IReadOnlyCollection<string>? ignoredExecutableNames = null
    )
    {
        // int.MaxValue is passed as the limit here, unlike the fixed cap RemovalPlan passes for
        // its file lists.
        ExecutablePaths = ActionContractGuard.CopyStringCollection(
            executablePaths ?? [],
            nameof(executablePaths),
            int.MaxValue
        );
        InstallDirectories = ActionContractGuard.CopyStringCollection(
            installDirectories ?? [],
            nameof(installDirectories),
            int.MaxValue
        );
        CandidateExecutableNames = ActionContractGuard.CopyStringCollection(
            candidateExecutableNames ?? [],
            nameof(candidateExecutableNames),
            int.MaxValue
        );
        IgnoredExecutableNames = ActionContractGuard.CopyStringCollection(
            ignoredExecutableNames ?? [],
            nameof(ignoredExecutableNames),
            int.MaxValue
        );
    }

    public IReadOnlyCollection<string> CandidateExecutableNames { get; }
    public IReadOnlyCollection<string> ExecutablePaths { get; }
    public IReadOnlyCollection<string> IgnoredExecutableNames { get; }
    public IReadOnlyCollection<string> InstallDirectories { get; }
}
