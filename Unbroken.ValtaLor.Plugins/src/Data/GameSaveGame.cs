/*
 * Holds data for save games and save states that plugins report: identity and grouping ids,
 * emulator details, display text and file details. Its timestamp properties prefer
 * provider-reported values and otherwise read the file system at FileLocation each time they are
 * accessed. GameSaveGame adds nothing, and GameSaveState adds a slot number.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public abstract class GameSaveBase
{
    public string? AdditionalApplicationId { get; init; }
    public string? SaveGroupId { get; init; }
    public string? MatchLineageId { get; init; }
    public string? MigrationFamilyId { get; init; }
    public string? EmulatorCore { get; init; }
    public string? EmulatorFileName { get; init; }
    /// <summary>
    /// Unlike most members, this can be set after construction, and the derived dates below follow
    /// any later change to it.
    /// </summary>
    public string? FileLocation { get; set; }
    public string? GameId { get; init; }
    public string? Title { get; init; }
    public string? SaveGroupName { get; init; }

    /// <summary>
    /// The provider's user-visible version/channel/release badge (such as “PS5”). When absent, ValtaLor's
    /// generic US/international locality indicator may be used instead.
    /// </summary>
    public string? DisplayChipText { get; init; }
    public string? OriginalFileName { get; init; }
    public long? ReportedFileSizeBytes { get; init; }
    public bool IsDirectory { get; set; }
    public DateTime? ReportedLastModifiedUtc { get; init; }

    /// <summary>
    /// No value is cached. A blank location gives null, and any exception from the file system
    /// call, such as denied access, is also turned into null.
    /// </summary>
    public virtual DateTime? CreatedDateTime
    {
        get
        {
            if (string.IsNullOrWhiteSpace(FileLocation))
            {
                return null;
            }

            try
            {
                return File.GetCreationTime(FileLocation);
            }
            catch
            {
                return null;
            }
        }
    }

    public virtual DateTime? LastModifiedDateTime
    {
        get
        {
            // A provider-reported UTC time takes priority over the file and is converted to local
            // time, matching the local time File.GetLastWriteTime returns below.
            if (ReportedLastModifiedUtc != null)
            {
                return ReportedLastModifiedUtc.Value.ToLocalTime();
            }

            if (string.IsNullOrWhiteSpace(FileLocation))
            {
                return null;
            }

            try
            {
                return File.GetLastWriteTime(FileLocation);
            }
            catch
            {
                return null;
            }
        }
    }
}

public class GameSaveGame : GameSaveBase;

public class GameSaveState : GameSaveBase
{
    public int? Slot { get; set; }
}
