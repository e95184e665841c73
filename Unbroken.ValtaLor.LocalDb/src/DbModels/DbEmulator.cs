/*
 * Holds one emulator row with its launch settings and the list of platforms it supports.
 */
using System.Collections.Generic;

namespace Unbroken.ValtaLor.LocalDb.DbModels;

public class DbEmulator
{
    #region Properties

    public string? Name { get; set; }

    public string? CommandLine { get; set; }

    public string? ApplicableFileExtensions { get; set; }

    public string? URL { get; set; }

    public string? BinaryFileName { get; set; }

    public bool NoQuotes { get; set; }

    public bool NoSpace { get; set; }

    public bool HideConsole { get; set; }

    public bool FileNameOnly { get; set; }

    public bool AutoExtract { get; set; }

    public List<DbEmulatorPlatform>? Platforms { get; set; }

    #endregion

    #region Methods

    public override string ToString()
    {
        // The null-forgiving operator only silences the warning, so this returns null when Name is
        // unset.
        return Name!;
    }

    #endregion
}
