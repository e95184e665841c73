using System;using System.Linq;

namespace Unbroken.ValtaLor.Plugins.Services.Notifications;

/// <summary>A non-PII selector for a host-owned notification icon.</summary>
public sealed class PluginNotificationIcon
{
    /// <summary>
    /// Only Default uses this constructor, and it leaves ResourceId null, which selects the host's
    /// default icon.
    /// </summary>
    private PluginNotificationIcon()
    {
    }

    /// <summary>Selects a host-owned icon resource by stable identifier.</summary>
    /// <param name="resourceId">An opaque identifier supplied by the host.</param>
    public PluginNotificationIcon(string resourceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceId);
        // IDs are capped at 256 characters and limited to letters, digits, '-', '.' and '_'. For
        // example "app.sync_1" passes, while "a b" fails on the space.
        if (resourceId.Length > 256 ||
            resourceId.Any(
                character => !char.IsLetterOrDigit(character) &&
                    character != '-' && character != '.' && character != '_'))
        {
            throw new ArgumentException(
                "A notification icon resource ID can contain only letters, digits, periods, hyphens, and underscores, and cannot exceed 256 characters.",
                nameof(resourceId));
        }
        ResourceId = resourceId;
    }

    /// <summary>Gets the opaque host-owned icon identifier, or null for the default icon.</summary>
    public string ResourceId
    {
        get;
    }

    /// <summary>Gets the host's contextual default notification icon.</summary>
    public static PluginNotificationIcon Default
    {
        // One shared instance is reused for every default-icon request.
        get;
    } = new();
}
