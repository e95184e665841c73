namespace Unbroken.ValtaLor.Plugins.Components;

using Unbroken.ValtaLor.Plugins.Models.Localization;

/// <summary>
/// Locale-neutral plugin-owned metadata shared by every provider archetype.
/// <see cref="Name"/> is a stable implementation-facing identity; <see cref="DisplayName"/>
/// is the user-visible label shown by Core.
/// </summary>
public interface IPluginComponentMetadata
{
    string Name { get; }

    /// <summary>
    /// Localized text Core may show everywhere this component appears. A plugin may still ignore
    /// locale changes for values that are imported or generated content rather than translations.
    /// </summary>
    PluginText DisplayName => new PluginText(Name);
}
