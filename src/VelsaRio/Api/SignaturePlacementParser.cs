/*
 * Turns placement fields from an HTTP form into SignatureRect values that fit their pages.
 * ParseAll tries a JSON array in "placements" first and falls back to the single sigX, sigY,
 * sigWidth, sigHeight and sigPage fields. Each candidate goes through Clamp, which reopens the PDF
 * to read the page size. Parse keeps only the first result.
 */
using System.Globalization;
using System.Text.Json;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using Microsoft.AspNetCore.Http;

namespace VelsaRio.Api;

public static class SignaturePlacementParser
{
    /// <summary>
    /// Smallest accepted box in points; smaller boxes are rejected, not enlarged.
    /// </summary>
    private const float MinWidth = 48f;
    private const float MinHeight = 24f;

    public static SignatureRect? Parse(IFormCollection form, byte[] pdfBytes)
    {
        var all = ParseAll(form, pdfBytes);
        return all.Count > 0 ? all[0] : null;
    }

    public static IReadOnlyList<SignatureRect> ParseAll(IFormCollection form, byte[] pdfBytes)
    {
        // The JSON list wins only if at least one entry survives Clamp; otherwise, or on a
        // JsonException, the single-box fields are used.
        var raw = form["placements"].ToString();
        if (!string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                var dtos = JsonSerializer.Deserialize<List<PlacementDto>>(raw, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                if (dtos is { Count: > 0 })
                {
                    var list = new List<SignatureRect>();
                    foreach (var dto in dtos)
                    {
                        var placed = Clamp(dto.PageNumber, dto.X, dto.Y, dto.Width, dto.Height, pdfBytes);
                        if (placed is not null) list.Add(placed);
                    }
                    if (list.Count > 0) return list;
                }
            }
            catch (JsonException) { }
        }

        var x = form["sigX"].ToString();
        var y = form["sigY"].ToString();
        var width = form["sigWidth"].ToString();
        var height = form["sigHeight"].ToString();
        var page = form["sigPage"].ToString();

        // Every single-box field must parse with the invariant culture, so decimals need a point;
        // any failure yields an empty list.
        if (!TryFloat(x, out var px) || !TryFloat(y, out var py) ||
            !TryFloat(width, out var pw) || !TryFloat(height, out var ph) ||
            !int.TryParse(page, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pageNumber))
        {
            return Array.Empty<SignatureRect>();
        }

        var single = Clamp(pageNumber, px, py, pw, ph, pdfBytes);
        return single is null ? Array.Empty<SignatureRect>() : new[] { single };
    }

    private static SignatureRect? Clamp(int pageNumber, float x, float y, float width, float height, byte[] pdfBytes)
    {
        if (pageNumber < 1 || width < MinWidth || height < MinHeight) return null;

        using var inputStream = new MemoryStream(pdfBytes, writable: false);
        using var reader = new PdfReader(inputStream);
        using var pdf = new PdfDocument(reader);
        if (pageNumber > pdf.GetNumberOfPages()) return null;

        var pageSize = pdf.GetPage(pageNumber).GetPageSize();
        // Size is capped to the page first, then the origin is kept inside it: on a 595 by 842
        // page, x 500 with width 200 becomes x 395.
        width = Math.Min(width, pageSize.GetWidth());
        height = Math.Min(height, pageSize.GetHeight());
        x = Math.Clamp(x, 0f, Math.Max(0f, pageSize.GetWidth() - width));
        y = Math.Clamp(y, 0f, Math.Max(0f, pageSize.GetHeight() - height));

        return new SignatureRect(pageNumber, x, y, width, height);
    }

    public static Rectangle ToITextRect(SignatureRect placement)
        => new(placement.X, placement.Y, placement.Width, placement.Height);

    private static bool TryFloat(string raw, out float result)
        => float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out result);

    private sealed record PlacementDto(int PageNumber, float X, float Y, float Width, float Height);
}
