using Unbroken.ValtaLor;
using Unbroken.ValtaLor.Windows;
using Unbroken.ValtaLor.Windows.Data;
using Unbroken.ValtaLor.Windows.Dolphin;
using Unbroken.ValtaLor.Windows.Mame;
using Unbroken.ValtaLor.Windows.PlaylistProvider;
using Unbroken.ValtaLor.Windows.RetroArch;
using Unbroken.ValtaLor.Windows.Xemu;
using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.Plugins;

/// <summary>
/// The program as a user runs it, on the test run's root folder (the one metadata database of the
/// run): the built plug-ins laid out under System/Plugins as the README's
/// build does, a library the test makes through the data manager, and one command at a time
/// through Main. Tests that use it share that root, so they run in the web stand-in's collection.
/// </summary>
internal static class PluginRun
{
    public static string Root => NamingHelper.RootFolder;

    /// <summary>An empty library and no installed emulators; the plug-ins laid out; the program started.</summary>
    public static void Reset()
    {
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "Data"), "*.xml"))
            File.Delete(file);
        foreach (var folder in new[] { "Emulators", "Plugins" }.Select(f => Path.Combine(Root, f)).Where(Directory.Exists))
            Directory.Delete(folder, true);
        foreach (var (name, assembly) in new[] { ("RetroArch", typeof(RetroArchPlugin).Assembly), ("Dolphin", typeof(DolphinPlugin).Assembly),
            ("Xemu", typeof(XemuPlugin).Assembly), ("MAME", typeof(MamePlugin).Assembly), ("PlaylistProvider", typeof(ProviderPlugin).Assembly) })
        {
            var folder = Directory.CreateDirectory(Path.Combine(Root, "System", "Plugins", name)).FullName;
            File.Copy(assembly.Location, Path.Combine(folder, Path.GetFileName(assembly.Location)), true);
        }

        Program.Start();
    }

    /// <summary>Runs one command through Main, which starts the program first.</summary>
    public static (int Code, string Output, string Error) Run(params string[] args)
    {
        var (output, error) = (Console.Out, Console.Error);
        var (capturedOutput, capturedError) = (new StringWriter(), new StringWriter());
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        try
        {
            return (Program.Main(args), capturedOutput.ToString(), capturedError.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    /// <summary>
    /// An emulator program stand-in in &lt;root&gt;/Emulators/&lt;folder&gt; and its library record, with one
    /// platform; returns the record's id.
    /// </summary>
    public static string AddEmulator(string program, string folder, string version, string platform, string commandLine)
    {
        StandIns.CopyProgram(program, Path.Combine(Root, "Emulators", folder), version);
        var emulator = new Emulator { Title = folder, ApplicationPath = Path.Combine("Emulators", folder, program) };
        emulator.Platforms.Add(new EmulatorPlatform(emulator.Id, platform, commandLine, true));
        Unbroken.ValtaLor.Windows.Root.DataManager.Emulators[emulator.Id] = emulator;
        Unbroken.ValtaLor.Windows.Root.DataManager.Save(true);
        return emulator.Id;
    }

    /// <summary>A game file under &lt;root&gt;/Games with the given first bytes, and its library record.</summary>
    public static string AddGame(string fileName, string platform, string emulatorId, string content = "game")
    {
        var path = Path.Combine("Games", fileName);
        Directory.CreateDirectory(Path.Combine(Root, "Games"));
        File.WriteAllText(Path.Combine(Root, path), content);
        var game = Unbroken.ValtaLor.Windows.Root.DataManager.AddNewGame(Path.GetFileNameWithoutExtension(fileName));
        (game.ApplicationPath, game.Platform, game.EmulatorId) = (path, platform, emulatorId);
        Unbroken.ValtaLor.Windows.Root.DataManager.Save(true);
        return game.Id;
    }

    public static string EmulatorFolder(string folder) => Path.Combine(Root, "Emulators", folder);
}
