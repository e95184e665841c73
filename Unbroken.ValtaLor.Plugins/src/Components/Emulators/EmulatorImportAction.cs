namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Describes an optional action to run after importing an emulator.
/// </summary>
public sealed class EmulatorImportAction
{
    /// <summary>
    /// Gets the type-local identifier for this import action.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets a value indicating whether ValtaLor should select this optional action by default.
    /// </summary>
    public bool IsSelectedByDefault { get; }

    /// <summary>
    /// Gets the user-visible label for this import action.
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="EmulatorImportAction"/> class.
    /// </summary>
    /// <param name="id">The type-local identifier for this import action.</param>
    /// <param name="label">The user-visible label for this import action.</param>
    /// <param name="isSelectedByDefault">A value indicating whether ValtaLor should select this action by default.</param>
    public EmulatorImportAction(string id, string label, bool isSelectedByDefault = false)
    {
        // The ID must be non-blank, while the label may be empty as long as it is not null.
        Id = string.IsNullOrWhiteSpace(id)
            ? throw new ArgumentException("An import action identifier is required.", nameof(id))
            : id;
        Label = label ?? throw new ArgumentNullException(nameof(label));
        // The action is not selected unless the caller asks for it.
        IsSelectedByDefault = isSelectedByDefault;
    }
}
