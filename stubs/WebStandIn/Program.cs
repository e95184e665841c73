// Stand-in (not part of ValtaLor): runs one command with the web stand-in in front of it.
//   WebStandIn <folder> -- <command> [arguments...]
// It serves <folder> (one folder per host, see Answers.cs) on 127.0.0.1, makes a CA for this run,
// starts the command with HTTPS_PROXY pointing at it and SSL_CERT_FILE naming a bundle of the
// system's CAs plus that CA, and stops when the command ends, returning its exit code.
using System.Diagnostics;
using WebStandIn;

if (args.Length < 3 || args[1] != "--")
{
    Console.Error.WriteLine("usage: WebStandIn <folder> -- <command> [arguments...]");
    return 2;
}

var folder = Path.GetFullPath(args[0]);
var work = Directory.CreateTempSubdirectory("valtalor-web-stand-in-");
try
{
    var authority = new CertificateAuthority();
    var bundle = authority.WriteTrustBundle(Path.Combine(work.FullName, "ca-bundle.crt"));
    using var proxy = new StandInProxy(folder, authority);
    var proxyAddress = proxy.ProxyUri.GetLeftPart(UriPartial.Authority);

    var start = new ProcessStartInfo(args[2]) { UseShellExecute = false };
    foreach (var argument in args.Skip(3))
        start.ArgumentList.Add(argument);
    start.Environment["HTTPS_PROXY"] = start.Environment["https_proxy"] = proxyAddress;
    start.Environment["SSL_CERT_FILE"] = bundle;
    Console.Error.WriteLine($"web stand-in: serving {folder} at HTTPS_PROXY={proxyAddress}, SSL_CERT_FILE={bundle}");

    using var command = Process.Start(start)!;
    command.WaitForExit();
    return command.ExitCode;
}
finally
{
    work.Delete(true);
}
