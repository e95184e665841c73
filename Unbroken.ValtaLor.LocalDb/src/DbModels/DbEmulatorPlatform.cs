/*
 * Holds one emulator and platform pairing with settings specific to that platform.
 */
namespace Unbroken.ValtaLor.LocalDb.DbModels;

public class DbEmulatorPlatform
{
    #region Properties

    public string? Emulator { get; set; }

    public string? Platform { get; set; }

    public string? CommandLine { get; set; }

    public string? ApplicableFileExtensions { get; set; }

    public bool Recommended { get; set; }

    public string? RequiredBiosFile { get; set; }

    #endregion
}
