/*
 * Tests the library's data layer: a full save and reload through Program.Start and
 * Root.DataManager, and the generated table and loader members against DataItem's reflection-based
 * ones. It also covers default-emulator lookup, loading sparse XML files, and
 * BackgroundReloadSave. Most tests open their own DataManager on a fresh temp root through
 * DataManager.Start. Only the first uses the process-wide root, and it restarts the program before
 * and after its work.
 */
using System.Data;
using System.Xml;
using Unbroken.ValtaLor;
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.Windows;
using Unbroken.ValtaLor.Windows.Data;

namespace ValtaLor.Tests.Library;

/// <summary>
/// The library through the start's data manager, on a root folder each test makes. They set the
/// program's shared manager, so they run with the core's tests, one at a time.
/// </summary>
[Collection("Core")]
public class LibraryTests
{
    /// <summary>
    /// Each call gives a new, empty root, so managers never share files.
    /// </summary>
    private static string NewRoot() => Directory.CreateTempSubdirectory("valtalor-library").FullName;

    /// <summary>
    /// Serialises a table to its XML text so that two tables can be compared as strings.
    /// </summary>
    private static string Xml(DataTable table)
    {
        var writer = new StringWriter();
        table.WriteXml(writer);
        return writer.ToString();
    }

    /// <summary>
    /// DataItem's own (reflection) member, called on the record without the generated override.
    /// </summary>
    private static T ReflectionMember<T>(DataItem item, string name) where T : Delegate
    {
        // Takes DataItem's own method body by function pointer and binds it to the item in a new
        // delegate. The call then runs that body even when the item's type overrides the method,
        // whereas a normal virtual call would reach the override.
        var pointer = typeof(DataItem).GetMethod(name)!.MethodHandle.GetFunctionPointer();
        return (T)Activator.CreateInstance(typeof(T), item, pointer)!;
    }

    [Fact]
    public void LibraryIsWrittenAndReadBackWithItsChildRecords()
    {
        // The process keeps the one root its games database was opened in, so the library starts
        // from an empty Data folder there.
        var data = Path.Combine(NamingHelper.RootFolder, "Data");
        try
        {
            // Deleting first makes Program.Start read an empty Data folder. Directory.Delete
            // throws if the folder does not exist, so the folder must already be there.
            Directory.Delete(data, true);
            Program.Start();
            WriteAndReadBack(Root.DataManager);
        }
        finally
        {
            // The folder is deleted again and the program restarted, so later tests see an empty
            // library rather than this test's records.
            Directory.Delete(data, true);
            Program.Start();
        }
    }

