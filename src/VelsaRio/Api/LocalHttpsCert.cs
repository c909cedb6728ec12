/*
 * Supplies the certificate for the HTTPS loopback listener. It reuses a PFX cached in the user's
 * local application data folder or, when none exists, creates a self-signed localhost certificate
 * and saves it there. Every load uses EphemeralKeySet, so the private key is kept in memory rather
 * than persisted to a key container.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VelsaRio.Api;

public static class LocalHttpsCert
{
    public static X509Certificate2 GetOrCreate()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelsaRio");
        Directory.CreateDirectory(dir);
        var pfxPath = Path.Combine(dir, "localhost.pfx");
        // The same password is used to export and to load the PFX; if it changes, loading an
        // existing file throws and Program skips HTTPS.
        const string password = "velsario-local";

        if (File.Exists(pfxPath))
        {
            return new X509Certificate2(pfxPath, password, X509KeyStorageFlags.EphemeralKeySet);
        }

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as not a CA and limits its key to the signature and
        // key-encipherment uses needed for TLS.
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());

        // Backdating NotBefore by one day tolerates clock skew; the certificate is valid for five
        // years.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        var pfx = cert.Export(X509ContentType.Pfx, password);
        File.WriteAllBytes(pfxPath, pfx);
        // Loaded again from the exported bytes, because cert is disposed when the method returns.
        return new X509Certificate2(pfx, password, X509KeyStorageFlags.EphemeralKeySet);
    }
}
