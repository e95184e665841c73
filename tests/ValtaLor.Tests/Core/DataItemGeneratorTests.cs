using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace ValtaLor.Tests.Core
{
    /// <summary>
    /// Marked records of the shapes a library's records may take: nested and internal with a
    /// get-only export, abstract, and two of one name in different namespaces. The test project runs
    /// the generator as the core's build does, so a shape it mishandles fails the build.
    /// </summary>
    [Collection("Core")]
    public partial class DataItemGeneratorTests
    {
        [DataItem]
        internal partial class Score : DataItem
        {
            [DataTableExport] public string Player { get; set; }
            [DataTableExport] public string Shout => Player + "!";
        }

        [Fact]
        public void GeneratedRecordsOfEveryShapeBuildAndWork()
        {
            var clone = (Score)new Score { Player = "p" }.Clone();
            Assert.Equal("p!", clone.Shout);
            Assert.Equal(["Player", "Shout"], Score.CreateTable().Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName).Order());
            Assert.Equal("Title", Assert.Single(Titled.CreateTable().Columns.Cast<System.Data.DataColumn>()).ColumnName);
            Assert.Equal(typeof(string), First.Record.CreateTable().Columns["Name"].DataType);
            Assert.Equal(typeof(int), Second.Record.CreateTable().Columns["Count"].DataType);
        }
    }

    [DataItem]
    public abstract partial class Titled : DataItem
    {
        [DataTableExport] public string Title { get; set; }
    }
}

namespace ValtaLor.Tests.Core.First
{
    [DataItem]
    public partial class Record : Unbroken.ValtaLor.Data.DataItem
    {
        [Unbroken.ValtaLor.Data.DataTableExport] public string Name { get; set; }
    }
}

namespace ValtaLor.Tests.Core.Second
{
    [DataItem]
    public partial class Record : Unbroken.ValtaLor.Data.DataItem
    {
        [Unbroken.ValtaLor.Data.DataTableExport] public int Count { get; set; }
    }
}
