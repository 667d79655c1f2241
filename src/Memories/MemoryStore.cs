/*
 * Keeps an album of memories, folders and stickers in a JSON index file, and copies the pictures
 * and videos into a media folder beside it. The constructor reads the index once; after that every
 * change is made in memory and the whole index is rewritten through Save, and most changes also
 * raise Changed. Photos are re-encoded as JPEG while videos are copied as they are, and an edited
 * photo keeps its first version as an ".orig.jpg" file so it can be restored. A sample store is
 * built from in-memory pictures instead: it never writes, it refuses adds, removals and new
 * folders, and Load hands back the given bitmaps.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeskPals.App.Util;

namespace DeskPals.App.Memories;

/// <summary>The photos and videos kept as memories, with their folders and stickers.</summary>
public sealed class MemoryStore
{
    /// <summary>
    /// _index is the path of the JSON file and _photos the media folder; both are empty in a sample
    /// store.
    /// </summary>
    private readonly string _index, _photos;
    private readonly List<Memory> _items = [];

    /// <summary>The folders every album starts with.</summary>
    public static readonly string[] DefaultFolders = ["Love", "Friends", "Fun", "Lost memories"];
    /// <summary>
    /// Starts with the four default folders in order; Load then appends saved folders and the
    /// category of any loaded memory that is not yet listed.
    /// </summary>
    public List<string> Folders { get; } = new(DefaultFolders);

    public List<Sticker> Stickers { get; } = [];

    /// <summary>The stickers the person chose to keep.</summary>
    public List<string> SavedStickers { get; } = [];
    public static readonly string[] PhotoTypes = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".tif", ".tiff"];
    public static readonly string[] VideoTypes = [".mp4", ".mov", ".wmv", ".avi", ".mkv", ".m4v", ".webm"];

    public event Action? Changed;

    /// <summary>
    /// After Add or Update this is ordered by date, newest first; Load keeps the order found in the
    /// file.
    /// </summary>
    public IReadOnlyList<Memory> Items => _items;

    public string PathOf(Memory m) => Path.Combine(_photos, m.File);

    public string PhotosFolder => _photos;

    /// <summary>Fixed pictures for a sample album.</summary>
    private readonly Dictionary<string, BitmapSource>? _samples;
    /// <summary>
    /// A non-null _samples is what marks a sample store; a repeated Id keeps the later image.
    /// </summary>
    private MemoryStore(IEnumerable<(Memory memory, BitmapSource image)> samples)
    {
        _index = _photos = "";
        _samples = [];
        foreach (var (memory, image) in samples) { _items.Add(memory); _samples[memory.Id] = image; }
    }
    internal static MemoryStore Sample(IEnumerable<(Memory memory, BitmapSource image)> samples) => new(samples);
    public bool IsSample => _samples is not null;

    /// <summary>
    /// With no folder given, the index and media folder sit under AppPaths.MemoryRoot.
    /// </summary>
    public MemoryStore(string? folder = null)
    {
        folder ??= AppPaths.MemoryRoot;
        _index = Path.Combine(folder, "memories.json");
        _photos = Path.Combine(folder, "memories");
        Load();
    }

    public void NotifyChanged() => Changed?.Invoke();

    /// <summary>
    /// A null folder means every memory; the folder name is matched ignoring case.
    /// </summary>
    public IEnumerable<Memory> In(string? folder) =>
        folder is null ? _items : _items.Where(m => string.Equals(m.Category, folder, StringComparison.OrdinalIgnoreCase));

    public int Count(string folder) => In(folder).Count();

    /// <summary>
    /// The extension is matched ignoring case, so "IMG.JPG" counts as a photo; a path with no
    /// extension matches nothing.
    /// </summary>
    public static bool IsPhoto(string path) => PhotoTypes.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    public static bool IsVideo(string path) => VideoTypes.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    public static bool IsMedia(string path) => IsPhoto(path) || IsVideo(path);

    private string StickerFolder => Path.Combine(_photos, "stickers");

    /// <summary>Where a kept picture is on this computer.</summary>
    public string StickerPath(string key) => Path.Combine(StickerFolder, key["img:".Length..] + ".png");

    /// <summary>Keep a change to the stickers.</summary>
    public void PersistStickers() => Save();

    /// <summary>Copy a picture in as a kept sticker.</summary>
    public string? AddImageSticker(BitmapSource image)
    {
        try
        {
            Directory.CreateDirectory(StickerFolder);
            // Scales so the longer side becomes 640: a 1280x960 picture gets s = 0.5 and is kept
            // at 640x480, while anything up to 640 is kept as it is.
            var big = Math.Max(image.PixelWidth, image.PixelHeight);
            BitmapSource keep = image;
            if (big > 640)
            {
                var s = 640.0 / big;
                keep = new TransformedBitmap(image, new ScaleTransform(s, s));
            }
            // The "N" format gives 32 hex digits with no dashes, used both as the file name and
            // after "img:" in the key.
            var id = Guid.NewGuid().ToString("N");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(keep));
            using (var f = File.Create(Path.Combine(StickerFolder, id + ".png"))) encoder.Save(f);
            var key = "img:" + id;
            SavedStickers.Add(key);
            Save();
            return key;
        }
        catch (Exception ex) { Log.Error("Could not keep the sticker picture", ex); return null; }
    }

    /// <summary>Keep a sticker, or put it back with the others.</summary>
    public void ToggleSaved(string key)
    {
        // Remove returns false when the key is absent, so one call either drops the key or adds
        // it.
        if (!SavedStickers.Remove(key)) SavedStickers.Add(key);
        Save();
    }

    private void Load()
    {
        try
        {
            // Without an index the store keeps its default folders; a read error is logged and
            // leaves whatever was already added.
            if (!File.Exists(_index)) return;
            var j = JsonSerializer.Deserialize<Journal>(File.ReadAllText(_index)) ?? new Journal();
            foreach (var f in j.Folders ?? [])
                if (!string.IsNullOrWhiteSpace(f) && !Folders.Contains(f, StringComparer.OrdinalIgnoreCase)) Folders.Add(f.Trim());
            foreach (var m in j.Items ?? [])
            {
                // A file name that reaches beyond the folder is skipped.
                if (m.File.Length == 0 || m.File.Contains("..") || m.File.Contains('/') || m.File.Contains('\\')) continue;
                if (!File.Exists(Path.Combine(_photos, m.File))) continue; // its photo was deleted by hand
                // A memory whose folder is not listed brings its folder back, so no loaded memory
                // is left without one.
                if (!Folders.Contains(m.Category, StringComparer.OrdinalIgnoreCase)) Folders.Add(m.Category);
                _items.Add(m);
            }
            Stickers.AddRange((j.Stickers ?? []).Where(s => s.Key.Length > 0));
            // A saved "img:" key is kept only while its PNG file still exists; other keys are kept
            // as they are, and duplicates are dropped.
            SavedStickers.AddRange((j.SavedStickers ?? []).Where(k => k.Length > 0 && (!k.StartsWith("img:") || File.Exists(StickerPath(k)))).Distinct());
        }
        catch (Exception ex) { Log.Error("Could not read the memories", ex); }
    }

    private void Save()
    {
        // A sample store never writes anything to disk.
        if (IsSample) return;
        try
        {
            // The whole index is rewritten each time; a failed write is only logged, so the
            // in-memory changes stay but are not on disk.
            File.WriteAllText(_index, JsonSerializer.Serialize(
                new Journal { Folders = Folders, Items = _items, Stickers = Stickers, SavedStickers = SavedStickers },
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Error("Could not save the memories", ex); }
    }

    /// <summary>Make a folder of the person's own, or return the one of that name that is already there.</summary>
    public string? AddFolder(string name, bool announce = true)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0 || IsSample) return null;
        // The name is cut to 30 characters, and a case-insensitive match returns the stored
        // spelling without saving or raising Changed.
        name = name[..Math.Min(name.Length, 30)];
        var existing = Folders.FirstOrDefault(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;
        Folders.Add(name);
        Save();
        if (announce) Changed?.Invoke();
        return name;
    }

    /// <summary>Take a folder away again. Whatever was in it is still here, just in Fun.</summary>
    public bool RemoveFolder(string name)
    {
        // Default folders cannot be removed, and an unknown name also returns false.
        if (DefaultFolders.Contains(name, StringComparer.OrdinalIgnoreCase)) return false;
        var i = Folders.FindIndex(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return false;
        Folders.RemoveAt(i);
        // Fun is a default folder and cannot be removed here, so it is always there to receive
        // these memories.
        foreach (var m in _items.Where(m => string.Equals(m.Category, name, StringComparison.OrdinalIgnoreCase)))
            m.Category = "Fun";
        Save();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// A null or unknown name falls back to "Fun"; a match returns the folder's stored spelling.
    /// </summary>
    private string FolderOrFun(string? name) =>
        Folders.FirstOrDefault(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)) ?? "Fun";

    /// <summary>Make a copy of the picture or video and keep it with what the person has written down.</summary>
    public Memory? Add(string source, string heading, string? folder, DateTime date, string note,
        bool announce = true, int size = 1, int tape = 2)
    {
        if (IsSample) return null;
        try
        {
            Directory.CreateDirectory(_photos);
            Memory memory;
            if (IsVideo(source))
            {
                // Video goes in as it is; re-encoding it would take too long.
                memory = new Memory { File = Guid.NewGuid().ToString("N") + Path.GetExtension(source).ToLowerInvariant(), Video = true };
                File.Copy(source, PathOf(memory));
            }
            else
            {
                var full = new BitmapImage();
                full.BeginInit();
                // OnLoad reads the whole file during EndInit, so the source file is not held open
                // afterwards.
                full.CacheOption = BitmapCacheOption.OnLoad;
                full.UriSource = new Uri(source);
                full.EndInit();

                // A huge photo is loaded at a scaled-down size rather than decoded at full resolution and shrunk.
                BitmapSource keep = full;
                if (Math.Max(full.PixelWidth, full.PixelHeight) > 1600)
                {
                    var smaller = new BitmapImage();
                    smaller.BeginInit();
                    smaller.CacheOption = BitmapCacheOption.OnLoad;
                    smaller.UriSource = new Uri(source);
                    // Only the longer side is set so the aspect ratio holds: a 4000x3000 photo is
                    // decoded at 1600x1200.
                    if (full.PixelWidth >= full.PixelHeight) smaller.DecodePixelWidth = 1600; else smaller.DecodePixelHeight = 1600;
                    smaller.EndInit();
                    keep = smaller;
                }

                // Every photo is re-encoded as JPEG at quality 88, whatever its source format.
                memory = new Memory { File = Guid.NewGuid().ToString("N") + ".jpg" };
                var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
                encoder.Frames.Add(BitmapFrame.Create(keep));
                using var stream = File.Create(PathOf(memory));
                encoder.Save(stream);
            }

            memory.Heading = heading.Trim();
            memory.Note    = note.Trim();
            memory.Category = FolderOrFun(folder);
            memory.Date    = date.Date;
            // Size is clamped to 0 to 2, and Tape accepts only 1 or 4, so a 3 becomes 2.
            memory.Size    = Math.Clamp(size, 0, 2);
            memory.Tape    = tape is 1 or 4 ? tape : 2;
            _items.Add(memory);
            SortStable();
            Save();
            if (announce) Changed?.Invoke();
            return memory;
        }
        catch (Exception ex) { Log.Error("Could not add to the memories", ex); return null; }
    }

    /// <summary>Bring in the pictures and videos of a whole folder.</summary>
    public (string folder, int pictures) ImportFolder(string path)
    {
        // The folder is named after the directory or reuses an existing one, falling back to Fun;
        // only top-level files are read, up to the first 500 media files, each dated by its last
        // write time, and Changed fires once at the end even if nothing was added.
        var folder = AddFolder(new DirectoryInfo(path).Name) ?? "Fun";
        var n = 0;
        foreach (var file in Directory.EnumerateFiles(path).Where(IsMedia).Take(500))
            if (Add(file, Path.GetFileNameWithoutExtension(file), folder, File.GetLastWriteTime(file), "", announce: false) is not null)
                n++;
        Changed?.Invoke();
        return (folder, n);
    }

    private void SortStable()
    {
        // OrderByDescending is stable, so memories on the same date keep their order; the list is
        // refilled in place so Items still refers to it.
        var sorted = _items.OrderByDescending(m => m.Date).ToList();
        _items.Clear();
        _items.AddRange(sorted);
    }

    /// <summary>
    /// The first version is kept as "&lt;Id&gt;.orig.jpg" in the media folder.
    /// </summary>
    private string OriginalPath(Memory m) => Path.Combine(_photos, m.Id + ".orig.jpg");

    /// <summary>Keep an edited picture in place of the one first taken - the original is still there to go back to.</summary>
    public void ReplacePicture(Memory memory, BitmapSource edited, PictureEdit? edit = null)
    {
        if (memory.Video) return;
        try
        {
            // The original is copied only if none exists yet, so repeated edits still return to
            // the first picture.
            if (!File.Exists(OriginalPath(memory))) File.Copy(PathOf(memory), OriginalPath(memory));
            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(edited));
            using (var stream = File.Create(PathOf(memory))) encoder.Save(stream);
            memory.Edit = edit;
            Save();
            Changed?.Invoke();
        }
        catch (Exception ex) { Log.Error("Could not keep the edited picture", ex); }
    }

    public void RestoreOriginal(Memory memory)
    {
        try
        {
            // With no original on disk, only Edit is cleared and the current picture stays.
            if (File.Exists(OriginalPath(memory))) File.Copy(OriginalPath(memory), PathOf(memory), overwrite: true);
            memory.Edit = null;
            Save();
            Changed?.Invoke();
        }
        catch (Exception ex) { Log.Error("Could not restore the original picture", ex); }
    }

    /// <summary>The picture as it was at first taken, to start the edit again from. A video gives nothing.</summary>
    public BitmapSource? LoadOriginal(Memory memory, int width = 0)
    {
        if (memory.Video) return null;
        return LoadFile(File.Exists(OriginalPath(memory)) ? OriginalPath(memory) : PathOf(memory), width);
    }

    /// <summary>Change what's written down and where the memory sits, without re-copying the photo.</summary>
    public void Update(Memory memory, string heading, string? folder, DateTime date, string note, int size = 1, int tape = 2)
    {
        memory.Heading = heading.Trim();
        memory.Note    = note.Trim();
        memory.Date    = date.Date;
        memory.Category = FolderOrFun(folder);
        memory.Size    = Math.Clamp(size, 0, 2);
        memory.Tape    = tape is 1 or 4 ? tape : 2;
        SortStable();
        Save();
        Changed?.Invoke();
    }

    public void Remove(Memory memory)
    {
        // A sample store or a memory not in the list changes nothing; if deleting the file fails,
        // that is logged and the memory still leaves the index.
        if (IsSample || !_items.Remove(memory)) return;
        try
        {
            File.Delete(PathOf(memory));
            if (File.Exists(OriginalPath(memory))) File.Delete(OriginalPath(memory));
        }
        catch (Exception ex) { Log.Error("Could not delete a memory's file", ex); }
        Save();
        Changed?.Invoke();
    }

    public BitmapSource? Load(Memory memory, int width = 0)
    {
        // A sample store returns its preset image whatever the width and even for a video, or null
        // for an unknown Id.
        if (_samples is not null) return _samples.GetValueOrDefault(memory.Id);
        if (memory.Video) return null;
        return LoadFile(PathOf(memory), width);
    }

    /// <summary>Cheap thumbnail loading - decodes at a reduced width rather than the photo's full resolution.</summary>
    private static BitmapSource? LoadFile(string path, int width)
    {
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            b.CacheOption = BitmapCacheOption.OnLoad;
            // IgnoreImageCache makes a picture rewritten at the same path by ReplacePicture or
            // RestoreOriginal load fresh, not from the WPF image cache.
            b.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            b.UriSource = new Uri(path);
            // Only the width is set, so the height follows the aspect ratio; 0 decodes at full
            // size.
            if (width > 0) b.DecodePixelWidth = width;
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch (Exception ex) { Log.Error("Could not show a memory's photo", ex); return null; }
    }

    /// <summary>
    /// This is the JSON shape of the index; a list missing from the file comes back null and Load
    /// treats it as empty.
    /// </summary>
    private sealed class Journal
    {
        public List<string>? Folders { get; set; }
        public List<Memory>? Items { get; set; }
        public List<Sticker>? Stickers { get; set; }
        public List<string>? SavedStickers { get; set; }
    }
}
