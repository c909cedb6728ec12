// Stand-in for iText 8, which no registry here serves: a certificate of the signing chain, in DER.
namespace iText.Commons.Bouncycastle.Cert;

public interface IX509Certificate
{
    byte[] GetEncoded();
}
