// Stand-in for iText 8, which no registry here serves: its wrapper of a BouncyCastle certificate.
using iText.Commons.Bouncycastle.Cert;

namespace iText.Bouncycastle.X509;

public sealed class X509CertificateBC : IX509Certificate
{
    private readonly Org.BouncyCastle.X509.X509Certificate _certificate;

    public X509CertificateBC(Org.BouncyCastle.X509.X509Certificate certificate) => _certificate = certificate;

    public byte[] GetEncoded() => _certificate.GetEncoded();
}
