/*
 * Holds an alternate name and region for a game as a DataItem record, with three properties
 * exported as table columns, GameId under the column name "GameID". Every property assignment and
 * both constructors pass the current GameId to DataManagerBase.MarkGamePlatformChanged.
 */
using System.Data.Common;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Data;

[DataItem]
public partial class AlternateName : DataItem, IAlternateName
{
    private string gameId;

    private string name;

    private string region;

    [DataTableExport("GameID")]
    public string GameId
    {
        get
        {
            return gameId;
        }
        set
        {
            gameId = value;
            DataManagerBase.MarkGamePlatformChanged(GameId);
        }
    }

    [DataTableExport]
    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
            DataManagerBase.MarkGamePlatformChanged(GameId);
        }
    }

    [DataTableExport]
    public string Region
    {
        get
        {
            return region;
        }
        set
        {
            region = value;
            DataManagerBase.MarkGamePlatformChanged(GameId);
        }
    }

    public AlternateName()
    {
        DataManagerBase.MarkGamePlatformChanged(GameId);
    }

    /// <summary>
    /// GameId is assigned first, so the Name and Region setters already report the new id and not
    /// null. The last call reports the same id once more.
    /// </summary>
    public AlternateName(string gameId, string name, string region)
    {
        GameId = gameId;
        Name = name;
        Region = region;
        DataManagerBase.MarkGamePlatformChanged(GameId);
    }

    /// <summary>
    /// Copy goes through the three-argument constructor, so making a copy also reports its GameId
    /// as changed.
    /// </summary>
    public AlternateName Copy()
    {
        return new AlternateName(GameId, Name, Region);
    }
}
