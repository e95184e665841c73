using Unbroken.ValtaLor.Plugins.Models.Diagnostics;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// A metadata or media provider diagnostic that the caller can show without redefining its meaning.
/// </summary>
public sealed class GameDataDiagnostic
{
    /// <summary>
    /// Creates a diagnostic.
    /// </summary>
    /// <param name="code">Stable, durably localized diagnostic code that callers display and use for help lookup.</param>
    /// <param name="severity">Diagnostic importance.</param>
    /// <param name="message">Localized diagnostic message.</param>
    /// <param name="gameId">Related ValtaLor game ID.</param>
    public GameDataDiagnostic(
        string code,
        DiagnosticSeverity severity,
        PluginText message,
        string? gameId = null)
    {
        // The code uses the general ID rule of at most 1,024 characters with no control
        // characters, because it is shown and used for help lookup.
        GameDataContractGuard.Id(code, nameof(code));
        ArgumentNullException.ThrowIfNull(message);
        // Rejects numeric values that are not declared members of DiagnosticSeverity.
        if (!Enum.IsDefined(severity))
        {
            throw new ArgumentOutOfRangeException(nameof(severity));
        }

        // The game ID is optional; when present, it must meet the same rule as every other
        // ValtaLor game ID.
        if (gameId is not null)
        {
            GameDataContractGuard.GameId(gameId, nameof(gameId));
        }

        Code = code;
        Severity = severity;
        Message = message;
        GameId = gameId;
    }

    /// <summary>
    /// Gets the stable, durably localized diagnostic code that callers display and use for help lookup.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Gets the diagnostic importance.
    /// </summary>
    public DiagnosticSeverity Severity { get; }

    /// <summary>
    /// Gets the localized diagnostic message.
    /// </summary>
    public PluginText Message { get; }

    /// <summary>
    /// Gets optional technical detail for a diagnostic log.
    /// </summary>
    public string? LogMessage { get; init; }

    /// <summary>
    /// Gets the related ValtaLor game ID.
    /// </summary>
    public string? GameId { get; }

    /// <summary>
    /// Gets optional user-displayable help that explains the diagnostic code.
    /// </summary>
    public DiagnosticHelp? Help { get; init; }
}
