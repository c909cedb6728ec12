// Stand-in for iText 8, which no registry here serves: a PAdES baseline B signature. PDFsharp 6.2.4
// writes the document with the signature field and placeholders for /ByteRange and /Contents, which
// are then filled in; BouncyCastle builds the CMS. PDFsharp's own signature handler is not used because
// it names every field "Signature1" and dates it when saving.
using System.Text;
using iText.Commons.Bouncycastle.Cert;
using iText.Kernel.Pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Operators.Utilities;
using Org.BouncyCastle.Security;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using PdfDocument = PdfSharp.Pdf.PdfDocument;
using PdfReader = iText.Kernel.Pdf.PdfReader;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;

namespace iText.Signatures;

public sealed class PdfPadesSigner
{
    private const string ByteRangePlaceholder = "[0 0000000000 0000000000 0000000000]";

    private readonly PdfReader _reader;
    private readonly Stream _output;

    public PdfPadesSigner(PdfReader reader, Stream outputStream)
    {
        _reader = reader;
        _output = outputStream;
    }

    /// <summary>
    /// Writes the document with one signature field whose /Contents is a detached CMS over the
    /// /ByteRange, signed by <paramref name="externalSignature"/>, carrying every certificate of the chain.
    /// </summary>
    public void SignWithBaselineBProfile(SignerProperties properties, IX509Certificate[] chain, IExternalSignature externalSignature)
    {
        var encoded = chain.Select(c => c.GetEncoded()).ToArray();
        // Room for the certificates plus the signed attributes and the signature value.
        var contentsPlaceholder = "<" + new string('0', 2 * (encoded.Sum(c => c.Length) + 4096)) + ">";

        byte[] pdf;
        // iText's PdfPadesSigner adds the signature as an incremental update after the original
        // bytes. This stub instead writes the whole document again through PDFsharp's Save.
        using (var document = _reader.Open())
        using (var saved = new MemoryStream())
        {
            // A new field is always added, even when the document already has one named FieldName.
            // iText's signer would fill an existing empty signature field of that name instead.
            AddSignatureField(document, properties, contentsPlaceholder);
            document.Save(saved, false);
            pdf = saved.ToArray();
        }

        var contentsStart = IndexOf(pdf, contentsPlaceholder);
        var contentsEnd = contentsStart + contentsPlaceholder.Length;
        var byteRange = $"[0 {contentsStart} {contentsEnd} {pdf.Length - contentsEnd}]".PadRight(ByteRangePlaceholder.Length);
        Encoding.ASCII.GetBytes(byteRange).CopyTo(pdf, IndexOf(pdf, ByteRangePlaceholder));

        var signedContent = pdf[..contentsStart].Concat(pdf[contentsEnd..]).ToArray();
        var cms = BuildCms(signedContent, encoded.Select(X509CertificateStructure.GetInstance).ToArray(), externalSignature);
        Encoding.ASCII.GetBytes(Convert.ToHexString(cms)).CopyTo(pdf, contentsStart + 1);
        _output.Write(pdf);
    }

    private static void AddSignatureField(PdfDocument document, SignerProperties properties, string contentsPlaceholder)
    {
        var signature = new PdfDictionary(document);
        signature.Elements["/Type"] = new PdfName("/Sig");
        signature.Elements["/Filter"] = new PdfName("/Adobe.PPKLite");
        signature.Elements["/SubFilter"] = new PdfName("/ETSI.CAdES.detached");
        signature.Elements["/M"] = new PdfDate(properties.SignDate);
        signature.Elements["/Reason"] = new PdfString(properties.Reason);
        signature.Elements["/Location"] = new PdfString(properties.Location);
        signature.Elements["/ContactInfo"] = new PdfString(properties.Contact);
        var application = new PdfDictionary(document);
        application.Elements["/Name"] = new PdfName("/" + properties.SignatureCreator);
        var build = new PdfDictionary(document);
        build.Elements["/App"] = application;
        signature.Elements["/Prop_Build"] = build;
        signature.Elements["/ByteRange"] = new PdfLiteral(ByteRangePlaceholder);
        signature.Elements["/Contents"] = new PdfLiteral(contentsPlaceholder);
        document.Internals.AddObject(signature);

        var page = document.Pages[properties.PageNumber - 1];
        var rect = properties.PageRect;
        var field = new PdfDictionary(document);
        field.Elements["/Type"] = new PdfName("/Annot");
        field.Elements["/Subtype"] = new PdfName("/Widget");
        field.Elements["/FT"] = new PdfName("/Sig");
        field.Elements["/T"] = new PdfString(properties.FieldName);
        field.Elements["/V"] = signature;
        field.Elements["/F"] = new PdfInteger(4);
        field.Elements["/P"] = page;
        field.Elements["/Rect"] = new PdfRectangle(new XRect(rect.GetX(), rect.GetY(), rect.GetWidth(), rect.GetHeight()));
        var appearance = new PdfDictionary(document);
        appearance.Elements["/N"] = AppearanceStream(document, properties);
        field.Elements["/AP"] = appearance;
        document.Internals.AddObject(field);

        ArrayOf(page, "/Annots").Elements.Add(field);
        var acroForm = document.Internals.Catalog.Elements.GetDictionary("/AcroForm");
        if (acroForm is null)
            document.Internals.Catalog.Elements["/AcroForm"] = acroForm = new PdfDictionary(document);
        acroForm.Elements.SetInteger("/SigFlags", 3);
        ArrayOf(acroForm, "/Fields").Elements.Add(field);
    }

