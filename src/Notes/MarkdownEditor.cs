using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeskPals.App.Reminders;
using DeskPals.App.Util;

namespace DeskPals.App.Notes;

/// <summary>
/// The notebook's editing page: the note's Markdown as written, one paragraph per source line,
/// so a line index here is the line index in the file. Headings, done tick boxes and entry
/// times are styled in place; a picture line shows its picture.
/// </summary>
internal sealed class MarkdownEditor : RichTextBox
{
    /// <summary>`- **10:54** ` in front of an entry saved from the note box.</summary>
    private static readonly Regex Stamp = new(@"^\s*[-*] \*\*\d{1,2}:\d{2}\*\* ", RegexOptions.Compiled);

    /// <summary>A tick-box line: indent, mark, the Tasks page's date, then the words.</summary>
    private static readonly Regex TickBox = new(@"^(\s*)[-*] \[([ xX])\] ?(?:\d{4}-\d{2}-\d{2}  )?(.*)$", RegexOptions.Compiled);

    private static readonly Regex HeadingLine = new(@"^(#{1,6}) +(\S.*)$", RegexOptions.Compiled);
    private static readonly Regex PictureLine = new(@"^!\[[^\]]*\]\(([^)\s]+)\)\s*$", RegexOptions.Compiled);

    // Set while the editor restyles or loads, so its own changes are not taken for typing.
    private bool _styling;

    // The text Markdown last gave out: a page body, whose title the notebook has taken off already.
    private static string? _lastRead;

