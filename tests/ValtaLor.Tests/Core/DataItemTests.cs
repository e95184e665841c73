/*
 * Checks that DataItem records copy their exported properties through Clone, table rows, XML and
 * changed-only rows. A hand-written subclass and the library's AlternateName and Game records are
 * written into tables from CreateTable. They are read back with LoadFromDataRow, or from XML with
 * LoadFromReader. One test switches the current culture to one with a decimal comma, day-first
 * dates and its own minus sign, to show that stored cells read back the same under it.
 */
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Xml;
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Windows.Data;

namespace ValtaLor.Tests.Core;

/// <summary>
/// Sharing the Core collection makes xUnit run these tests one after another with the collection's
/// other classes, not alongside them.
/// </summary>
[Collection("Core")]
public class DataItemTests
{
    public enum Kind { First, Second }

    /// <summary>
    /// A record with no generated code, covering nullable, enum, Guid, float, double, unsigned and
    /// Color properties. Only properties marked DataTableExport become columns, and Date's column
    /// is named When, so rows and XML use that name. NotStored has no attribute and is expected to
    /// stay out of both.
    /// </summary>
    public class TypedRecord : DataItem
    {
        [DataTableExport] public int? Count { get; set; }
        [DataTableExport] public bool Flag { get; set; }
        [DataTableExport("When")] public DateTime? Date { get; set; }
        [DataTableExport] public Kind Kind { get; set; }
        [DataTableExport] public Guid Key { get; set; }
        [DataTableExport] public string Text { get; set; }
        [DataTableExport] public float Rating { get; set; }
        [DataTableExport] public double Share { get; set; }
        [DataTableExport] public uint Plays { get; set; }
        [DataTableExport] public Color? Tint { get; set; }
        public string NotStored { get; set; }
    }

    /// <summary>
    /// MoveToContent puts the reader on the root element first, so LoadFromReader starts at the
    /// record's own element.
    /// </summary>
    private static T Load<T>(string xml) where T : DataItem, new()
    {
        using var reader = XmlReader.Create(new StringReader(xml));
        reader.MoveToContent();
        var item = new T();
        item.LoadFromReader(reader);
        return item;
    }

    [Fact]
    public void RecordCopiesThroughCloneDataRowAndXml()
    {
        var name = new AlternateName("game-1", "Alternate", "Europe");

        var clone = (AlternateName)name.Clone();
        Assert.Equal(("game-1", "Alternate", "Europe"), (clone.GameId, clone.Name, clone.Region));

        var table = DataItem.CreateTable(typeof(AlternateName));
        // The columns are sorted before the comparison, so their order in the table does not
        // matter. The column is GameID while the property is GameId.
        Assert.Equal(new[] { "GameID", "Name", "Region" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).OrderBy(c => c));
        name.AddToTable(table);
        var fromRow = new AlternateName();
        fromRow.LoadFromDataRow(table.Rows[0]);
        Assert.Equal(("game-1", "Alternate", "Europe"), (fromRow.GameId, fromRow.Name, fromRow.Region));

        // Elements without whitespace between them, an unknown one and a blank one.
        var fromXml = Load<AlternateName>("<AlternateName><GameID>7</GameID><Name>X</Name><Other>x</Other><Region></Region></AlternateName>");
        // The 7 stays a string, and the blank Region reads as an empty string rather than null.
        Assert.Equal(("7", "X", ""), (fromXml.GameId, fromXml.Name, fromXml.Region));
    }

