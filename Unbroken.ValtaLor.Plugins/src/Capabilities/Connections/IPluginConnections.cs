/*
 * Holds immutable request, method and result types for plugin connections, each checking its
 * arguments in its constructor so an invalid instance can't exist.
 * PluginConnectionGuard.OptionalText lets null through but rejects empty or whitespace text.
 * PluginConnectionResult ties its outcome to its other fields: only Connected carries a connection
 * id, and only Failed carries error text. PluginConnectionMethod copies its presentations so later
 * edits to the caller's list don't reach it.
 */
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Connections;

public sealed class PluginConnectionRequest
{
    /// <summary>
    /// Null means no specific connection; "" or " " throws.
    /// </summary>
    public PluginConnectionRequest(string? connectionId = null)
    {
        PluginConnectionGuard.OptionalText(connectionId, nameof(connectionId));
        ConnectionId = connectionId;
    }

    public string? ConnectionId { get; }
}

public sealed class PluginConnection
{
    public PluginConnection(
        string id,
        string methodId,
        PluginConnectionState state,
        string? displayName = null
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(methodId);
        // Enum.IsDefined catches integers cast to the enum that match no declared member, for
        // example (PluginConnectionState)99.
        if (!Enum.IsDefined(state))
            throw new ArgumentOutOfRangeException(nameof(state));
        PluginConnectionGuard.OptionalText(displayName, nameof(displayName));
        Id = id;
        MethodId = methodId;
        State = state;
        DisplayName = displayName;
    }

    public string Id { get; }
    public string MethodId { get; }
    public PluginConnectionState State { get; }
    public string? DisplayName { get; }
}

public sealed class PluginConnectionMethod
{
    public PluginConnectionMethod(
        string id,
        PluginText name,
        IReadOnlyList<IPluginConnectionPresentation> presentations,
        PluginText? description = null
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(presentations);
        // An empty list is rejected before copying, so Presentations always holds at least one
        // entry.
        if (presentations.Count == 0)
            throw new ArgumentException(
                "A connection method requires a presentation.",
                nameof(presentations)
            );
        // Copies into a new array, so adding to or replacing items in the caller's list afterwards
        // does not change this method's Presentations.
        var presentationSnapshot = new IPluginConnectionPresentation[presentations.Count];
        for (var index = 0; index < presentationSnapshot.Length; index++)
        {
            var presentation = presentations[index];
            ArgumentNullException.ThrowIfNull(presentation);
            ArgumentNullException.ThrowIfNull(presentation.Name);
            // Every presentation needs a name; form presentations also need a non-null Form, other
            // kinds don't.
            if (presentation is IPluginFormConnectionPresentation form)
                ArgumentNullException.ThrowIfNull(form.Form);
            presentationSnapshot[index] = presentation;
        }

        Id = id;
        Name = name;
        Presentations = Array.AsReadOnly(presentationSnapshot);
        Description = description;
    }

    public string Id { get; }
    public PluginText Name { get; }
    public PluginText? Description { get; }
    public IReadOnlyList<IPluginConnectionPresentation> Presentations { get; }
}

public sealed class PluginBrowserConnectionRequest
{
    private string? userAgent;

    public PluginBrowserConnectionRequest(Uri startUri)
    {
        ArgumentNullException.ThrowIfNull(startUri);
        if (!startUri.IsAbsoluteUri)
            throw new ArgumentException("An absolute URI is required.", nameof(startUri));
        StartUri = startUri;
    }

    public Uri StartUri { get; }

    public string? UserAgent
    {
        get => userAgent;
        // The check runs in the init setter, so it applies to object initializers: null passes, ""
        // or " " throws.
        init
        {
            PluginConnectionGuard.OptionalText(value, nameof(value));
            userAgent = value;
        }
    }

    public bool IncludeCompletionDocumentText { get; init; }
}

public sealed class PluginBrowserConnectionResponse
{
    /// <summary>
    /// documentText is not checked and may be null, empty or whitespace.
    /// </summary>
    public PluginBrowserConnectionResponse(Uri completionUri, string? documentText = null)
    {
        ArgumentNullException.ThrowIfNull(completionUri);
        if (!completionUri.IsAbsoluteUri)
            throw new ArgumentException("An absolute URI is required.", nameof(completionUri));
        CompletionUri = completionUri;
        DocumentText = documentText;
    }

    public Uri CompletionUri { get; }
    public string? DocumentText { get; }
}

public sealed class PluginConnectionResult
{
    public PluginConnectionResult(
        PluginConnectionOutcome outcome,
        string? connectionId = null,
        PluginText? errorMessage = null,
        IReadOnlyDictionary<string, PluginText>? fieldErrors = null
    )
    {
        if (!Enum.IsDefined(outcome))
            throw new ArgumentOutOfRangeException(nameof(outcome));
        // Connected requires a non-blank id, and every other outcome forbids one; for example,
        // Failed with connectionId "abc" throws, and so does Connected with null.
        if (outcome == PluginConnectionOutcome.Connected)
            ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        else if (connectionId is not null)
            throw new ArgumentException(
                "Only success may identify a connection.",
                nameof(connectionId)
            );
        // Keys compare case-insensitively, so "Email" and "email" count as a duplicate and Add
        // throws on the second one.
        var errorSnapshot = new Dictionary<string, PluginText>(StringComparer.OrdinalIgnoreCase);
        if (fieldErrors is not null)
        {
            foreach (var error in fieldErrors)
            {
                ArgumentException.ThrowIfNullOrWhiteSpace(error.Key);
                ArgumentNullException.ThrowIfNull(error.Value);
                errorSnapshot.Add(error.Key, error.Value);
            }
        }

        // Any non-Failed outcome that has a message or at least one field error throws; Failed may
        // still have no errors at all.
        if (outcome != PluginConnectionOutcome.Failed
            && (errorMessage is not null || errorSnapshot.Count > 0))
        {
            throw new ArgumentException("Only a failed outcome may contain validation errors.", nameof(outcome));
        }

        Outcome = outcome;
        ConnectionId = connectionId;
        ErrorMessage = errorMessage;
        // Wraps the private copy, so the caller's dictionary and FieldErrors are independent of
        // each other.
        FieldErrors = new System.Collections.ObjectModel.ReadOnlyDictionary<string, PluginText>(
            errorSnapshot
        );
    }

    public PluginConnectionOutcome Outcome { get; }
    /// <summary>
    /// True only for Connected; every other defined outcome reads as false.
    /// </summary>
    public bool Succeeded => Outcome == PluginConnectionOutcome.Connected;
    public string? ConnectionId { get; }
    public PluginText? ErrorMessage { get; }
    public IReadOnlyDictionary<string, PluginText> FieldErrors { get; }
}

internal static class PluginConnectionGuard
{
    /// <summary>
    /// Null is allowed and returns at once; non-null text must contain at least one non-whitespace
    /// character.
    /// </summary>
    internal static void OptionalText(string? value, string name)
    {
        if (value is not null)
            ArgumentException.ThrowIfNullOrWhiteSpace(value, name);
    }
}
