/*
 * Creates test inputs for the signing code and checks its output. StoredCertificate puts a fresh
 * self-signed RSA certificate into the current user's personal store for as long as one test holds
 * it, and Dispose takes it out again. Pdf builds blank PDFs of a given page count. VerifiedCms
 * reads a signed PDF and checks the embedded CMS signature against the bytes named by its
 * ByteRange.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Assinador.Tests;

/// <summary>A certificate added to X509Store(My, CurrentUser) for one test and removed again.</summary>
internal sealed class StoredCertificate : IDisposable
{
    public StoredCertificate(string subject, bool withPrivateKey = true, int validFromDays = -1, int validToDays = 365, X509Extension? extension = null)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (extension is not null)
            request.CertificateExtensions.Add(extension);
        // The default start of one day ago makes the certificate valid at once, and a negative
        // validToDays gives an expired one.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(validFromDays), DateTimeOffset.UtcNow.AddDays(validToDays));
        // Round-tripping through PFX gives a certificate that carries an exportable private key,
        // while RawData gives the public part only.
        Certificate = withPrivateKey
            ? X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable)
            : X509CertificateLoader.LoadCertificate(created.RawData);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(Certificate);
    }

    public X509Certificate2 Certificate { get; }

    public string Thumbprint => Certificate.Thumbprint;

    public void Dispose()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(Certificate);
    }
}

internal static class TestFiles
{
    /// <summary>A PDF of A4 pages (595 by 842 points).</summary>
    public static byte[] Pdf(int pages)
    {
        using var document = new PdfSharp.Pdf.PdfDocument();
        for (var i = 0; i < pages; i++)
            document.AddPage();
        using var output = new MemoryStream();
        document.Save(output, false);
        return output.ToArray();
    }

    /// <summary>Checks the CMS of the signed PDF over its ByteRange and returns it.</summary>
    public static SignedCms VerifiedCms(byte[] pdf)
    {
        var text = Encoding.Latin1.GetString(pdf);
        // Example: [0 100 300 50] means the signed bytes are 0..99 and 300..349, so the file must
        // be 350 bytes long.
        var range = Regex.Match(text, @"/ByteRange\s*\[\s*0 (\d+) (\d+) (\d+)\s*\]");
        Assert.True(range.Success, "no /ByteRange");
        var (contentsStart, contentsEnd, tail) = (int.Parse(range.Groups[1].Value), int.Parse(range.Groups[2].Value), int.Parse(range.Groups[3].Value));
        Assert.Equal(pdf.Length, contentsEnd + tail);

        // The +1 and -1 skip the angle brackets around the hex string.
        var contents = Convert.FromHexString(text[(contentsStart + 1)..(contentsEnd - 1)]);
        var signedBytes = pdf[..contentsStart].Concat(pdf[contentsEnd..]).ToArray();
        var cms = new SignedCms(new ContentInfo(signedBytes), detached: true);
        // Only the first encoded ASN.1 value is read, so any padding after the CMS is ignored.
        cms.Decode(new AsnReader(contents, AsnEncodingRules.BER).ReadEncodedValue().Span);
        // The signature is checked, but not the certificate chain.
        cms.CheckSignature(verifySignatureOnly: true);
        return cms;
    }
}
