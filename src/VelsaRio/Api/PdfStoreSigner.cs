/*
 * Produces a PAdES baseline-B signed copy of an in-memory PDF from an X509 certificate and the
 * chain built for it. Sign resolves the placements first, and an empty list becomes a default box
 * on the last page. Every placement after the first is drawn as a plain visible box in a pass that
 * rewrites the PDF bytes. Only the first placement becomes the signature field, signed in a second
 * pass over those rewritten bytes. Both passes share the signer name and one local timestamp, so
 * every box shows the same name and time; the CNPJ appears only in the signature field.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.Bouncycastle.X509;
using iText.Commons.Bouncycastle.Cert;
using iText.Forms.Form.Element;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Signatures;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace VelsaRio.Api;

public static class PdfStoreSigner
{
    /// <summary>
    /// Default box size and its distance from the page edges, in PDF points; only DefaultPlacement
    /// uses them.
    /// </summary>
    private const float SignatureWidth = 240f;
    private const float SignatureHeight = 88f;
    private const float SignatureMargin = 32f;

    /// <summary>
    /// Wraps one optional placement; null becomes an empty list, which the main overload replaces
    /// with the default placement.
    /// </summary>
    public static byte[] Sign(byte[] pdfBytes, X509Certificate2 certificate, SignatureRect? placement = null)
        => Sign(pdfBytes, certificate, placement is null ? Array.Empty<SignatureRect>() : new[] { placement });

    public static byte[] Sign(byte[] pdfBytes, X509Certificate2 certificate, IReadOnlyList<SignatureRect> placements)
    {
        // The subject's simple name is shown in every box and set as the signature contact; a
        // blank name is replaced by a fixed label.
        var signerName = certificate.GetNameInfo(X509NameType.SimpleName, false);
        if (string.IsNullOrWhiteSpace(signerName)) signerName = "Signatário";
        // One local timestamp drives the field name, the visible text of every box and the
        // signature date, so they all agree.
        var signedAt = DateTime.Now;

        // The first entry is the one actually signed; the rest are only stamped as visible boxes.
        var all = placements.Count > 0 ? placements : new[] { FromDefault(pdfBytes) };
        var first = all[0];

        // Extra boxes are written into the bytes before the signing pass, so they are part of the
        // content the signature covers.
        if (all.Count > 1)
            pdfBytes = StampExtraPages(pdfBytes, all.Skip(1).ToList(), signerName, signedAt);

        var itextRect = SignaturePlacementParser.ToITextRect(first);
        // The name embeds the time to the millisecond, so signings made in different milliseconds
        // get different field names.
        var fieldName = $"VelsaRio_{signedAt:yyyyMMddHHmmssfff}";

        using var inputStream = new MemoryStream(pdfBytes, writable: false);
        using var reader = new PdfReader(inputStream);
        using var outputStream = new MemoryStream();

        // The appearance uses the same field name as the signer properties, so the visible box
        // belongs to the field being signed.
        var appearance = BuildAppearance(fieldName, signerName, signedAt, certificate);
        var signerProperties = new SignerProperties()
            .SetFieldName(fieldName)
            .SetSignatureAppearance(appearance)
            .SetPageNumber(first.PageNumber)
            .SetPageRect(itextRect)
            .SetReason("Assinatura digital")
            .SetLocation("Certificado instalado neste computador")
            .SetSignatureCreator("VelsaRio")
            .SetContact(signerName)
            .SetSignDate(signedAt);

        // Reads the possibly stamped input and writes the signed PDF into outputStream, with the
        // built chain and a SHA-256 digest.
        var signer = new PdfPadesSigner(reader, outputStream);
        signer.SignWithBaselineBProfile(
            signerProperties,
            BuildChain(certificate),
            new WindowsCertificateSignature(certificate, DigestAlgorithms.SHA256));

        return outputStream.ToArray();
    }

    /// <summary>
    /// Turns the default last-page rectangle into a SignatureRect so it follows the same path as
    /// caller placements.
    /// </summary>
    private static SignatureRect FromDefault(byte[] pdfBytes)
    {
        var (page, area) = DefaultPlacement(pdfBytes);
        return new SignatureRect(page, area.GetX(), area.GetY(), area.GetWidth(), area.GetHeight());
    }

    /// <summary>
    /// Draws a filled, bordered box with the signer name, a fixed note and the time on each extra
    /// slot's page and returns the rewritten PDF; no signature field is created here.
    /// </summary>
    private static byte[] StampExtraPages(byte[] pdfBytes, IReadOnlyList<SignatureRect> extras, string signerName, DateTime signedAt)
    {
        using var input = new MemoryStream(pdfBytes, writable: false);
        using var reader = new PdfReader(input);
        using var output = new MemoryStream();
        using (var pdf = new PdfDocument(reader, new PdfWriter(output)))
        {
            var font = PdfFontFactory.CreateFont("Helvetica");
            var bold = PdfFontFactory.CreateFont("Helvetica-Bold");

            foreach (var slot in extras)
            {
                var page = pdf.GetPage(slot.PageNumber);
                var canvas = new PdfCanvas(page);
                // SaveState and RestoreState keep the fill, stroke and line width from carrying
                // over into later drawing on the page.
                canvas.SaveState();
                canvas.SetFillColor(new DeviceRgb(252, 250, 244));
                canvas.SetStrokeColor(new DeviceRgb(120, 113, 108));
                canvas.SetLineWidth(1f);
                canvas.Rectangle(slot.X, slot.Y, slot.Width, slot.Height);
                canvas.FillStroke();
                canvas.RestoreState();

                // The text area is inset 6 points on each side, and Math.Max keeps it at least 8
                // points wide and high, which only matters for slots under 20 points; a 48 by 24
                // slot gives a 36 by 12 text area.
                new Canvas(page, new Rectangle(slot.X + 6, slot.Y + 6, Math.Max(8, slot.Width - 12), Math.Max(8, slot.Height - 12)))
                    .SetFont(font)
                    .SetFontSize(8)
                    .SetFontColor(new DeviceRgb(28, 25, 23))
                    .Add(new Paragraph(signerName).SetFont(bold).SetFontSize(10).SetMargin(0))
                    .Add(new Paragraph("Assinado de forma digital").SetFontSize(7).SetMargin(0))
                    .Add(new Paragraph(signedAt.ToString("dd/MM/yyyy HH:mm")).SetFontSize(7).SetMargin(0))
                    .Close();
            }
        }

        // Read after the document block has disposed, when the whole file has been written;
        // MemoryStream.ToArray still works on a closed stream.
        return output.ToArray();
    }

    /// <summary>
    /// Opens a separate read-only document just to find the last page and its size. Example: on a
    /// 595-point-wide page, x = 595 - 240 - 32 = 323 and y = 32, giving a 240 by 88 box at (323,
    /// 32).
    /// </summary>
    private static (int PageNumber, Rectangle Rectangle) DefaultPlacement(byte[] pdfBytes)
    {
        using var inputStream = new MemoryStream(pdfBytes, writable: false);
        using var reader = new PdfReader(inputStream);
        using var pdf = new PdfDocument(reader);
        var pageNumber = pdf.GetNumberOfPages();
        var pageSize = pdf.GetPage(pageNumber).GetPageSize();

        // Canto inferior direito da última página.
        var x = pageSize.GetWidth() - SignatureWidth - SignatureMargin;
        var y = SignatureMargin;

        return (pageNumber, new Rectangle(x, y, SignatureWidth, SignatureHeight));
    }

    /// <summary>
    /// The name shows on one line, with the CNPJ on a second line when one is found, next to a
    /// description holding the name and local time; the background and border colours match the
    /// boxes drawn by StampExtraPages.
    /// </summary>
    private static SignatureFieldAppearance BuildAppearance(
        string fieldName,
        string signerName,
        DateTime signedAt,
        X509Certificate2 certificate)
    {
        // Helvetica é uma fonte Standard-14, disponível nos leitores PDF.
        var font = PdfFontFactory.CreateFont("Helvetica");
        var textColor = new DeviceRgb(28, 25, 23);

        // CNPJ do titular extraído do certificado.
        var cnpj = ExtractCnpj(certificate);
        var displayName = signerName;
        if (!string.IsNullOrWhiteSpace(cnpj))
            displayName = signerName + "\n" + cnpj;
        var description = $"Assinado de forma digital por {signerName}\n{signedAt:dd/MM/yyyy HH:mm}";

        return new SignatureFieldAppearance(fieldName)
            .SetContent(displayName, description)
            .SetBackgroundColor(new DeviceRgb(252, 250, 244))
            .SetFont(font)
            .SetFontColor(textColor)
            .SetBorder(new SolidBorder(new DeviceRgb(120, 113, 108), 1));
    }

    private static string? ExtractCnpj(X509Certificate2 certificate)
    {
        // Ordem de busca:
        // 1. CNPJ formatado na subject
        // 2. "CNPJ:" seguido do número na subject
        // 3. 14 dígitos consecutivos na subject
        // 4. otherName com OID 2.16.76.1.3.3 ou 2.16.76.1.3.4 na extensão subjectAltName

        var subject = certificate.Subject ?? "";

        // CNPJ formatado: 00.000.000/0000-00
        var m = System.Text.RegularExpressions.Regex.Match(subject, @"(\d{2}\.\d{3}\.\d{3}/\d{4}-\d{2})");
        // A formatted match is returned exactly as written.
        if (m.Success) return m.Groups[1].Value;

        // "CNPJ:" na subject — aceita forma formatada ou crua
        m = System.Text.RegularExpressions.Regex.Match(subject, @"CNPJ[:\s]*([\d./-]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Returns whatever run of digits, dots, slashes and hyphens follows the label, so an
        // unformatted number stays unformatted here, unlike the next step.
        if (m.Success) return m.Groups[1].Value.Trim();

        // Qualquer sequência de 14 dígitos consecutivos na subject
        m = System.Text.RegularExpressions.Regex.Match(subject, @"(?<!\d)(\d{14})(?!\d)");
        // The lookarounds reject runs longer than 14 digits; a match such as 12345678000190 is
        // formatted as 12.345.678/0001-90.
        if (m.Success)
        {
            var raw = m.Groups[1].Value;
            return $"{raw[..2]}.{raw.Substring(2,3)}.{raw.Substring(5,3)}/{raw.Substring(8,4)}-{raw.Substring(12,2)}";
        }

        // Extensões do certificado como último recurso: os OIDs são otherName do subjectAltName
        foreach (var ext in certificate.Extensions)
        {
            if (ext.Oid?.Value != "2.5.29.17") continue;
            try
            {
                // RawData holds the extension value, which is parsed as a GeneralNames sequence.
                foreach (var name in GeneralNames.GetInstance(ext.RawData).GetNames())
                {
                    if (name.TagNo != GeneralName.OtherName) continue;
                    var other = OtherName.GetInstance(name.Name);
                    var oid = other.TypeID.Id;
                    if (oid != "2.16.76.1.3.3" && oid != "2.16.76.1.3.4") continue;
                    // The value's DER bytes are read as UTF-8 only so the digits can be matched. Any
                    // failure skips to the next extension.
                    var raw = System.Text.Encoding.UTF8.GetString(other.Value.GetEncoded());
                    m = System.Text.RegularExpressions.Regex.Match(raw, @"(?<!\d)(\d{14})(?!\d)");
                    if (m.Success)
                    {
                        var digits = m.Groups[1].Value;
                        // Same 14-digit formatting as the subject case.
                        return $"{digits[..2]}.{digits.Substring(2,3)}.{digits.Substring(5,3)}/{digits.Substring(8,4)}-{digits.Substring(12,2)}";
                    }
                }
            }
            catch { /* ignora */ }
        }

        // With no match anywhere, BuildAppearance shows the name alone.
        return null;
    }

    /// <summary>
    /// Converts the platform-built chain into iText certificate wrappers, end-entity first, for
    /// embedding in the signature.
    /// </summary>
    private static IX509Certificate[] BuildChain(X509Certificate2 certificate)
    {
        var parser = new X509CertificateParser();
        var certificates = new List<IX509Certificate>();

        using var chain = new X509Chain();
        // Revocation is not checked, and the flags let Build still yield elements for expired,
        // unknown-root or wrong-usage chains; only the elements are read, not Build's boolean.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags =
            X509VerificationFlags.IgnoreNotTimeValid
            | X509VerificationFlags.AllowUnknownCertificateAuthority
            | X509VerificationFlags.IgnoreWrongUsage;

        chain.Build(certificate);
        foreach (var element in chain.ChainElements)
            certificates.Add(new X509CertificateBC(parser.ReadCertificate(element.Certificate.RawData)));

        // If no elements were produced, the certificate alone is used, so the chain handed to the
        // signer is never empty.
        if (certificates.Count == 0)
            certificates.Add(new X509CertificateBC(parser.ReadCertificate(certificate.RawData)));

        return certificates.ToArray();
    }
}
