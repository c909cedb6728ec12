/*
 * Unit tests for three rules. The first is how the posted placement fields become signature boxes
 * on the PDF from TestFiles.Pdf(2). The second is where PdfStoreSigner puts an ECDSA signature
 * when no box is given. The third is how WindowsCertStore flags ICP-Brasil certificates and names
 * a certificate that has no CN.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using PdfSharp.Pdf.IO;
using VelsaRio.Api;

namespace Assinador.Tests;

public sealed class SignaturePlacementParserTests
{
    private static readonly byte[] TwoPages = TestFiles.Pdf(2);

    private static IReadOnlyList<SignatureRect> Parse(string? placements)
    {
        // The single-box sig fields are always sent, so each case shows whether placements
        // replaces them or they are used when placements can't be read.
        var fields = new Dictionary<string, StringValues>
        {
            ["sigPage"] = "2", ["sigX"] = "10.5", ["sigY"] = "20", ["sigWidth"] = "100", ["sigHeight"] = "50"
        };
        if (placements is not null)
            fields["placements"] = placements;
        return SignaturePlacementParser.ParseAll(new FormCollection(fields), TwoPages);
    }

    [Fact]
    public void Placements_json_wins_over_the_sig_fields_and_invalid_json_falls_back_to_them()
    {
        Assert.Equal(
            new[] { new SignatureRect(1, 300, 40, 240, 88) },
            Parse("""[{"pageNumber":1,"x":300,"y":40,"width":240,"height":88}]"""));
        // Broken JSON is expected to fall back to the sig fields: page 2, with x 10.5 kept as
        // given.
        Assert.Equal(new[] { new SignatureRect(2, 10.5f, 20, 100, 50) }, Parse("[{not json"));
    }

    [Fact]
    public void Small_boxes_and_pages_past_the_end_are_dropped_and_boxes_past_the_edge_moved_inside()
    {
        // The 47-wide and 23-high boxes are expected to count as too small, and page 3 lies past
        // the two pages. The last box is pulled in to x 355 (595 − 240) and y 754 (842 − 88),
        // flush with the far edges.
        var placed = Parse("""
            [{"pageNumber":1,"x":10,"y":10,"width":47,"height":88},
             {"pageNumber":1,"x":10,"y":10,"width":240,"height":23},
             {"pageNumber":3,"x":10,"y":10,"width":240,"height":88},
             {"pageNumber":2,"x":500,"y":800,"width":240,"height":88}]
            """);

        Assert.Equal(new[] { new SignatureRect(2, 355, 754, 240, 88) }, placed);
    }
}

public sealed class PdfStoreSignerTests
{
    [Fact]
    public void Ecdsa_signature_without_placement_verifies_and_sits_bottom_right_of_the_last_page()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var certificate = new CertificateRequest("CN=Ecdsa Teste", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

        var signed = PdfStoreSigner.Sign(TestFiles.Pdf(2), certificate);

        Assert.Equal(certificate.Thumbprint, TestFiles.VerifiedCms(signed).SignerInfos[0].Certificate!.Thumbprint);
        using var document = PdfReader.Open(new MemoryStream(signed), PdfDocumentOpenMode.Import);
        Assert.Null(document.Pages[0].Elements.GetArray("/Annots"));
        var box = document.Pages[1].Annotations[0].Rectangle;
        // x 323 is 595 − 240 − 32: a 240 by 88 box, 32 points in from the right and the bottom of
        // the last page, while the first page gets no /Annots at all.
        Assert.Equal((595 - 240 - 32, 32, 240, 88), (box.X1, box.Y1, box.Width, box.Height));
    }
}

public sealed class WindowsCertStoreTests
{
    [Fact]
    public void Icp_brasil_is_found_from_the_issuer_or_an_extension_and_a_subject_without_cn_is_the_name()
    {
        // Each certificate meets the ICP-Brasil rule in one way only: through an O=ICP-Brasil
        // name, through the extension OID 2.16.76.1.3.1, or not at all.
        using var byIssuer = new StoredCertificate("CN=Issuer Teste, O=ICP-Brasil");
        using var byExtension = new StoredCertificate("CN=Extension Teste", extension: new X509Extension("2.16.76.1.3.1", new byte[] { 4, 0 }, false));
        using var withoutCn = new StoredCertificate("O=Sem Nome Teste, C=BR");

        // ToDictionary also takes in whatever other certificates the store holds, and it throws if
        // two share a thumbprint.
        var listed = WindowsCertStore.ListSignable().ToDictionary(c => c.Thumbprint);

        Assert.True(listed[byIssuer.Thumbprint].IcpBrasil);
        Assert.True(listed[byExtension.Thumbprint].IcpBrasil);
        Assert.False(listed[withoutCn.Thumbprint].IcpBrasil);
        Assert.Equal(listed[withoutCn.Thumbprint].Subject, listed[withoutCn.Thumbprint].CommonName);
    }
}
