/*
 * Holds one immutable diagnostic record: a component and event name, optional session and
 * correlation identifiers, an optional message and string key/value properties, plus a helper that
 * picks the text to log.
 */
using System;
using System.Collections.Generic;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Diagnostics;

internal sealed class MediaEngineLogEntry
{
    public MediaEngineLogEntry(
        string component,
        string eventName,
        string? sessionId,
        string? correlationId,
        string? message,
        KeyValuePair<string, string>[] properties)
    {
        Component = component;
        EventName = eventName;
        SessionId = sessionId;
        CorrelationId = correlationId;
        Message = message;
        // The caller's array is stored as given, not copied.
        Properties = properties;
    }

    public string Component { get; }

    public string EventName { get; }

    public string? SessionId { get; }

    public string? CorrelationId { get; }

    public string? Message { get; }

    public KeyValuePair<string, string>[] Properties { get; }

    public string FormatMessage(Exception? exception)
    {
        // Falls back from a non-blank Message to the exception's message, then to EventName; e.g.
        // Message "  " with a null exception yields EventName.
        return !string.IsNullOrWhiteSpace(Message)
            ? Message
            : exception?.Message ?? EventName;
    }
}
