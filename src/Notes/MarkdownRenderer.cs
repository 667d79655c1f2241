/*
 * Turns markdown text into a WPF FlowDocument by parsing it with one shared Markdig pipeline and
 * walking the resulting syntax tree. Render resets the task counter, builds the document shell,
 * then hands each top-level block to AddBlock. AddBlock recurses through container blocks and
 * passes lists, tables and inline content to BuildList, BuildTable and AddInlines/AddInline. Each
 * Markdig inline becomes a Run, Span, Hyperlink or embedded CheckBox, and a check box click sends
 * the source line found by TaskLineOf to the constructor's callback. Links become live only when
 * SafeUri accepts them, and Open hands them to the shell; brushes and fonts are looked up in the
 * running Application's resources.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using Markdig;
using Markdig.Extensions;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

using DeskPals.App.Util;

namespace DeskPals.App.Notes;

/// <summary>
/// Renders a markdown note as an ink-drawn document: GitHub-flavoured markdown (pipe tables,
/// task lists, fenced code, strikethrough, autolinks) rendered into a FlowDocument that speaks
/// the palette — heading underlines, check boxes, violet quote bars, panel-tinted
/// code wells. Check boxes are clickable and report the source line they sit on, so the editor
/// can flip the markdown itself; task-list items suppress their bullets. Raw HTML in a note is
/// ignored (shown quietly, as text) rather than rendered.
/// </summary>
public sealed class MarkdownRenderer
{
    /// <summary>
    /// Static and built once, so every renderer parses with the same extension set; UseTaskLists is
    /// what produces the TaskList inlines that AddInline turns into check boxes.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseTaskLists()
        .UseEmphasisExtras()     // strikethrough (~~…~~), subscript, superscript marks
        .UseAutoLinks()          // bare https://… in prose become real links
        .DisableHtml()
        .Build();

    /// <summary>
    /// Receives the markdown line of a clicked check box; when it is null, check boxes are drawn
    /// but disabled.
    /// </summary>
    private readonly Action<int>? _toggleLine;


    public MarkdownRenderer(Action<int>? toggleLine = null)
    {
        _toggleLine = toggleLine;
    }

    /// <summary>Check boxes seen by the most recent Render call.</summary>
    public int TaskCount { get; private set; }

    /// <summary>
    /// Looked up on every call rather than cached, and cast to Brush, so the key must name a Brush
    /// resource in the current Application.
    /// </summary>
    internal static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    internal static FontFamily Pixel => (FontFamily)Application.Current.FindResource("PixelFont");
    private static FontFamily Body => (FontFamily)Application.Current.FindResource("BodyFont");


    /// <summary>
    /// Worked values: level 1 gives 28, 2 gives 22, 3 gives 18, and levels 4 to 6 all fall to 16,
    /// the same size as body text.
    /// </summary>
    internal static int HeadingSize(int level) => level switch { 1 => 28, 2 => 22, 3 => 18, _ => 16 };

    public FlowDocument Render(string markdown)
    {
        // Reset first so TaskCount counts only this document's boxes; AddInline adds one per
        // TaskList it renders.
        TaskCount = 0;
        var doc = new FlowDocument
        {
            FontFamily = Body,
            FontSize = 16,
            Foreground = Res("InkBrush"),
            PagePadding = new Thickness(4, 4, 14, 4),
            Background = Brushes.Transparent,
            LineHeight = 23,
            TextAlignment = TextAlignment.Left,
        };

        // A null note is parsed as the empty string and yields a document with no blocks.
        foreach (var block in Markdown.Parse(markdown ?? "", Pipeline))
            AddBlock(doc.Blocks, block);

        return doc;
    }


    /// <summary>
    /// Maps one Markdig block into the given collection. Case order matters because the first
    /// matching case wins: headings and code blocks are also leaf blocks, and lists, quotes and
    /// tables are also containers, so the specific cases sit above the ContainerBlock and LeafBlock
    /// fallbacks. A block that matches no case adds nothing.
    /// </summary>
    private void AddBlock(BlockCollection into, Markdig.Syntax.Block block)
    {
        switch (block)
        {
            case HeadingBlock h:
            {
                int size = HeadingSize(h.Level);
                var para = new Paragraph
                {
                    FontFamily = Pixel,
                    FontSize = size,
                    FontWeight = FontWeights.SemiBold,
                    LineHeight = double.NaN,   // Pixelify drags lines — same fix as titles
                    Margin = new Thickness(0, h.Level == 1 ? 4 : 16, 0, 6),
                };
                TextOptions.SetTextFormattingMode(para, TextFormattingMode.Display);
                TextOptions.SetTextRenderingMode(para, TextRenderingMode.Aliased);
                AddInlines(para.Inlines, h.Inline);
                if (h.Level <= 2) para.BorderBrush = Res("InkBrush");
                // Only level 1 gets the thick bottom rule, 3 px with 4 px padding under the text.
                if (h.Level == 1)
                {
                    para.BorderThickness = new Thickness(0, 0, 0, 3);
                    para.Padding = new Thickness(0, 0, 0, 4);
                }
                into.Add(para);
                break;
            }

            case ParagraphBlock p:
            {
                var para = new Paragraph { Margin = new Thickness(0, 0, 0, 10) };
                AddInlines(para.Inlines, p.Inline);
                into.Add(para);
                break;
            }

            case ListBlock list:
                into.Add(BuildList(list));
                break;

            case QuoteBlock quote:
            {
                var section = new Section
                {
                    Margin = new Thickness(0, 4, 0, 10),
                    Padding = new Thickness(14, 4, 10, 4),
                    BorderBrush = Res("LilacBrush"),
                    BorderThickness = new Thickness(5, 0, 0, 0),
                    Background = Res("PanelBrush"),
                };
                // Children recurse into the section, so a quote inside a quote nests another
                // tinted section with its own left bar.
                foreach (var child in quote)
                    AddBlock(section.Blocks, child);
                into.Add(section);
                break;
            }

            case CodeBlock code:
            {
                // Lines.Lines is the group's backing array and can hold unused slots past Count,
                // so Take(Count) keeps only real lines before joining them with newlines.
                var para = new Paragraph(new Run(string.Join("\n",
                    code.Lines.Lines.Take(code.Lines.Count).Select(l => l.ToString()))))
                {
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 14,
                    Background = Res("PanelBrush"),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 4, 0, 10),
                    LineHeight = double.NaN,
                };
                into.Add(para);
                break;
            }

            case ThematicBreakBlock:
            {
                var rule = new Border
                {
                    Height = 3,
                    Background = Res("InkBrush"),
                    Margin = new Thickness(0, 10, 0, 10),
                };
                // A Border is a UI element, not a flow block, so it must be wrapped in a
                // BlockUIContainer to sit in the document.
                into.Add(new BlockUIContainer(rule));
                break;
            }

            case Markdig.Extensions.Tables.Table table:
                into.Add(BuildTable(table));
                break;

            case HtmlBlock html:
                // Raw HTML is never executed; show it quietly as the text it contains.
                into.Add(new Paragraph(new Run(string.Join("\n",
                    html.Lines.Lines.Take(html.Lines.Count).Select(l => l.ToString()))))
                { Foreground = Res("InkSoftBrush"), Margin = new Thickness(0, 0, 0, 10) });
                break;

            // Any other container is flattened: its children go straight into the current
            // collection with no wrapper of their own.
            case ContainerBlock container:
                foreach (var child in container) AddBlock(into, child);
                break;

            // Leaf blocks with inline content become plain paragraphs; one whose Inline is null
            // matches no case and is dropped.
            case LeafBlock leaf when leaf.Inline != null:
            {
                var para = new Paragraph { Margin = new Thickness(0, 0, 0, 10) };
                AddInlines(para.Inlines, leaf.Inline);
                into.Add(para);
                break;
            }
        }
    }


    /// <summary>
    /// Builds one WPF List per Markdig list. Nested lists come back through AddBlock, which calls
    /// this method again for the inner list.
    /// </summary>
    private List BuildList(ListBlock list)
    {
        // One task item is enough to switch the whole list to no markers and no left padding; only
        // the first paragraph of each item is checked for a TaskList.
        bool tasks = list.OfType<ListItemBlock>().Any(i => i
            .OfType<ParagraphBlock>().FirstOrDefault()?.Inline?.Descendants<TaskList>().Any() == true);

        var ui = new List
        {
            MarkerStyle = tasks ? TextMarkerStyle.None
                        : list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
            MarkerOffset = 8,
            Padding = new Thickness(tasks ? 0 : 26, 0, 0, 0),
            Margin = new Thickness(0, 0, 0, 8),
        };

        foreach (var item in list.OfType<ListItemBlock>())
        {
            var li = new ListItem { Margin = new Thickness(0, 0, 0, 2) };
            foreach (var child in item)
                AddBlock(li.Blocks, child);

            // A task item without a proper checkbox inline (hand-built lists) keeps a bullet.
            if (tasks && li.Blocks.FirstBlock is Paragraph ip && !HasCheckBox(ip))
                ip.Inlines.InsertBefore(ip.Inlines.FirstInline,
                    new Run("•  ") { Foreground = Res("InkSoftBrush") });

            ui.ListItems.Add(li);
        }

        return ui;
    }


    /// <summary>
    /// Only AddInline's TaskList case creates an InlineUIContainer here, so a paragraph starting
    /// with one is taken to start with a check box.
    /// </summary>
    private static bool HasCheckBox(Paragraph p) => p.Inlines.FirstInline is InlineUIContainer;


    /// <summary>
    /// The table draws its top and left edges and each cell its right and bottom edges; with
    /// CellSpacing 0 these meet as a single 2 px grid.
    /// </summary>
    private System.Windows.Documents.Block BuildTable(Markdig.Extensions.Tables.Table table)
    {
        var grid = new System.Windows.Documents.Table
        {
            Margin = new Thickness(0, 4, 0, 12),
            BorderBrush = Res("InkBrush"),
            BorderThickness = new Thickness(2, 2, 0, 0),
            CellSpacing = 0,
        };

        // Columns come from the table's column definitions; a row with fewer cells leaves its
        // trailing columns empty.
        int columns = table.ColumnDefinitions.Count;
        for (int c = 0; c < columns; c++) grid.Columns.Add(new TableColumn());

        var body = new TableRowGroup();
        foreach (var row in table.OfType<Markdig.Extensions.Tables.TableRow>())
        {
            var tr = new TableRow();
            if (row.IsHeader) tr.Background = Res("BlueBrush");

            foreach (var cell in row.OfType<Markdig.Extensions.Tables.TableCell>())
            {
                var td = new TableCell
                {
                    FontWeight = row.IsHeader ? FontWeights.SemiBold : FontWeights.Normal,
                    BorderBrush = Res("InkBrush"),
                    BorderThickness = new Thickness(0, 0, 2, 2),
                    Padding = new Thickness(8, 4, 8, 4),
                };
                foreach (var child in cell)
                    AddBlock(td.Blocks, child);
                // Paragraphs from AddBlock carry a 10 px bottom margin; clearing it on the cell's
                // direct paragraphs keeps rows tight.
                foreach (var p in td.Blocks.OfType<Paragraph>())
                    p.Margin = new Thickness(0);
                tr.Cells.Add(td);
            }

            body.Rows.Add(tr);
        }

        grid.RowGroups.Add(body);
        return grid;
    }


    /// <summary>
    /// Markdig links inline children as siblings, so this walks FirstChild then NextSibling until
    /// null, in document order.
    /// </summary>
    private void AddInlines(InlineCollection into, ContainerInline? container)
    {
        if (container == null) return;
        for (var child = container.FirstChild; child != null; child = child.NextSibling)
            AddInline(into, child);
    }


    private void AddInline(InlineCollection into, Markdig.Syntax.Inlines.Inline inline)
    {
        switch (inline)
        {
            case LiteralInline lit:
                // Content is a slice of the source text; ToString copies out just the slice's
                // characters.
                into.Add(new Run(lit.Content.ToString()));
                break;

            case LineBreakInline:
                into.Add(new LineBreak());
                break;

            case TaskList task:
            {
                TaskCount++;
                var box = new CheckBox
                {
                    IsChecked = task.Checked,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Computed once when the box is built and captured by the click handler, so every
                // click reports the same line.
                int line = TaskLineOf(task);
                if (_toggleLine != null)
                    box.Click += (_, _) => _toggleLine(line);
                else
                    box.IsEnabled = false;
                into.Add(new InlineUIContainer(box) { BaselineAlignment = BaselineAlignment.Center });
                break;
            }

            case CodeInline code:
                into.Add(new Run(code.Content)
                {
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 14.5,
                    Background = Res("PanelBrush"),
                });
                break;

            case EmphasisInline em:
            {
                var span = new Span();
                // Any span delimited by '~' is struck through; spans using other delimiters fall
                // through both branches and stay unstyled.
                if (em.DelimiterChar == '~')
                {
                    span.TextDecorations = TextDecorations.Strikethrough;
                }
                else if (em.DelimiterChar is '*' or '_')
                {
                    // Worked counts: "*a*" gives 1 (italic), "**a**" gives 2 (bold), "***a***"
                    // gives 3 (bold and italic).
                    if (em.DelimiterCount >= 2) span.FontWeight = FontWeights.Bold;
                    if (em.DelimiterCount is 1 or 3) span.FontStyle = FontStyles.Italic;
                }
                AddInlines(span.Inlines, em);
                into.Add(span);
                break;
            }

            case LinkInline link when link.IsImage:
            {
                // Images are not loaded; the alt text is gathered from the literal children, and
                // the URL is shown instead when there is none.
                string alt = string.Concat(link.Descendants<LiteralInline>()
                    .Select(l => l.Content.ToString()));
                into.Add(new Run($"[image: {(alt.Length > 0 ? alt : link.Url)}]")
                { Foreground = Res("InkSoftBrush"), FontStyle = FontStyles.Italic });
                break;
            }

            case LinkInline link:
            {
                var uri = SafeUri(link.Url);
                if (uri != null)
                {
                    var hyper = new Hyperlink { NavigateUri = uri, ToolTip = uri.ToString(),
                        Foreground = Res("InkSoftBrush") };
                    hyper.RequestNavigate += (_, e) => { Open(e.Uri); e.Handled = true; };
                    AddInlines(hyper.Inlines, link);
                    into.Add(hyper);
                }
                else
                {
                    // The link's child inlines go straight into the outer collection, so the words
                    // still show but do nothing when clicked.
                    AddInlines(into, link); // unsafe / empty URL → keep the text, not a live link
                }
                break;
            }

            case AutolinkInline auto:
            {
                var uri = SafeUri(auto.Url);
                if (uri != null)
                {
                    // Shows the raw URL text as the link's content; unlike LinkInline, no tooltip
                    // is set.
                    var hyper = new Hyperlink(new Run(auto.Url)) { NavigateUri = uri,
                        Foreground = Res("InkSoftBrush") };
                    hyper.RequestNavigate += (_, e) => { Open(e.Uri); e.Handled = true; };
                    into.Add(hyper);
                }
                else
                {
                    into.Add(new Run(auto.Url));
                }
                break;
            }

            case HtmlInline html:
                // The tag's text is added as a plain Run, so it reads as text instead of being
                // rendered.
                into.Add(new Run(html.Tag));
                break;

            // Any other container inline contributes only its children, flattened into the current
            // collection.
            case ContainerInline container:
                AddInlines(into, container);
                break;
        }
    }


    /// <summary>Tasks carry no line number; find the note line holding this checkbox.</summary>
    private static int TaskLineOf(TaskList task)
    {
        // Climbs to the root inline, whose ParentBlock is the paragraph holding the box; its
        // parent is the list item when there is one. The item's Line is preferred, then the
        // paragraph's, then 0 when neither is found.
        Markdig.Syntax.Inlines.Inline root = task;
        while (root.Parent != null) root = root.Parent;
        var leaf = (root as ContainerInline)?.ParentBlock;
        var item = leaf?.Parent as ListItemBlock;
        return item?.Line ?? leaf?.Line ?? 0;
    }


    /// <summary>Only http(s)/mailto links become live; everything else is inert text.</summary>
    private static Uri? SafeUri(string? url)
    {
        // Blank or whitespace-only URLs are rejected before any parsing.
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Relative forms fail here, for example a bare host name with no scheme.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        return uri.Scheme is "http" or "https" or "mailto" ? uri : null;
    }


    private static void Open(Uri uri)
    {
        try
        {
            // UseShellExecute lets the operating system choose the default browser or mail handler
            // for the URI.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so a link that cannot open never throws out of
            // the click handler.
            Log.Error("Could not open a link", ex);
        }
    }
}