    private static void WriteAndReadBack(DataManager manager)
    {
        var emulator = new Emulator { Title = "RetroArch" };
        // The command line contains quotes and backslashes, so the round trip covers text that
        // must survive XML writing unchanged.
        emulator.Platforms.Add(new EmulatorPlatform(emulator.Id, "Sega Saturn", "-L \"cores\\mednafen_saturn_libretro.dll\"", true));
        manager.Emulators[emulator.Id] = emulator;
        manager.AddNewPlatform("Sega Saturn").ScrapeAs = "Sega Saturn";
        // The ampersand and angle brackets in the title are characters XML has to escape.
        var game = (Game)manager.AddNewGame("Panzer & Dragoon <Zwei>");
        game.Platform = "Sega Saturn";
        game.EmulatorId = emulator.Id;
        game.ReleaseDate = new DateTime(1996, 3, 22);
        var application = game.AddNewAdditionalApplication();
        application.Name = "Disc 2";
        application.EmulatorId = emulator.Id;
        game.AddNewAlternateName().Name = "Panzer Dragoon II";
        game.AddNewCustomField().Value = "Team Andromeda";
        Assert.True(game.AddControllerSupport("Saturn Pad", GameControllerCategories.Gamepad, 2));
        manager.AddNewPlaylist("Shooters").AddNewPlaylistGame().GameId = game.Id;
        // Everything is saved before Program.Start reloads the library from disk.
        manager.Save(true);

        // The restart replaces Root.DataManager, so the loaded game must be a different object
        // holding the same values.
        Program.Start();
        Assert.Equal(Path.Combine(NamingHelper.RootFolder, "Data"), Root.DataManager.DataFolder);
        var loaded = Assert.IsType<Game>(Root.DataManager.GetGameById(game.Id));
        Assert.NotSame(game, loaded);
        Assert.Equal(("Panzer & Dragoon <Zwei>", "Sega Saturn"), (loaded.Title, loaded.Platform));
        Assert.Equal(new DateTime(1996, 3, 22), loaded.ReleaseDate);
        // The game sets no command line of its own, so the expected one is the emulator's entry
        // for its platform. The additional application uses the same emulator and gets the same
        // line.
        Assert.Equal("-L \"cores\\mednafen_saturn_libretro.dll\"", loaded.GetEffectiveCommandLine());
        var loadedApplication = Assert.Single(loaded.GetAllAdditionalApplications());
        Assert.Equal((application.Id, "Disc 2"), (loadedApplication.Id, loadedApplication.Name));
        Assert.Equal(loaded.GetEffectiveCommandLine(), loadedApplication.GetEffectiveCommandLine());
        Assert.Equal("Panzer Dragoon II", Assert.Single(loaded.GetAllAlternateNames()).Name);
        Assert.Equal("Team Andromeda", Assert.Single(loaded.GetAllCustomFields()).Value);
        var support = Assert.Single(loaded.GetControllerSupport());
        Assert.Equal(("Saturn Pad", 2), (support.Key.Name, support.Value));
        // The playlist and the platform both resolve to the same loaded instance, and the platform
        // lookup ignores case.
        Assert.Same(loaded, Assert.Single(Assert.Single(Root.DataManager.GetAllPlaylists()).GetAllGames(true)));
        Assert.Same(loaded, Assert.Single(Root.DataManager.GetPlatform("sega saturn")!.GetAllGames(false, false)));
    }

    [Fact]
    public void GeneratedMembersGiveWhatTheReflectionOnesGive()
    {
        // Several fields hold non-default values, so any column the generated code gets wrong
        // shows up in the XML comparison.
        var emulator = new Emulator { Title = "Dolphin", CommandLine = "-b -e", StartupLoadDelay = 5000, UsePauseScreen = true };
        var platform = new EmulatorPlatform(emulator.Id, "Nintendo Wii", "", true) { AutoExtract = false };
        foreach (DataItem item in new DataItem[] { emulator, platform })
        {
            // Invokes the type's own static CreateTable() through reflection and fills it, to
            // compare with DataItem.CreateTable for the same type.
            var generated = (DataTable)item.GetType().GetMethod("CreateTable", Type.EmptyTypes)!.Invoke(null, null)!;
            item.AddToTable(generated);
            // Each table gets two rows, the item and its clone, so Clone is compared as well.
            item.Clone().AddToTable(generated);
            var reflected = DataItem.CreateTable(item.GetType());
            ReflectionMember<Action<DataTable>>(item, nameof(DataItem.AddToTable))(reflected);
            ReflectionMember<Func<DataItem>>(item, nameof(DataItem.Clone))().AddToTable(reflected);
            Assert.Equal(Xml(reflected), Xml(generated));

            // Both loaders read the written record back to the same values.
            var loadedGenerated = (DataItem)Activator.CreateInstance(item.GetType())!;
            var loadedReflected = (DataItem)Activator.CreateInstance(item.GetType())!;
            // Both new items load from the same generated XML: one through the override, and one
            // through DataItem's own body.
            foreach (var (loaded, load) in new[] { (loadedGenerated, (Action<XmlReader>)loadedGenerated.LoadFromReader),
                (loadedReflected, ReflectionMember<Action<XmlReader>>(loadedReflected, nameof(DataItem.LoadFromReader))) })
            {
                using var reader = XmlReader.Create(new StringReader(Xml(generated)));
                // Moves the reader to the first element named after the type, which is the first
                // row written above.
                reader.ReadToFollowing(item.GetType().Name);
                load(reader);
            }

            // The table is emptied and refilled with the two loaded items. Rows 0 and 1 must match
            // each other and the reflected table's first row.
            generated.Clear();
            loadedGenerated.AddToTable(generated);
            loadedReflected.AddToTable(generated);
            Assert.Equal(generated.Rows[0].ItemArray, generated.Rows[1].ItemArray);
            Assert.Equal(reflected.Rows[0].ItemArray, generated.Rows[0].ItemArray);
        }
    }

