/*
 * 1-based page and lower-left-origin box in PDF points.
 */
namespace VelsaRio.Api;

public sealed record SignatureRect(int PageNumber, float X, float Y, float Width, float Height);