    public MarkdownEditor(string? noteFile = null)
    {
        NoteFile = noteFile ?? "";
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        TextChanged += (_, _) =>
        {
            if (_styling) return;
            RestyleAll();
            Edited?.Invoke();
        };
        PreviewKeyDown += (_, e) =>
        {
            // Bold is written as Markdown, not as formatting the file could not keep.
            if (e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.Control) { FormatBold(); e.Handled = true; return; }
            // Shift+Enter too starts a new paragraph: a line break inside one would break the
            // one-paragraph-per-line mapping.
            if (e.Key != Key.Enter || Keyboard.Modifiers is not (ModifierKeys.None or ModifierKeys.Shift)) return;
            e.Handled = true;
            if (!HandleEnter()) EditingCommands.EnterParagraphBreak.Execute(null, this);
        };
        DataObject.AddPastingHandler(this, OnPaste);
        // A list would lift its lines out of the one-paragraph-per-line page, and saving would lose them.
        foreach (var list in new[] { EditingCommands.ToggleBullets, EditingCommands.ToggleNumbering })
            CommandBindings.Add(new CommandBinding(list, (_, _) => { }));

        // The format bar the notebook's hint names: H1, H2, H3 and bold, beside the usual edits.
        ContextMenu = new ContextMenu();
        foreach (var (header, act) in new (string, Action)[]
        {
            ("H1", () => FormatHeading(1)), ("H2", () => FormatHeading(2)), ("H3", () => FormatHeading(3)), ("Bold", FormatBold),
        })
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => act();
            ContextMenu.Items.Add(item);
        }
        ContextMenu.Items.Add(new Separator());
        foreach (var command in new[] { ApplicationCommands.Cut, ApplicationCommands.Copy, ApplicationCommands.Paste })
            ContextMenu.Items.Add(new MenuItem { Command = command, CommandTarget = this });
    }

    /// <summary>Raised on every change of the text, including when Markdown is set.</summary>
    public event Action? Edited;

    /// <summary>The file on screen; picture paths are relative to its folder.</summary>
    public string NoteFile { get; set; }

    /// <summary>Dated pages: the `**HH:mm**` in front of an entry is shown apart, as its time.</summary>
    public bool TimeColumn { get; set; }

    /// <summary>Leaves the entry times out of sight (they stay in the file).</summary>
    public bool HideTimes { get; set; }

    /// <summary>The Tasks page: a new tick box carries today's date, as Tasks.md writes it.</summary>
    public bool DatedTasks { get; set; }

    /// <summary>
    /// The note as Markdown. Setting it starts a fresh page (and a fresh undo history) with the
    /// caret on an empty line after the last one; reading it gives every line ended by a newline.
    /// </summary>
    public string Markdown
    {
        get
        {
            var lines = Paragraphs.Select(TextOf).ToList();
            if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
            return _lastRead = string.Concat(lines.Select(l => l + Environment.NewLine));
        }
        set
        {
            var lines = (value ?? "").Replace("\r\n", "\n").Split('\n').ToList();
            if (lines[^1].Length > 0) lines.Add("");
            // Styled before it is shown, so the loading is no step of the undo history.
            var document = new MarkdownRenderer().Render("");
            foreach (var line in lines)
            {
                var p = new Paragraph();
                document.Blocks.Add(p);
                SetLine(p, line);
            }
            _styling = true;
            try
            {
                Document = document;
                CaretPosition = Document.Blocks.LastBlock.ContentEnd;
            }
            finally { _styling = false; }
            Edited?.Invoke();
        }
    }

    private IEnumerable<Paragraph> Paragraphs => Document.Blocks.OfType<Paragraph>();

    /// <summary>Pictures on the page, from pasting or from `![…](…)` lines.</summary>
    public int PictureCount => Paragraphs.Sum(p => p.Inlines.OfType<InlineUIContainer>().Count());

    public WrittenLine? CaretLine() =>
        CaretPosition.Paragraph is { } p ? Written(p, Paragraphs.TakeWhile(x => x != p).Count()) : null;

    /// <summary>The line at a 0-based source index, or null past either end.</summary>
    public WrittenLine? Line(int index) => Paragraphs.ElementAtOrDefault(index) is { } p ? Written(p, index) : null;

    /// <summary>The line whose height spans this point, wherever it is across the width.</summary>
    public WrittenLine? LineAt(Point at) =>
        Paragraphs.Select(Written).FirstOrDefault(l => at.Y >= l.Top && at.Y < l.Bottom);

    public IEnumerable<(int Index, string Text)> TextLines() => Paragraphs.Select((p, i) => (i, TextOf(p)));

    /// <summary>The caret in the editor's own coordinates.</summary>
    public Rect CaretBox => CaretPosition.GetCharacterRect(LogicalDirection.Forward);

    /// <summary>Where a phrase sits in a line, for underlining it; null when it is not there.</summary>
    public Rect? WordsBox(int lineIndex, string phrase)
    {
        if (Paragraphs.ElementAtOrDefault(lineIndex) is not { } p || phrase.Length == 0) return null;
        var at = TextOf(p).IndexOf(phrase, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;
        return Rect.Union(PositionAt(p, at).GetCharacterRect(LogicalDirection.Forward),
            PositionAt(p, at + phrase.Length).GetCharacterRect(LogicalDirection.Backward));
    }

    /// <summary>The task line under the pointer: its index (the line in Tasks.md), band and text.</summary>
    public (int LineIndex, double Top, double Height, string Text)? HoveredTask(Point at) =>
        LineAt(at) is { } line && NoteStore.ParseTask(line.Text, line.Index) != null
            ? (line.Index, line.Top, line.Bottom - line.Top, line.Text)
            : null;

    /// <summary>
    /// The headings in order, leaving out a `# ` title on the first written line of a file (the
    /// notebook shows that apart); a body read from an editor has none. With timed,
    /// `- **10:54** ## x` counts as a heading too.
    /// </summary>
    public static IReadOnlyList<(int Level, string Name)> Headings(string markdown, bool timed) =>
        HeadingLines((markdown ?? "").Replace("\r\n", "\n").Split('\n'), timed, !ReferenceEquals(markdown, _lastRead))
            .Select(h => (h.Level, h.Name)).ToList();

    private static IEnumerable<(int Index, int Level, string Name)> HeadingLines(IReadOnlyList<string> lines, bool timed, bool titled)
    {
        var first = lines.ToList().FindIndex(l => l.Trim().Length > 0);
        for (var i = 0; i < lines.Count; i++)
        {
            if (titled && i == first && lines[i].StartsWith("# ", StringComparison.Ordinal)) continue;
            if (Heading(lines[i], timed) is { } h) yield return (i, h.Level, h.Name);
        }
    }

    private static (int Level, string Name)? Heading(string line, bool timed)
    {
        var m = HeadingLine.Match(timed && Stamp.IsMatch(line) ? WhenReader.Plain(line) : line);
        return m.Success ? (m.Groups[1].Length, m.Groups[2].Value.Trim()) : null;
    }

    /// <summary>Brings the index-th heading, as Headings counts them, to the top with the caret on it.</summary>
    public void ScrollToHeading(int index)
    {
        var lines = HeadingLines(Paragraphs.Select(TextOf).ToList(), TimeColumn, false).Select(h => h.Index).ToList();
        if (index < 0 || index >= lines.Count || Paragraphs.ElementAtOrDefault(lines[index]) is not { } p) return;
        CaretPosition = p.ContentStart;
        ScrollToVerticalOffset(VerticalOffset + p.ContentStart.GetCharacterRect(LogicalDirection.Forward).Top - 8);
    }

    /// <summary>
    /// Enter on a tick-box line: the words after the caret move to a new tick box below; on an
    /// empty tick box the box goes, which ends the list. False for any other line.
    /// </summary>
    public bool HandleEnter()
    {
        if (CaretPosition.Paragraph is not { } p || TickBox.Match(TextOf(p)) is not { Success: true } m) return false;
        BeginChange();
        try
        {
            if (m.Groups[3].Value.Trim().Length == 0) { SetLine(p, ""); return true; }
            var text = TextOf(p);
            var cut = Math.Max(OffsetOf(p, CaretPosition), text.Length - m.Groups[3].Length);
            var box = m.Groups[1].Value + "- [ ] " + (DatedTasks ? DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "  " : "");
            var next = new Paragraph();
            Document.Blocks.InsertAfter(p, next);
            SetLine(p, text[..cut].TrimEnd());
            SetLine(next, box + text[cut..].TrimStart());
            CaretPosition = PositionAt(next, box.Length);
            return true;
        }
        finally { EndChange(); }
    }

    /// <summary>Wraps the selection in `**…**`, as one undo step.</summary>
    public void FormatBold() => Rewrite((text, from, to) => text[..from] + "**" + text[from..to] + "**" + text[to..]);

    /// <summary>Makes the selected line a heading of this level, keeping its time, as one undo step.</summary>
    public void FormatHeading(int level) => Rewrite((text, _, _) =>
    {
        var stamp = Stamp.Match(text).Value;
        var rest = text[stamp.Length..];
        return stamp + new string('#', level) + " " + (HeadingLine.Match(rest) is { Success: true } h ? h.Groups[2].Value : rest);
    });

    // Applies a change to the selection's line as one undo unit, styled inside it.
    private void Rewrite(Func<string, int, int, string> change)
    {
        if (Selection.Start.Paragraph is not { } p) return;
        var text = TextOf(p);
        var from = OffsetOf(p, Selection.Start);
        var to = Selection.End.Paragraph == p ? OffsetOf(p, Selection.End) : text.Length;
        BeginChange();
        try
        {
            SetLine(p, change(text, from, to));
            CaretPosition = p.ContentEnd;
        }
        finally { EndChange(); }
    }

    /// <summary>
    /// Saves a picture as a PNG in the notes folder's images/ and gives its path relative to the
    /// note (`../images/…` from a day in Daily/); null when it cannot be written.
    /// </summary>
    public string? SavePicture(BitmapSource picture)
    {
        if (NoteFile.Length == 0) return null;
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(NoteFile))!;
            // A day's note sits one down from the notes folder, in Daily/.
            var root = Path.GetFileName(folder) == "Daily" ? Path.GetDirectoryName(folder)! : folder;
            var images = Directory.CreateDirectory(Path.Combine(root, "images")).FullName;
            var file = Path.Combine(images, $"picture-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(picture));
            using (var stream = File.Create(file)) png.Save(stream);
            return Path.GetRelativePath(folder, file).Replace('\\', '/');
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not save the picture", ex);
            return null;
        }
    }

    /// <summary>A `![picture](path)` line for each picture, at the caret, each shown.</summary>
    public void InsertPictureLines(IEnumerable<string> paths)
    {
        BeginChange();
        try
        {
            var p = CaretPosition.Paragraph;
            foreach (var path in paths)
            {
                var line = $"![picture]({path})";
                if (p != null && TextOf(p).Length == 0) { SetLine(p, line); continue; }
                var next = new Paragraph();
                if (p == null) Document.Blocks.Add(next); else Document.Blocks.InsertAfter(p, next);
                SetLine(next, line);
                p = next;
            }
            if (p != null) CaretPosition = p.ContentEnd;
        }
        finally { EndChange(); }
    }

    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetData(DataFormats.Bitmap) is BitmapSource picture)
        {
            e.CancelCommand();
            if (SavePicture(picture) is { } path) InsertPictureLines([path]);
        }
        // Only plain text comes in, so every pasted line stays a line of Markdown.
        else if (e.DataObject.GetDataPresent(DataFormats.UnicodeText)) e.FormatToApply = DataFormats.UnicodeText;
        else e.CancelCommand();
    }

    /// <summary>Styles every line again, after a change of the time settings or of the text.</summary>
    public void RestyleAll()
    {
        _styling = true;
        try { foreach (var p in Paragraphs.ToList()) Restyle(p); }
        finally { _styling = false; }
    }

    private void SetLine(Paragraph p, string text)
    {
        p.Inlines.Clear();
        if (text.Length > 0) p.Inlines.Add(new Run(text));
        Restyle(p);
    }

    // A line's runs: the entry time apart when it is shown as one, and the picture it names.
    // Runs are only rebuilt when they no longer fit, so typing keeps its caret and undo steps.
    private void Restyle(Paragraph p)
    {
        var text = TextOf(p);
        var stamp = TimeColumn ? Stamp.Match(text).Length : 0;
        string[] parts = text.Length == 0 ? [] : stamp > 0 && stamp < text.Length ? [text[..stamp], text[stamp..]] : [text];
        var picture = PictureLine.Match(text) is { Success: true } m && NoteFile.Length > 0
            && Path.Combine(Path.GetDirectoryName(Path.GetFullPath(NoteFile))!, m.Groups[1].Value) is var file && File.Exists(file)
            ? Path.GetFullPath(file) : null;
        var inlines = p.Inlines.ToList();
        var fits = inlines.Count == parts.Length + (picture != null ? 1 : 0)
            && inlines.Take(parts.Length).Select(i => (i as Run)?.Text).SequenceEqual(parts)
            && (picture == null || inlines[^1] is InlineUIContainer { Tag: string shown } && shown == picture);
        if (!fits)
        {
            int? caret = CaretPosition.Paragraph == p ? OffsetOf(p, CaretPosition) : null;
            p.Inlines.Clear();
            foreach (var part in parts) p.Inlines.Add(new Run(part));
            if (picture != null && Picture(picture) is { } image) p.Inlines.Add(new InlineUIContainer(image) { Tag = picture });
            if (caret is { } at) CaretPosition = PositionAt(p, at);
        }

        var soft = MarkdownRenderer.Res("InkSoftBrush");
        if (parts.Length == 2 && p.Inlines.FirstInline is Run time)
        {
            Set(time, TextElement.ForegroundProperty, HideTimes ? Brushes.Transparent : soft);
            Set(time, TextElement.FontSizeProperty, HideTimes ? 1.0 : null);
        }
        foreach (var run in p.Inlines.OfType<Run>().Skip(parts.Length == 2 ? 1 : 0))
        {
            Set(run, TextElement.ForegroundProperty, null);
            Set(run, TextElement.FontSizeProperty, null);
        }
        var heading = Heading(text, TimeColumn);
        var done = TickBox.Match(text) is { Success: true } box && box.Groups[2].Value != " ";
        Set(p, Block.MarginProperty, new Thickness(0, heading != null ? 10 : 0, 0, heading != null ? 4 : 0));
        Set(p, TextElement.FontFamilyProperty, heading != null ? MarkdownRenderer.Pixel : null);
        Set(p, TextElement.FontSizeProperty, heading is { } h ? (double)MarkdownRenderer.HeadingSize(h.Level) : null);
        Set(p, TextElement.FontWeightProperty, heading != null ? FontWeights.SemiBold : null);
        Set(p, Block.LineHeightProperty, heading != null ? double.NaN : null);
        Set(p, TextElement.ForegroundProperty, done ? soft : null);
        Set(p, Paragraph.TextDecorationsProperty, done ? TextDecorations.Strikethrough : null);
    }

    // Sets a property only when it differs, so an unchanged line adds nothing to the undo history.
    private static void Set(DependencyObject element, DependencyProperty property, object? value)
    {
        var local = element.ReadLocalValue(property);
        if (value == null) { if (local != DependencyProperty.UnsetValue) element.ClearValue(property); }
        else if (!Equals(local, value)) element.SetValue(property, value);
    }

    private static Image? Picture(string file)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad; // the file is not held open
            bitmap.UriSource = new Uri(file);
            bitmap.EndInit();
            return new Image { Source = bitmap, MaxWidth = 480, Stretch = Stretch.Uniform };
        }
        catch (Exception)
        {
            // A missing, locked or broken picture shows as its line only.
            return null;
        }
    }

    private static string TextOf(Paragraph p) => string.Concat(p.Inlines.OfType<Run>().Select(r => r.Text));

    private static WrittenLine Written(Paragraph p, int index) => new(index, TextOf(p),
        p.ContentStart.GetCharacterRect(LogicalDirection.Forward), p.ContentEnd.GetCharacterRect(LogicalDirection.Backward));

    private static int OffsetOf(Paragraph p, TextPointer at) => new TextRange(p.ContentStart, at).Text.Length;

    // The position after so many characters of the line's text.
    private static TextPointer PositionAt(Paragraph p, int offset)
    {
        foreach (var run in p.Inlines.OfType<Run>())
        {
            if (offset <= run.Text.Length) return run.ContentStart.GetPositionAtOffset(offset)!;
            offset -= run.Text.Length;
        }
        return p.ContentEnd;
    }
}
