// Certificates of the RuleServer stand-in (which stands in for the program's real rules, download
// and DNS servers, which can't be had here): a test CA made at each start, and one leaf certificate
// per requested name (SNI), signed by that CA.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RuleServer;

static class Certs
{
    static X509Certificate2 ca = null!;
    static readonly ConcurrentDictionary<string, Lazy<SslStreamCertificateContext>> cache = new(StringComparer.OrdinalIgnoreCase);

    public static string CaPem => ca.ExportCertificatePem() + "\n";

    public static void Init()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=TalmeLix RuleServer Test CA, O=TalmeLix stand-ins", key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        using var made = req.CreateSelfSigned(now.AddDays(-1), now.AddYears(2));
        ca = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Any requested name gets a certificate here, made once per name (case and a trailing dot
    /// ignored) and kept for the life of the process; a real server holds certificates only for its
    /// own names.
    /// </summary>
    public static SslStreamCertificateContext For(string name) =>
        cache.GetOrAdd(name.TrimEnd('.'), n => new Lazy<SslStreamCertificateContext>(() => Make(n))).Value;

    static SslStreamCertificateContext Make(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var cn = name.Length <= 64 ? name : "RuleServer";
        var req = new CertificateRequest($"CN={cn.Replace(",", "").Replace("=", "")}", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(name, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(name);
        req.CertificateExtensions.Add(san.Build(true));
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var now = DateTimeOffset.UtcNow;
        var serial = RandomNumberGenerator.GetBytes(12);
        serial[0] &= 0x7f;
        using var signed = req.Create(ca, now.AddDays(-1), now.AddDays(90), serial);
        using var withKey = signed.CopyWithPrivateKey(key);
        // Re-import through PKCS#12: on Linux an ephemeral key does not work for a TLS server.
        var leaf = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
        return SslStreamCertificateContext.Create(leaf, new X509Certificate2Collection(ca), offline: true);
    }
}
