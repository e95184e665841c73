namespace Unbroken.ValtaLor.Plugins.Models.Diagnostics;

/// <summary>
/// Three severity levels; Information has value zero, so an unset field reads as Information.
/// </summary>
public enum DiagnosticSeverity
{
    Information,
    Warning,
    Error
}