    [Fact]
    public void TypedValuesParseFromXmlAndOnlyChangedOnesAreWritten()
    {
        var key = Guid.NewGuid();
        // This XML is indented, so whitespace lies between the elements. It also holds the renamed
        // When element and a NotStored element that has no column.
        var loaded = Load<TypedRecord>(
            $"<TypedRecord>\n  <Count>12</Count>\n  <Flag>true</Flag>\n  <When>2024-05-06T07:08:09</When>\n  <Kind>Second</Kind>\n  <Key>{key}</Key>\n  <NotStored>n</NotStored>\n</TypedRecord>");
        Assert.Equal(12, loaded.Count);
        Assert.True(loaded.Flag);
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), loaded.Date);
        Assert.Equal(Kind.Second, loaded.Kind);
        Assert.Equal(key, loaded.Key);
        // Text has no element, so it reads as an empty string, not null. NotStored had an element
        // but is not exported, so it stays null.
        Assert.Equal(string.Empty, loaded.Text);
        Assert.Null(loaded.NotStored);

        var changed = (TypedRecord)loaded.Clone();
        changed.Count = null;
        changed.Text = "new";
        var table = DataItem.CreateTable(typeof(TypedRecord));
        // Writes one row holding only the cells that differ from loaded. Count became null and
        // Text became new, while Flag, When, Kind and Key were equal and are left as DBNull.
        changed.AddChangedToTable(table, loaded);
        var row = table.Rows[0];
        Assert.True(row.IsNull("Count"));
        Assert.Equal("new", row["Text"]);
        Assert.True(row.IsNull("When") && row.IsNull("Flag") && row.IsNull("Kind") && row.IsNull("Key"));

        var fromRow = new TypedRecord();
        // The full row goes in as Rows[1], after the changed one, and reading it back gives every
        // loaded value again.
        loaded.AddToTable(table);
        fromRow.LoadFromDataRow(table.Rows[1]);
        Assert.Equal((12, true, loaded.Date, Kind.Second, key), (fromRow.Count, fromRow.Flag, fromRow.Date, fromRow.Kind, fromRow.Key));
    }

    /// <summary>
    /// Table cells hold typed numbers and dates, so a culture with a decimal comma, the day first and
    /// its own minus sign reads back what was written, through the base class and a generated record.
    /// </summary>
    [Fact]
    public void RowsReadBackTheSameUnderADecimalCommaDayFirstMinusSignCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // nb-NO formats 1.5 as 1,5, puts the day first in dates and writes -2 with a non-ASCII
        // minus sign. The restore in finally keeps this culture from reaching whatever runs next
        // on the thread.
        CultureInfo.CurrentCulture = new CultureInfo("nb-NO");
        try
        {
            var record = new TypedRecord { Count = -2, Date = new DateTime(2024, 5, 6, 7, 8, 9), Rating = 1.5f, Share = 0.25, Plays = 3, Tint = Color.Red, Text = "t" };
            var table = DataItem.CreateTable(typeof(TypedRecord));
            record.AddToTable(table);
            var fromRow = new TypedRecord();
            fromRow.LoadFromDataRow(table.Rows[0]);
            // Tint is compared by ToArgb because a Color rebuilt from a number does not equal the
            // named Color.Red, even when the channels match.
            Assert.Equal((-2, record.Date, 1.5f, 0.25, 3u, Color.Red.ToArgb()), (fromRow.Count, fromRow.Date, fromRow.Rating, fromRow.Share, fromRow.Plays, fromRow.Tint?.ToArgb()));

            var tinted = (TypedRecord)record.Clone();
            tinted.Tint = Color.Blue;
            tinted.AddChangedToTable(table, record);
            // The changed-only row stores the Tint cell as the colour's ARGB integer.
            Assert.Equal(Color.Blue.ToArgb(), table.Rows[1]["Tint"]);

            // Row 0 of games holds the whole game, and row 1 holds only the changed ReleaseDate.
            var game = new Game { DateAdded = new DateTime(2024, 5, 6), StarRatingFloat = 4.5f, ReleaseDate = new DateTime(2001, 2, 3) };
            var games = Game.CreateTable();
            game.AddToTable(games);
            var changed = (Game)game.Clone();
            changed.ReleaseDate = new DateTime(2002, 11, 4);
            changed.AddChangedToTable(games, game);
            // ReleaseDate is stored as yyyy-MM-dd text, not in nb-NO's day-first form, so 4
            // November 2002 becomes 2002-11-04.
            Assert.Equal("2002-11-04", games.Rows[1]["ReleaseDate"]);
            var gameFromRow = new Game();
            gameFromRow.LoadFromDataRow(games.Rows[0]);
            Assert.Equal((game.DateAdded, 4.5f, game.ReleaseDate), (gameFromRow.DateAdded, gameFromRow.StarRatingFloat, gameFromRow.ReleaseDate));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
