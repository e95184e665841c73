// Stand-in (not part of ValtaLor): the web stand-in's certificate authority. It is made anew for each
// run, never saved, and signs one certificate per host the stand-in answers for.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WebStandIn;

public sealed class CertificateAuthority
{
    private readonly ConcurrentDictionary<string, X509Certificate2> hostCertificates = new(StringComparer.OrdinalIgnoreCase);

    public CertificateAuthority()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=ValtaLor web stand-in CA " + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    public X509Certificate2 Certificate { get; }

    public X509Certificate2 GetHostCertificate(string host) => hostCertificates.GetOrAdd(host, CreateHostCertificate);

    /// <summary>
    /// Writes the bundle a client trusts through SSL_CERT_FILE: the system's CAs (the current
    /// SSL_CERT_FILE, else Debian's bundle) followed by this CA.
    /// </summary>
    public string WriteTrustBundle(string path)
    {
        var systemBundle = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
        if (string.IsNullOrEmpty(systemBundle) || !File.Exists(systemBundle))
            systemBundle = "/etc/ssl/certs/ca-certificates.crt";

        var systemCertificates = File.Exists(systemBundle) ? File.ReadAllText(systemBundle).TrimEnd() + "\n" : string.Empty;
        File.WriteAllText(path, systemCertificates + Certificate.ExportCertificatePem() + "\n");
        return path;
    }

    private X509Certificate2 CreateHostCertificate(string host)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Certificate, true, false));

        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var signed = request.Create(Certificate, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(29), serial);
        using var withKey = signed.CopyWithPrivateKey(key);
        // A PKCS#12 round trip gives SslStream a certificate whose key it can use on every platform.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }
}
