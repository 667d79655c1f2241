using System.Globalization;
using System.Text;

namespace DeskPals.App.Util;

/// <summary>Writes a PDF whose pages are whole pictures: one JPEG a page, drawn edge to edge.
/// Touches no WPF, so the album can be written off the UI thread.</summary>
internal static class PdfWriter
{
    /// <summary>Each page is <paramref name="pageWidthPt"/> points wide and as tall as its
    /// picture's shape asks: 2000 by 3000 pixels at 595 gives 595 by 892.5.</summary>
    public static void Write(string path, IReadOnlyList<(byte[] Jpeg, int Width, int Height)> pages, double pageWidthPt)
    {
        using FileStream file = File.Create(path);
        List<long> offsets = [];
        void Text(string s) => file.Write(Encoding.ASCII.GetBytes(s));
        // Objects are numbered from 1 in the order they are written, which the xref table needs.
        void Begin() { offsets.Add(file.Position); Text($"{offsets.Count} 0 obj\n"); }
        string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        // The second line's high bytes tell readers the file holds binary data.
        Text("%PDF-1.4\n");
        file.Write([(byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n']);
        // 1 is the catalog, 2 the page tree, then three objects a page: the page, its picture
        // and the line that draws it.
        Begin();
        Text("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Begin();
        string kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{3 + i * 3} 0 R"));
        Text($"<< /Type /Pages /Count {pages.Count} /Kids [{kids}] >>\nendobj\n");
        foreach (var (jpeg, width, height) in pages)
        {
            int page = offsets.Count + 1;
            string w = Num(pageWidthPt), h = Num(pageWidthPt * height / width);
            Begin();
            Text($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Resources << /XObject << /Im0 {page + 1} 0 R >> >> /Contents {page + 2} 0 R >>\nendobj\n");
            Begin();
            Text($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
            file.Write(jpeg);
            Text("\nendstream\nendobj\n");
            // The picture is a 1 by 1 unit square until cm scales it to the whole page.
            string draw = $"q {w} 0 0 {h} 0 0 cm /Im0 Do Q";
            Begin();
            Text($"<< /Length {draw.Length} >>\nstream\n{draw}\nendstream\nendobj\n");
        }
        long xref = file.Position;
        // Every entry is exactly 20 bytes, the end of line included.
        Text($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (long at in offsets) Text($"{at:D10} 00000 n \n");
        Text($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    }
}
