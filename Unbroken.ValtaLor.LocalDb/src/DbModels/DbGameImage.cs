/*
 * Holds one image file record for a game, with its type, region and CRC32 checksum.
 */
namespace Unbroken.ValtaLor.LocalDb.DbModels;

public class DbGameImage
{
    #region Properties

    public uint CRC32 { get; set; }

    public int DatabaseID { get; set; }

    public string? FileName { get; set; }

    public string? Type { get; set; }

    public string? Region { get; set; }

    #endregion
}
