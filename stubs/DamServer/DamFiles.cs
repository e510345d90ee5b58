// Stand-in for the Brivenia DAM server: the asset files (tiny placeholders made in code, or the uploaded bytes).
using System.Text;

namespace DamServer;

public static class DamFiles
{
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
    private static readonly byte[] Jpg = Convert.FromBase64String(
        "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/wAALCAABAAEBAREA/8QAFAABAAAAAAAAAAAAAAAAAAAABv/EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8ATP/Z");
    private static readonly byte[] Gif = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");

    /// <summary>A tiny file of the kind the extension names.</summary>
    public static byte[] Placeholder(string extension, string title) => extension.ToLowerInvariant() switch
    {
        ".png" => Png,
        ".jpg" or ".jpeg" => Jpg,
        ".gif" => Gif,
        ".svg" => Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1\" height=\"1\"/>"),
        ".pdf" => Encoding.ASCII.GetBytes(Pdf(title)),
        ".mp4" or ".mov" => new byte[] { 0, 0, 0, 0x18, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'i', (byte)'s', (byte)'o', (byte)'m', 0, 0, 2, 0, (byte)'i', (byte)'s', (byte)'o', (byte)'m', (byte)'m', (byte)'p', (byte)'4', (byte)'1' },
        ".docx" or ".xlsx" or ".pptx" or ".zip" => new byte[] { (byte)'P', (byte)'K', 5, 6, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 },
        _ => Encoding.UTF8.GetBytes("Brivenia DAM stand-in placeholder: " + title)
    };

    private static string Pdf(string title)
    {
        var text = new string(title.Where(c => c < 128 && c != '(' && c != ')' && c != '\\').ToArray());
        var stream = $"BT /F1 10 Tf 10 20 Td ({text}) Tj ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 50] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        return pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n").ToString();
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
