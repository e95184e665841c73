namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Represents an installed emulator version.
///
/// Version identifiers are human-readable, type-specific, and not parsable by ValtaLor.
/// Use <see cref="EmulatorUpdateCheckResult.VersionRelation"/> to determine how this version relates to another version.
/// </summary>
public sealed class EmulatorInstalledVersion
{
    /// <summary>
    /// <c>true</c> if the installed version is known; otherwise, <c>false</c>.
    /// </summary>
    public bool IsKnown => Value is not null;

    /// <summary>
    /// The version, if known; otherwise, <c>null</c>. The value is type-specific and not parsable by ValtaLor.
    /// </summary>
    public string? Value { get; }

    /// <summary>
    /// Initializes an installed version with a known value.
    /// </summary>
    EmulatorInstalledVersion(string? value)
        => Value = value;

    /// <summary>
    /// Gets a version with a known value.
    /// </summary>
    /// <returns>An <see cref="EmulatorInstalledVersion"/> for the given value.</returns>
    public static EmulatorInstalledVersion Known(string value)
    {
        // Known refuses blank values, so a Known version always has IsKnown set to true.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return new EmulatorInstalledVersion(value);
    }

    /// <summary>
    /// Gets a version with the given value, or <see cref="Unknown"/> if the given value is not known.
    /// </summary>
    /// <returns>An <see cref="EmulatorInstalledVersion"/> for the given value if it is known; otherwise, <see cref="Unknown"/>.</returns>
    public static EmulatorInstalledVersion FromValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? Unknown : Known(value);

    /// <summary>
    /// Gets a version with an unknown value.
    /// </summary>
    public static EmulatorInstalledVersion Unknown { get; } = new(default);
}
