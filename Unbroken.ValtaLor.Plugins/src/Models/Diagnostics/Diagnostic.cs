namespace Unbroken.ValtaLor.Plugins.Models.Diagnostics;

using Unbroken.ValtaLor.Plugins.Models.Localization;

/// <summary>
/// A diagnostic needs a non-blank code and log message. An optional game ID may be null but never
/// blank.
/// </summary>
public sealed class Diagnostic
{
    public Diagnostic(
        string code,
        DiagnosticSeverity severity,
        string logMessage,
        string? gameId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(logMessage);
        // Null means the diagnostic has no game. An empty or whitespace ID is rejected so it
        // cannot pass for a missing one.
        if (gameId is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(gameId);
        }

        // Casting an integer to the enum can produce a value outside Information, Warning and Error, so
        // undefined values are refused here.
        if (!Enum.IsDefined(severity))
        {
            throw new ArgumentOutOfRangeException(nameof(severity));
        }

        Code = code;
        Severity = severity;
        LogMessage = logMessage;
        GameId = gameId;
    }

    public string Code { get; }
    public string? GameId { get; }
    public string LogMessage { get; }
    public DiagnosticSeverity Severity { get; }

    /// <summary>
    /// Optional user-facing resolution guidance. Core displays the text and opens only this exact
    /// HTTP or HTTPS URI when the diagnostic is activated.
    /// </summary>
    public DiagnosticHelp? Help { get; init; }
}

public sealed class DiagnosticHelp
{
    public DiagnosticHelp(PluginText message, PluginText linkLabel, Uri uri)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(linkLabel);
        ArgumentNullException.ThrowIfNull(uri);
        // Relative URIs and other schemes such as file or mailto are rejected, so only absolute
        // http and https links reach the help display.
        if (!uri.IsAbsoluteUri
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("A diagnostic help link must be an absolute HTTP or HTTPS URI.", nameof(uri));
        }

        Message = message;
        LinkLabel = linkLabel;
        Uri = uri;
    }

    public PluginText Message { get; }
    public PluginText LinkLabel { get; }
    public Uri Uri { get; }
}

public sealed class PluginAccountNotConfiguredException(PluginText displayMessage)
    : Exception("A required plugin account is not configured.")
{
    /// <summary>
    /// The base message is fixed and locale-neutral. The localized text for users lives here and
    /// must not be null.
    /// </summary>
    public PluginText DisplayMessage { get; } = displayMessage
        ?? throw new ArgumentNullException(nameof(displayMessage));
}
