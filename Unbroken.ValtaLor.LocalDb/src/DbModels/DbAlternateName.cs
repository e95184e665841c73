namespace Unbroken.ValtaLor.LocalDb.DbModels;

public class DbAlternateName
{
    #region Properties

    /// <summary>
    /// Part of the composite key with DatabaseID and Region, so one title may repeat across
    /// regions.
    /// </summary>
    public string? AlternateName { get; set; }

    public string? AltNameCompareValue { get; set; }

    /// <summary>
    /// Database ID of the Game that this record belongs to.
    /// </summary>
    public int DatabaseID { get; set; }

    public string? Region { get; set; }

    #endregion
}
