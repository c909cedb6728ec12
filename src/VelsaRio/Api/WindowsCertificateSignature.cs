/*
 * Adapts a store certificate to iText's IExternalSignature, so that iText can have data signed
 * with the certificate's private key. The constructor rejects certificates without a private key,
 * resolves the digest name through iText's DigestAlgorithms and picks RSA, DSA or ECDSA from the
 * public key. Sign maps the digest to a .NET HashAlgorithmName, loads the matching private key for
 * each call and signs. DSA and ECDSA results are re-encoded as DER when they are not already. The
 * class never disposes the certificate.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.Signatures;
using Org.BouncyCastle.Asn1;
using DigestAlgorithms = iText.Signatures.DigestAlgorithms;
using HashAlgorithmName = System.Security.Cryptography.HashAlgorithmName;
using CryptographicException = System.Security.Cryptography.CryptographicException;

namespace VelsaRio.Api;

public sealed class WindowsCertificateSignature : IExternalSignature
{
    private readonly X509Certificate2 _certificate;
    private readonly string _digestAlgorithmName;
    private readonly string _signatureAlgorithmName;

    public WindowsCertificateSignature(X509Certificate2 certificate, string digestAlgorithmName = "SHA-256")
    {
        if (!certificate.HasPrivateKey)
        {
            throw new ArgumentException("O certificado não tem chave privada no store.");
        }

        _certificate = certificate;
        // The digest name goes through iText's allowed-digest lookup and back, so
        // GetDigestAlgorithmName reports iText's form of the name.
        _digestAlgorithmName = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigest(digestAlgorithmName));
        _signatureAlgorithmName = DetectAlgorithm(certificate);
    }

    public string GetDigestAlgorithmName() => _digestAlgorithmName;

    public string GetSignatureAlgorithmName() => _signatureAlgorithmName;

    /// <summary>
    /// No mechanism parameters are given; RSA signing uses PKCS#1 v1.5 padding.
    /// </summary>
    public iText.Signatures.ISignatureMechanismParams? GetSignatureMechanismParameters() => null;

    /// <summary>
    /// SignData hashes the message itself, so the caller passes the data to sign, not a digest.
    /// </summary>
    public byte[] Sign(byte[] message)
    {
        var hash = ToDotNetHash(_digestAlgorithmName);

        return _signatureAlgorithmName switch
        {
            "RSA" => SignRsa(hash, message),
            "DSA" => SignDsa(hash, message),
            "ECDSA" => SignEcdsa(hash, message),
            _ => throw new CryptographicException("Algoritmo de chave não suportado.")
        };
    }

    private static string DetectAlgorithm(X509Certificate2 certificate)
    {
        // An unknown OID falls back to probing for an RSA key and then an ECDSA key; DSA is
        // recognized only by its OID.
        var oid = certificate.PublicKey.Oid?.Value ?? certificate.GetKeyAlgorithm() ?? "";
        return oid switch
        {
            "1.2.840.113549.1.1.1" => "RSA",
            "1.2.840.10040.4.1" => "DSA",
            "1.2.840.10045.2.1" => "ECDSA",
            _ when certificate.GetRSAPublicKey() != null => "RSA",
            _ when certificate.GetECDsaPublicKey() != null => "ECDSA",
            _ => throw new CryptographicException("O certificado não possui chave RSA, DSA ou ECDSA utilizável.")
        };
    }

    private byte[] SignRsa(HashAlgorithmName hash, byte[] message)
    {
        // The private key is loaded on each call and disposed as soon as the signature is made.
        using var rsa = _certificate.GetRSAPrivateKey()
            ?? throw new CryptographicException("Chave RSA indisponível.");
        return rsa.SignData(message, hash, RSASignaturePadding.Pkcs1);
    }

    private byte[] SignDsa(HashAlgorithmName hash, byte[] message)
    {
        using var dsa = _certificate.GetDSAPrivateKey()
            ?? throw new CryptographicException("Chave DSA indisponível.");
        return PlainToDer(dsa.SignData(message, hash));
    }

    private byte[] SignEcdsa(HashAlgorithmName hash, byte[] message)
    {
        using var ecdsa = _certificate.GetECDsaPrivateKey()
            ?? throw new CryptographicException("Chave ECDSA indisponível.");
        return PlainToDer(ecdsa.SignData(message, hash));
    }

    private static HashAlgorithmName ToDotNetHash(string digest)
    {
        // For example "SHA-256" becomes "SHA256" and maps to HashAlgorithmName.SHA256; any other
        // name becomes a custom HashAlgorithmName, which SignData may reject.
        var normalized = digest.Replace("-", "", StringComparison.OrdinalIgnoreCase).ToUpperInvariant();
        return normalized switch
        {
            "SHA256" => HashAlgorithmName.SHA256,
            "SHA384" => HashAlgorithmName.SHA384,
            "SHA512" => HashAlgorithmName.SHA512,
            "SHA1" => HashAlgorithmName.SHA1,
            _ => new HashAlgorithmName(normalized)
        };
    }

    /// <summary>
    /// O Windows CNG retorna DSA/ECDSA in P1363 (r||s); o PAdES/CMS exige DER.
    /// </summary>
    private static byte[] PlainToDer(byte[] plain)
    {
        if (IsDerEncoding(plain))
        {
            return plain;
        }

        // r and s take equal halves; for example a 64-byte P-256 signature gives two 32-byte
        // values. They are read as unsigned, so a leading high bit does not make them negative.
        var half = plain.Length / 2;
        var r = new Org.BouncyCastle.Math.BigInteger(1, plain, 0, half);
        var s = new Org.BouncyCastle.Math.BigInteger(1, plain, half, half);
        return new DerSequence(new DerInteger(r), new DerInteger(s)).GetEncoded(Asn1Encodable.Der);
    }

    private static bool IsDerEncoding(byte[] signatureBytes)
    {
        try
        {
            var obj = Asn1Object.FromByteArray(signatureBytes);
            // Only a SEQUENCE of exactly two INTEGERs counts as DER. An IOException means the
            // bytes are not DER; other exception types are not caught here.
            return obj is Asn1Sequence seq && seq.Count == 2 && seq[0] is DerInteger && seq[1] is DerInteger;
        }
        catch (System.IO.IOException)
        {
            return false;
        }
    }
}
