// Stand-in for iText 8, which no registry here serves: what signs, and the digests it may use.
namespace iText.Signatures;

/// <summary>Signs the DER of the signed attributes with a key the caller holds.</summary>
public interface IExternalSignature
{
    string GetDigestAlgorithmName();

    /// <summary>"RSA", "DSA" or "ECDSA".</summary>
    string GetSignatureAlgorithmName();

    ISignatureMechanismParams? GetSignatureMechanismParameters();

    byte[] Sign(byte[] message);
}

public interface ISignatureMechanismParams
{
}

public static class DigestAlgorithms
{
    public const string SHA256 = "SHA-256";

    private static readonly (string Name, string Oid)[] Known =
    {
        ("SHA-1", "1.3.14.3.2.26"),
        (SHA256, "2.16.840.1.101.3.4.2.1"),
        ("SHA-384", "2.16.840.1.101.3.4.2.2"),
        ("SHA-512", "2.16.840.1.101.3.4.2.3")
    };

    /// <summary>The OID of a digest name, with or without its hyphen, in any case.</summary>
    public static string GetAllowedDigest(string name)
        => Known.FirstOrDefault(k => Simple(k.Name) == Simple(name)).Oid
           ?? throw new ArgumentException($"Unknown digest algorithm: {name}");

    /// <summary>The name of a digest OID; an unknown OID is returned as it is.</summary>
    public static string GetDigest(string oid) => Known.FirstOrDefault(k => k.Oid == oid).Name ?? oid;

    private static string Simple(string name) => name.Replace("-", "").ToUpperInvariant();
}
