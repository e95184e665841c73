// The stand-ins for tests (README, "Stand-ins"). Every HTTPS request of the test process goes to the
// web stand-in (stubs/WebStandIn), started once on 127.0.0.1 when the test assembly loads:
// HttpClient.DefaultProxy and WebRequest.DefaultWebProxy point at it, and SSL_CERT_FILE names a
// bundle of the system CAs plus the CA it made for this process (requests to this machine itself
// bypass it). Between runs it answers 404.
//
//   [Collection(StandIns.Web)]                          // tests that serve web files run one at a time
//   public class SomeJobTests
//   {
//       [Fact]
//       public void Installs()
//       {
//           using var web = StandIns.StartWeb();        // a new, empty folder: one folder per host
//           web.Put("github.com/xemu-project/xemu/v0.8.5/xemu-v0.8.5-windows-x86_64.zip", bytes);
//           var folder = StandIns.CopyProgram("xemu.exe", Path.Combine(tmp, "xemu"), "0.8.5");
//           StandIns.Archive(Path.Combine(web.Folder, "buildbot.libretro.com/stable/1.19.1/windows/x86_64/RetroArch.7z"), folder);
//           ...                                         // the job's own calls reach the fixed HTTPS addresses
//       }                                           // Dispose deletes the folder
//   }
//
// The host folders' layout and the answers computed from them (GitHub releases, listings, Dolphin's
// feed, "<name>=<value>" parameter files, the cloud account form POSTs) are described at the top of
// stubs/WebStandIn/Answers.cs.
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WebStandIn;

namespace ValtaLor.Tests.Support;

[CollectionDefinition(StandIns.Web, DisableParallelization = true)]
public class WebStandInCollection;

public static class StandIns
{
    public const string Web = "web stand-in";

    private static StandInProxy? proxy;

    [ModuleInitializer]
    internal static void StartProxy()
    {
        var authority = new CertificateAuthority();
        var bundle = Path.Combine(Path.GetTempPath(), $"valtalor-tests-ca-{Environment.ProcessId}.crt");
        // The chain builder reads SSL_CERT_FILE from the native environment when it first loads the
        // system CAs, so the variable is set there too.
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", authority.WriteTrustBundle(bundle));
        setenv("SSL_CERT_FILE", bundle, 1);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(bundle);
        proxy = new StandInProxy(Path.Combine(Path.GetTempPath(), "valtalor-web-stand-in-idle"), authority);
        HttpClient.DefaultProxy = WebRequest.DefaultWebProxy = new WebProxy(proxy.ProxyUri, BypassOnLocal: true);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>Points the web stand-in at a new, empty folder for one test; dispose to remove it.</summary>
    public static WebRun StartWeb()
    {
        var folder = Directory.CreateTempSubdirectory("valtalor-web-").FullName;
        proxy!.Answers.RootFolder = folder;
        return new WebRun(folder);
    }

    /// <summary>
    /// Copies a program stand-in from stubs/programs (retroarch.exe, Dolphin.exe, DolphinTool.exe,
    /// xemu.exe, mame.exe, rahasher.exe) into the folder with its run bit, and writes the version its
    /// version line reports to version.txt beside it when one is given. Returns the folder.
    /// </summary>
    public static string CopyProgram(string name, string folder, string? version = null)
    {
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, name);
        File.Copy(Path.Combine(FindProgramsFolder(), name), target, true);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        if (version != null)
            File.WriteAllText(Path.Combine(folder, "version.txt"), version + "\n");
        return folder;
    }

    /// <summary>
    /// Packs the folder's contents (not the folder itself) into a new archive with the real 7-Zip
    /// (`7z a`); the extension picks the format (.7z, .zip). Returns the archive's path.
    /// </summary>
    public static string Archive(string archivePath, string folder)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(archivePath))!);
        var start = new ProcessStartInfo("7z") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "a", "-bd", "-y", Path.GetFullPath(archivePath), "." })
            start.ArgumentList.Add(argument);
        using var sevenZip = Process.Start(start)!;
        var output = sevenZip.StandardOutput.ReadToEnd() + sevenZip.StandardError.ReadToEnd();
        sevenZip.WaitForExit();
        return sevenZip.ExitCode == 0 ? archivePath : throw new InvalidOperationException("7z failed: " + output);
    }

    private static string FindProgramsFolder()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
        {
            var programs = Path.Combine(folder.FullName, "stubs", "programs");
            if (Directory.Exists(programs))
                return programs;
        }

        throw new DirectoryNotFoundException("stubs/programs was not found above " + AppContext.BaseDirectory);
    }

    public sealed class WebRun(string folder) : IDisposable
    {
        /// <summary>The run's folder: one folder per host, e.g. Folder/api.gamesdb.valtalor-app.com/api/discovery-lists.</summary>
        public string Folder { get; } = folder;

        /// <summary>Writes a file the stand-in serves, at "&lt;host&gt;/&lt;path&gt;"; returns its full path.</summary>
        public string Put(string path, byte[] content)
        {
            var file = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, content);
            return file;
        }

        public string Put(string path, string content) => Put(path, System.Text.Encoding.UTF8.GetBytes(content));

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
