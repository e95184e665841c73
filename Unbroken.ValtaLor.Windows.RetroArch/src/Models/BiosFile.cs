/*
 * Describes a RetroArch BIOS file whose folder comes from one shared static setting read at
 * construction.
 */
using Unbroken.ValtaLor.Plugins;

namespace Unbroken.ValtaLor.Windows.RetroArch.Models;

public class BiosFile : EmulatorBiosFile
{
    /// <summary>
    /// Changing this affects only BiosFile objects constructed afterwards.
    /// </summary>
    public static string SystemFolder { get; set; } = "system";

    public BiosFile(
        string fileName,
        bool required,
        string description = null,
        string md5 = null,
        EmulatorBiosGroup group = null)
        : base(SystemFolder, fileName, required, description, md5, group) { }
}
