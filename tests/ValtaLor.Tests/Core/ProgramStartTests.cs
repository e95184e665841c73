using Unbroken.ValtaLor;
using Unbroken.ValtaLor.Windows;

namespace ValtaLor.Tests.Core;

/// <summary>
/// Runs the program's start once for every test of the core; they share its static state, so
/// they run one at a time.
/// </summary>
public sealed class ProgramStartFixture
{
    public ProgramStartFixture()
    {
        Program.Start();
    }
}

[CollectionDefinition("Core")]
public sealed class CoreCollection : ICollectionFixture<ProgramStartFixture>
{
}

[Collection("Core")]
public class ProgramStartTests
{
    [Fact]
    public void StartSetsUpAndAMissingOrUnknownCommandPrintsTheUsage()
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
        Assert.Same(Logging.Instance, State.Logging);
        Assert.Same(Logging.Instance, Root.Logging);
        Assert.Equal("1.0.0", State.Version);

        // The installation's id survives a new start.
        var id = State.Id;
        Program.Start();
        Assert.NotEqual(Guid.Empty, id);
        Assert.Equal(id, State.Id);
    }
}
