/*
 * Lists the certificates that can sign from the personal stores of the current user and of the
 * local machine, and reopens those stores to fetch one certificate by thumbprint for signing.
 * ListSignable walks each store, keeps only certificates for which CanSignWith can reach a private
 * key, drops repeated thumbprints, and maps each one through ToDto. ToDto works out the common
 * name, the UTC validity window and the ICP-Brasil flag. FindWithPrivateKey normalizes the
 * requested thumbprint and returns the first match that can sign. A store that throws is skipped
 * in both paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace VelsaRio.Api;

/// <summary>
/// Holds only strings, dates and flags, so a DTO stays usable after its certificate has been
/// disposed.
/// </summary>
public sealed record CertDto(
    string Thumbprint,
    string Subject,
    string CommonName,
    string Issuer,
    DateTime NotBefore,
    DateTime NotAfter,
    bool HasPrivateKey,
    bool IcpBrasil,
    string Store,
    bool Expired);

public static class WindowsCertStore
{
    /// <summary>
    /// This is the search order: CurrentUser comes first, so a thumbprint found in both stores is
    /// listed and returned with the CurrentUser entry.
    /// </summary>
    private static readonly (StoreLocation Location, string Label)[] Stores =
    {
        (StoreLocation.CurrentUser, "CurrentUser\\My"),
        (StoreLocation.LocalMachine, "LocalMachine\\My")
    };

    public static IReadOnlyList<CertDto> ListSignable()
    {
        // The comparison ignores case, so a thumbprint seen again in LocalMachine is listed only
        // once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new List<CertDto>();

        foreach (var (location, label) in Stores)
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                // IncludeArchived makes archived certificates candidates too.
                store.Open(OpenFlags.ReadOnly | OpenFlags.IncludeArchived);
                foreach (var cert in store.Certificates)
                {
                    // Each enumerated certificate is disposed after ToDto has copied what it needs
                    // out of it.
                    using (cert)
                    {
                        if (!CanSignWith(cert))
                        {
                            continue;
                        }

                        var thumb = cert.Thumbprint ?? "";
                        if (string.IsNullOrWhiteSpace(thumb) || !seen.Add(thumb))
                        {
                            continue;
                        }

                        results.Add(ToDto(cert, label));
                    }
                }
            }
            catch (Exception)
            {
                // store ausente
            }
        }

        // Certificates flagged Expired sort after the rest; within each group they sort by common
        // name, using the current culture and ignoring case.
        return results
            .OrderBy(c => c.Expired)
            .ThenBy(c => c.CommonName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static X509Certificate2? FindWithPrivateKey(string thumbprint)
    {
        // An input that reduces to nothing returns null without opening any store.
        var normalized = NormalizeThumbprint(thumbprint);
        if (normalized.Length == 0)
        {
            return null;
        }

        foreach (var (location, _) in Stores)
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly | OpenFlags.IncludeArchived);
                var certificates = store.Certificates;
                // With validOnly false, certificates that are expired or untrusted still match, so
                // checking validity is left to the caller.
                var matches = certificates.Find(
                    X509FindType.FindByThumbprint,
                    normalized,
                    validOnly: false);

                foreach (var match in matches)
                {
                    if (CanSignWith(match))
                    {
                        // Every other certificate read from the store is disposed; only the
                        // returned match stays with the caller.
                        foreach (var other in certificates.Concat(matches))
                        {
                            if (!ReferenceEquals(other, match))
                            {
                                other.Dispose();
                            }
                        }

                        return match;
                    }

                    match.Dispose();
                }

                // Reached when no match can sign; every certificate read from this store is
                // disposed before the next store is tried.
                foreach (var cert in certificates)
                {
                    cert.Dispose();
                }
            }
            catch (Exception)
            {
                // continua
            }
        }

        return null;
    }

    public static string NormalizeThumbprint(string? thumbprint)
    {
        // Removes every non-hex character and uppercases the rest; for example "a1 b2:C3" becomes
        // "A1B2C3".
        return Regex.Replace(thumbprint ?? "", "[^0-9A-Fa-f]", "").ToUpperInvariant();
    }

    /// <summary>
    /// Probes a copy of the certificate, so the keys loaded here are separate from the caller's
    /// instance. If reading the key throws a CryptographicException, the answer falls back to the
    /// original certificate's HasPrivateKey; any other exception yields false.
    /// </summary>
    private static bool CanSignWith(X509Certificate2 cert)
    {
        try
        {
            using var loaded = new X509Certificate2(cert);
            if (!loaded.HasPrivateKey)
            {
                return false;
            }

            // Each probed key is disposed at once; only whether it could be loaded is kept.
            using (var rsa = loaded.GetRSAPrivateKey()) if (rsa != null) return true;
            using (var ecdsa = loaded.GetECDsaPrivateKey()) if (ecdsa != null) return true;
            using (var dsa = loaded.GetDSAPrivateKey()) if (dsa != null) return true;
            return loaded.HasPrivateKey;
        }
        catch (CryptographicException)
        {
            return cert.HasPrivateKey;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static CertDto ToDto(X509Certificate2 cert, string storeLabel)
    {
        // One UTC timestamp is used against both bounds, so a certificate that is not yet valid is
        // also flagged Expired.
        var now = DateTime.UtcNow;
        var subject = cert.Subject ?? "";
        return new CertDto(
            Thumbprint: cert.Thumbprint ?? "",
            Subject: subject,
            CommonName: CommonName(subject),
            Issuer: cert.Issuer ?? "",
            NotBefore: cert.NotBefore.ToUniversalTime(),
            NotAfter: cert.NotAfter.ToUniversalTime(),
            HasPrivateKey: cert.HasPrivateKey,
            IcpBrasil: IsIcpBrasil(cert),
            Store: storeLabel,
            Expired: now < cert.NotBefore.ToUniversalTime() || now > cert.NotAfter.ToUniversalTime());
    }

    private static string CommonName(string subject)
    {
        // The capture stops at the first comma; for example "CN=Alpha, O=Beta" gives "Alpha". A
        // subject without a CN is returned whole.
        var m = Regex.Match(subject ?? "", @"CN\s*=\s*([^,]+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : subject ?? "Certificado";
    }

    private static bool IsIcpBrasil(X509Certificate2 cert)
    {
        if (ContainsIcp(cert.Issuer) || ContainsIcp(cert.Subject))
        {
            return true;
        }

        foreach (var ext in cert.Extensions)
        {
            var oid = ext.Oid?.Value ?? "";
            if (oid.StartsWith("2.16.76.1", StringComparison.Ordinal))
            {
                return true;
            }

            try
            {
                // Formatting can throw for some extensions; those extensions are skipped and the
                // loop goes on.
                var format = ext.Format(multiLine: false);
                if (format.Contains("2.16.76.1", StringComparison.Ordinal) || ContainsIcp(format))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // extensão sem representação legível
            }
        }

        return false;
    }

    private static bool ContainsIcp(string? text)
    {
        return (text ?? "").Contains("ICP-Brasil", StringComparison.OrdinalIgnoreCase);
    }
}
