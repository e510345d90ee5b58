// Stand-in for the Brivenia DAM server: the asset files (tiny placeholders made in code, or the uploaded bytes).
using System.Text;

namespace DamServer;

public static class DamFiles
{
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
    private static readonly byte[] Jpg = Convert.FromBase64String("/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/wAALCAABAAEBAREA/8QAFAABAAAAAAAAAAAAAAAAAAAABv/EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8ATP/Z");

    /// <summary>A tiny file of the kind the extension names (an image or a PDF a browser can show), else a line of text.</summary>
    public static byte[] Placeholder(string extension, string title) => extension.ToLowerInvariant() switch
    {
        ".png" => Png,
        ".jpg" => Jpg,
        ".pdf" => Pdf(),
        _ => Encoding.UTF8.GetBytes("Brivenia DAM stand-in placeholder: " + title)
    };

    /// <summary>A one-page blank PDF (objects, then the cross-reference table of their offsets).</summary>
    private static byte[] Pdf()
    {
        var objects = new[] { "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>", "<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 50]>>" };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = objects.Select((o, i) => { var at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return at; }).ToList();
        var xref = pdf.Length;
        pdf.Append($"xref\n0 4\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
        return Encoding.ASCII.GetBytes(pdf.Append($"trailer\n<</Size 4/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n").ToString());
    }

    /// <summary>Width and height of a PNG (from its header); 0, 0 for anything else.</summary>
    public static (int width, int height) ImageSize(byte[] content) =>
        content.Length >= 24 && content.AsSpan(0, 8).SequenceEqual(Png.AsSpan(0, 8))
            ? (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(content.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(content.AsSpan(20)))
            : (0, 0);

    /// <summary>Reads a dmm3bwsv3/ file name: {assetId}_{format}_{destination}_{assetType}_{outputIdent}_0_{accessKey}_{download}{.ext}.</summary>
    public static (int assetId, int format, string accessKey, string extension)? Parse(string fileName)
    {
        var dot = fileName.LastIndexOf('.');
        var parts = (dot < 0 ? fileName : fileName[..dot]).Split('_');
        if (parts.Length < 8 || !int.TryParse(parts[0], out var assetId) || !int.TryParse(parts[1], out var format)) return null;
        return (assetId, format, parts[6], dot < 0 ? "" : fileName[dot..]);
    }
}
