/*
 * Tests two parts of the memories journal: the PDF album written by PdfWriter, and the checks
 * MemoryStore makes when it reads memories.json back. The PDF test reads the bytes as Latin-1, so
 * that the image streams compare one-for-one, and then walks the cross-reference table to every
 * object. The store test writes a journal that holds good, missing, out-of-folder and blank
 * entries, and checks what survives.
 */
using System.Text;
using System.Text.RegularExpressions;
using DeskPals.App.Memories;
using DeskPals.App.Util;

namespace DeskPals.Tests;

[Collection("data folder")]
public class MemoriesTests
{
    [Fact]
    public void The_album_pdf_has_one_page_per_picture_and_an_xref_that_finds_every_object()
    {
        using var data = new TempData();
        byte[] tall = [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9], wide = [0xFF, 0xD8, 9, 8, 0xFF, 0xD9];
        var path = data.PathOf("album.pdf");

        // Each page is 595 wide with its height scaled to the picture: 3000/2000 × 595 = 892.5 and
        // 600/800 × 595 = 446.25.
        PdfWriter.Write(path, [(tall, 2000, 3000), (wide, 800, 600)], 595);

        var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(path));
        Assert.StartsWith("%PDF-", pdf);
        Assert.EndsWith("%%EOF", pdf.TrimEnd());
        Assert.Contains("/Type /Pages /Count 2", pdf);
        Assert.Equal(2, Regex.Matches(pdf, @"/Type /Page ").Count);
        Assert.Contains("/MediaBox [0 0 595 892.5]", pdf);
        Assert.Contains("/MediaBox [0 0 595 446.25]", pdf);
        // The pictures go in as they are, each with its own length.
        Assert.Contains($"/Length 7 >>\nstream\n{Encoding.Latin1.GetString(tall)}\nendstream", pdf);
        Assert.Contains($"/Length 6 >>\nstream\n{Encoding.Latin1.GetString(wide)}\nendstream", pdf);

        // The startxref offset must land on the xref table. "0 9" means object 0 plus 8 objects in
        // use, and each 10-digit offset must point at the start of the object with that number.
        int xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)\n").Groups[1].Value);
        Assert.StartsWith("xref\n0 9\n", pdf[xref..]);
        var entries = Regex.Matches(pdf[xref..], @"(\d{10}) 00000 n \n");
        Assert.Equal(8, entries.Count);
        for (int i = 0; i < entries.Count; i++)
            Assert.StartsWith($"{i + 1} 0 obj", pdf[int.Parse(entries[i].Groups[1].Value)..]);
    }

    [Fact]
    public void A_restart_reads_the_journal_back_but_nothing_outside_its_folder_or_gone_from_disk()
    {
        using var data = new TempData();
        var photos = Directory.CreateDirectory(data.PathOf("memories")).FullName;
        File.WriteAllBytes(Path.Combine(photos, "kept.jpg"), [1]);
        File.WriteAllBytes(data.PathOf("outside.jpg"), [1]);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(photos, "stickers")).FullName, "mine.png"), [1]);
        File.WriteAllText(data.PathOf("memories.json"), """
            { "Folders": ["Trips", " "],
              "Items": [
                { "Id": "a", "File": "kept.jpg", "Heading": "Beach", "Category": "Holidays" },
                { "Id": "b", "File": "gone.jpg" },
                { "Id": "c", "File": "../outside.jpg" },
                { "Id": "d", "File": "" } ],
              "Stickers": [ { "Key": "heart" }, { "Key": "" } ],
              "SavedStickers": [ "img:mine", "img:lost", "star", "star" ] }
            """);

        // Loading happens in the constructor. Only memory "a" survives: "b" is gone from disk, "c"
        // points outside the memories folder, and "d" names no file.
        var store = new MemoryStore();

        var memory = Assert.Single(store.Items);
        Assert.Equal(("a", "Beach", 1), (memory.Id, memory.Heading, store.Count("holidays")));
        // A memory's folder comes back even when the folder list lost it.
        Assert.Equal([.. MemoryStore.DefaultFolders, "Trips", "Holidays"], store.Folders);
        Assert.Equal("heart", Assert.Single(store.Stickers).Key);
        // "img:mine" stays because its picture exists in the stickers folder, "img:lost" is
        // dropped, and the second "star" is removed as a duplicate.
        Assert.Equal(["img:mine", "star"], store.SavedStickers);
    }
}