    /// <summary>
    /// Draws the appearance into a form XObject. PDFsharp turns a form into a PDF object only when it is
    /// drawn on a page, so it is drawn on a scratch page that is removed again.
    /// </summary>
    private static PdfItem? AppearanceStream(PdfDocument document, SignerProperties properties)
    {
        var box = new XRect(0, 0, properties.PageRect.GetWidth(), properties.PageRect.GetHeight());
        var form = new XForm(document, box);
        using (var graphics = XGraphics.FromForm(form))
            properties.Appearance?.Draw(graphics, box);

        var scratch = document.AddPage();
        using (var graphics = XGraphics.FromPdfPage(scratch))
            graphics.DrawImage(form, 0, 0);
        var stream = scratch.Resources.Elements.GetDictionary("/XObject")!.Elements.Values.Single();
        document.Pages.Remove(scratch);
        return stream;
    }

    private static PdfArray ArrayOf(PdfDictionary owner, string key)
    {
        var array = owner.Elements.GetArray(key);
        if (array is null)
            owner.Elements[key] = array = new PdfArray(owner.Owner);
        return array;
    }

    private static int IndexOf(byte[] pdf, string placeholder) => pdf.AsSpan().IndexOf(Encoding.ASCII.GetBytes(placeholder));

    /// <summary>
    /// Detached SignedData whose signed attributes are content-type, message-digest and
    /// signing-certificate-v2, as PAdES baseline B asks.
    /// </summary>
    private static byte[] BuildCms(byte[] content, X509CertificateStructure[] chain, IExternalSignature externalSignature)
    {
        var digestName = externalSignature.GetDigestAlgorithmName();
        var digestOid = new DerObjectIdentifier(DigestAlgorithms.GetAllowedDigest(digestName));
        var digestAlgorithm = new AlgorithmIdentifier(digestOid, DerNull.Instance);
        var signer = chain[0];

        var signingCertificate = new SigningCertificateV2(new EssCertIDv2(
            digestAlgorithm,
            DigestUtilities.CalculateDigest(digestOid, signer.GetEncoded()),
            new IssuerSerial(new GeneralNames(new GeneralName(signer.Issuer)), signer.SerialNumber)));
        var attributes = new DerSet(
            new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
            new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(DigestUtilities.CalculateDigest(digestOid, content)))),
            new Attribute(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(signingCertificate)));

        var signatureValue = externalSignature.Sign(attributes.GetEncoded(Asn1Encodable.Der));
        var signatureAlgorithm = DefaultSignatureAlgorithmFinder.Instance
            .Find(digestName.Replace("-", "") + "WITH" + externalSignature.GetSignatureAlgorithmName());
        var signerInfo = new SignerInfo(
            new SignerIdentifier(new IssuerAndSerialNumber(signer)),
            digestAlgorithm,
            attributes,
            signatureAlgorithm,
            new DerOctetString(signatureValue),
            (Asn1Set?)null);
        var signedData = new SignedData(
            new DerSet(digestAlgorithm),
            new ContentInfo(CmsObjectIdentifiers.Data, null),
            new DerSet(chain),
            null,
            new DerSet(signerInfo));
        return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
    }
}
