namespace Unbroken.ValtaLor.Data;

/// <summary>
/// The stored fields of a library game that the core reads and sets.
/// </summary>
public class GameBase : DataItem
{
    [DataTableExport("ID")]
    public string Id { get; set; }

    [DataTableExport]
    public string Title { get; set; }

    [DataTableExport]
    public string Region { get; set; }

    [DataTableExport]
    public string ApplicationPath { get; set; }

    [DataTableExport]
    public string Platform { get; set; }

    [DataTableExport]
    public string RetroAchievementsId { get; set; }

    [DataTableExport]
    public string RetroAchievementsHash { get; set; }
}
