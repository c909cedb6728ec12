// Stand-in for iText 8, which no registry here serves: where and how PdfPadesSigner places its signature.
using iText.Forms.Form.Element;
using iText.Kernel.Geom;

namespace iText.Signatures;

public sealed class SignerProperties
{
    /// <summary>
    /// This stub always uses this fixed default. iText instead picks Signature1, Signature2 and so
    /// on, skipping names the document already uses.
    /// </summary>
    internal string FieldName { get; private set; } = "Signature1";

    internal SignatureFieldAppearance? Appearance { get; private set; }

    internal int PageNumber { get; private set; } = 1;

    internal Rectangle PageRect { get; private set; } = new(0, 0, 0, 0);

    internal string Reason { get; private set; } = "";

    internal string Location { get; private set; } = "";

    internal string SignatureCreator { get; private set; } = "";

    internal string Contact { get; private set; } = "";

    internal DateTime SignDate { get; private set; } = DateTime.Now;

    public SignerProperties SetFieldName(string fieldName)
    {
        FieldName = fieldName;
        return this;
    }

    public SignerProperties SetSignatureAppearance(SignatureFieldAppearance appearance)
    {
        Appearance = appearance;
        return this;
    }

    /// <summary>1-based.</summary>
    public SignerProperties SetPageNumber(int pageNumber)
    {
        PageNumber = pageNumber;
        return this;
    }

    /// <summary>In PDF points, from the bottom left of the page.</summary>
    public SignerProperties SetPageRect(Rectangle pageRect)
    {
        PageRect = pageRect;
        return this;
    }

    public SignerProperties SetReason(string reason)
    {
        Reason = reason;
        return this;
    }

    public SignerProperties SetLocation(string location)
    {
        Location = location;
        return this;
    }

    /// <summary>Written as the application name of the signature.</summary>
    public SignerProperties SetSignatureCreator(string creator)
    {
        SignatureCreator = creator;
        return this;
    }

    public SignerProperties SetContact(string contact)
    {
        Contact = contact;
        return this;
    }

    public SignerProperties SetSignDate(DateTime signDate)
    {
        SignDate = signDate;
        return this;
    }
}