    [Fact]
    public void ADefaultEmulatorOfAnotherTitleCountsForItsOwnPlatformOnly()
    {
        var manager = DataManager.Start(NewRoot());
        var dolphin = (Emulator)manager.AddNewEmulator();
        dolphin.Title = "Dolphin";
        dolphin.Platforms.Add(new EmulatorPlatform(dolphin.Id, "Nintendo GameCube", "", true));
        dolphin.Platforms.Add(new EmulatorPlatform(dolphin.Id, "Nintendo Wii", "", false));

        // Only the GameCube entry is marked default. Asking with a different title counts, and the
        // platform name match ignores case. Asking with the emulator's own title, for a
        // non-default platform, or with a null platform gives false.
        Assert.True(manager.GetDefaultEmulatorExistsForPlatform("RetroArch", "nintendo gamecube"));
        Assert.False(manager.GetDefaultEmulatorExistsForPlatform("Dolphin", "Nintendo GameCube"));
        Assert.False(manager.GetDefaultEmulatorExistsForPlatform("RetroArch", "Nintendo Wii"));
        Assert.False(manager.GetDefaultEmulatorExistsForPlatform("RetroArch", null!));
    }

    [Fact]
    public void MissingFilesGiveAnEmptyLibraryAndBlankElementsLoadAsEmptyText()
    {
        var root = NewRoot();
        var manager = DataManager.Start(root);
        // With no Data files, the library is empty rather than failing to load.
        Assert.Empty(manager.GetAllGames());
        Assert.Empty(manager.GetAllEmulators());

        Directory.CreateDirectory(manager.DataFolder);
        // Game 1 has an empty Notes element and no Platform element; game 2 has an empty Title.
        // All three are expected back as empty strings.
        File.WriteAllText(Path.Combine(manager.DataFolder, "Game.xml"),
            "<DocumentElement><Game><ID>1</ID><Title>Contra</Title><Notes /></Game><Game><ID>2</ID><Title></Title><Platform>NES</Platform></Game></DocumentElement>");
        // This additional application points to a game id that does not exist, so it ends up
        // attached to no game.
        File.WriteAllText(Path.Combine(manager.DataFolder, "AdditionalApplication.xml"),
            "<DocumentElement><AdditionalApplication><ID>a</ID><GameID>missing</GameID></AdditionalApplication></DocumentElement>");
        // Reloads from the files just written.
        manager.ForceReload();

        var contra = (Game)manager.GetGameById("1")!;
        Assert.Equal(("Contra", string.Empty, string.Empty), (contra.Title, contra.Notes, contra.Platform));
        var untitled = manager.GetGameById("2")!;
        Assert.Equal((string.Empty, "NES"), (untitled.Title, untitled.Platform));
        Assert.All(manager.GetAllGames(), g => Assert.Empty(g.GetAllAdditionalApplications()));
    }

    [Fact]
    public void BackgroundReloadSaveDropsUnsavedChangesAndSavesItsOwn()
    {
        var manager = DataManager.Start(NewRoot());
        // This game is never saved, so the reload inside BackgroundReloadSave drops it.
        manager.AddNewGame("Unsaved");
        // The callback runs after the reload and its emulator is saved. This happens on another
        // thread, so the test polls for up to 30 seconds.
        manager.BackgroundReloadSave(() => manager.AddNewEmulator().Title = "Saved");

        Assert.True(SpinWait.SpinUntil(() => manager.GetAllEmulators().Length == 1, TimeSpan.FromSeconds(30)));
        // A second reload from disk shows the emulator was written and the game was not.
        manager.ForceReload();
        Assert.Empty(manager.GetAllGames());
        Assert.Equal("Saved", Assert.Single(manager.GetAllEmulators()).Title);
    }
}
