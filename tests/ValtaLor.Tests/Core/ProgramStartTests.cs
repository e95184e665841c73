using System.Runtime.CompilerServices;
using Unbroken.ValtaLor;
using ValtaLor.Tests.LocalDb;

namespace ValtaLor.Tests.Core;

/// <summary>
/// The test process starts the program once, before any test runs, with its root folder around
/// the run's one metadata database (TestDb), so every test sees the start's state and the
/// database helpers it sets.
/// </summary>
internal static class ProgramStart
{
    [ModuleInitializer]
    internal static void Run()
    {
        NamingHelper.RootFolder = Path.GetDirectoryName(Path.GetDirectoryName(TestDb.Open()))!;
        Program.Start();
    }
}

/// <summary>
/// The core's tests share the program's static state, so they run one at a time.
/// </summary>
[CollectionDefinition("Core")]
public sealed class CoreCollection
{
}

[Collection("Core")]
public class ProgramStartTests
{
    [Fact]
    public void StartSetsUpAndOpensTheDatabaseAndAMissingOrUnknownCommandPrintsTheUsage()
    {
        var error = Console.Error;
        var captured = new StringWriter();
        Console.SetError(captured);
        try
        {
            Assert.Equal(2, Program.Main(Array.Empty<string>()));
            Assert.Equal(2, Program.Main(new[] { "no-such-command" }));
        }
        finally
        {
            Console.SetError(error);
        }

        Assert.Contains("usage: ValtaLor <command>", captured.ToString());
        Assert.Equal(NamingHelper.RootFolder, Directory.GetCurrentDirectory());

        // The local games database is open, its platforms known by their alternate names.
        Assert.True(File.Exists(Path.Combine(NamingHelper.RootFolder, "Metadata", "ValtaLor.Metadata.db")));
        Assert.Equal("Sega Genesis", Unbroken.ValtaLor.Search.LocalDb.GetValidPlatformName("Sega Mega Drive"));
        Assert.Contains("NES", Unbroken.ValtaLor.Search.LocalDb.GetPlatformAlternateNames("Nintendo Entertainment System"));
        Assert.Equal(string.Empty, Unbroken.ValtaLor.Search.LocalDb.GetValidPlatformName("No Such Platform"));

        // The installation's id survives a new start.
        var id = State.Id;
        Program.Start();
        Assert.NotEqual(Guid.Empty, id);
        Assert.Equal(id, State.Id);
    }
}
