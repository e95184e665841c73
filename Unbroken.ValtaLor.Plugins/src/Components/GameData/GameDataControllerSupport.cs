namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// Support for one controller type. The type identifies the control scheme, not a particular vendor's device.
/// </summary>
public sealed class GameDataControllerSupport
{
    /// <summary>
    /// Creates controller support information.
    /// </summary>
    /// <param name="controllerTypeId">Provider-specific controller type ID.</param>
    /// <param name="displayName">User-displayable controller type name.</param>
    /// <param name="category">User-displayable controller category.</param>
    /// <param name="supportLevel">Provider-reported support level.</param>
    public GameDataControllerSupport(
        string controllerTypeId,
        string displayName,
        string category,
        GameDataControllerSupportLevel supportLevel = GameDataControllerSupportLevel.Unknown)
    {
        // The type ID is held to the ID rule, while the display name and category only have to be
        // non-blank, since they are free text for display.
        GameDataContractGuard.Id(controllerTypeId, nameof(controllerTypeId));
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(category);

        // The default value is Unknown, and undeclared numeric values are rejected here.
        if (!Enum.IsDefined(supportLevel))
        {
            throw new ArgumentOutOfRangeException(nameof(supportLevel));
        }

        ControllerTypeId = controllerTypeId;
        DisplayName = displayName;
        Category = category;
        SupportLevel = supportLevel;
    }

    /// <summary>
    /// Gets the provider-specific controller type ID.
    /// </summary>
    public string ControllerTypeId { get; }

    /// <summary>
    /// Gets the user-displayable controller type name.
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// Gets the user-displayable controller category.
    /// </summary>
    public string Category { get; }

    /// <summary>
    /// Gets the provider-reported support level.
    /// </summary>
    public GameDataControllerSupportLevel SupportLevel { get; }
}
