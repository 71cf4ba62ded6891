namespace AlsaNor.Core.Import;

/// <summary>
/// The file formats an import action may ask for, and how a chosen file is
/// classified.
/// </summary>
public static class ImportFileKinds
{
    /// <summary>The extensions an import accepts.</summary>
    public static IReadOnlyList<string> AcceptedExtensions { get; } =
        [".xlsx", ".csv", ".txt"];

    /// <summary>The message shown when an image or a PDF is offered: reading
    /// those is not built in this release, and a price is not guessed.</summary>
    public const string RefusalAr =
        "قراءة الصور وملفات PDF غير مبنية في هذا الإصدار: الاستخراج الضوئي يحتاج "
        + "نموذجًا ورخصةً ونسبة دقّة موثوقة، ورقم السعر لا يُقرأ بالتخمين. "
        + "المقبول: Excel (\u200E.xlsx\u200E) و CSV.";

    /// <summary>Classifies a file by extension. An unlisted extension is Refused
    /// rather than Empty, because "nothing was there" and "that format is not
    /// supported" demand different corrections from the operator.</summary>
    public static ImportFileKind Classify(string path)
    {
        // Extension matching ignores case, so ".CSV" is delimited; a blank path classifies as
        // Refused.
        string extension = string.IsNullOrWhiteSpace(path)
            ? string.Empty : Path.GetExtension(path).ToLowerInvariant();

        return extension switch
        {
            ".xlsx" => ImportFileKind.Workbook,
            ".csv" or ".txt" or ".tsv" => ImportFileKind.Delimited,
            _ => ImportFileKind.Refused,
        };
    }

    /// <summary>Extensions that are refused, among them scanned documents and
    /// images.</summary>
    public static IReadOnlyList<string> RefusedExtensions { get; } =
        [".pdf", ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".heic", ".webp", ".xls"];
}
