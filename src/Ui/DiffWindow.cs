/*
 * Compares two pasted texts and draws the result as rows of line number, left text, line number
 * and right text. Compare reads both boxes and the two ignore options, passes them to
 * TextDiff.Compare, and Show turns the returned DiffResult into the summary line and the grid
 * rows. In preview mode the constructor fills sample texts, tags controls for the preview, runs
 * one comparison and wraps the content, and it wires no handlers. Otherwise buttons, Ctrl+Enter
 * and the option boxes drive Compare, and the _shown flag limits re-comparison to a result that is
 * already on screen.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DeskPals.App.Pals;
using DeskPals.App.Previews;
using DeskPals.App.Util;

namespace DeskPals.App.Ui;

/// <summary>
/// Two boxes and a button: paste two versions of something, get the lines that moved.
/// </summary>
public partial class DiffWindow : PixelWindow
{
    public DiffWindow(bool preview = false)
    {
        InitializeComponent();
        IsPreview = preview;
        MaplePicture.Source = SpriteFactory.Get(PalCatalog.Get("Maple"))[Pose.Idle];
        if (preview)
        {
            BringAlong(new[] { "Maple" });
            LeftInput.Text = "Team meeting notes\nWe meet on Monday at 10:00.\nThe budget is 4,000.\nSam writes the report.\nBring your laptop.\nSee you there!";
            RightInput.Text = "Team meeting notes\nWe meet on Friday at 10:00.\nThe budget is 4,500.\nSam writes the report.\nBring your laptop and badge.\nLunch is provided.\nSee you there!";
            Preview.Means(LeftInput, "diff.text");
            Preview.Means(RightInput, "diff.text");
            Preview.Means(CompareButton, "diff.compare");
            Preview.Means(ResultScroll, "diff.compare");
            Preview.Means(SwapButton, "diff.tools");
            Preview.Means(ClearButton, "diff.tools");
            Preview.Means(IgnoreSpace, "diff.options");
            Preview.Means(IgnoreCase, "diff.options");
            Preview.Means(OnlyChanges, "diff.options");
            // Runs before the content is rewrapped, so Last and the result rows already hold the
            // sample comparison when the wrapper is built.
            Compare();
            var content = (UIElement)Content;
            // Detaches the element from the window first, because a WPF element can have only one
            // logical parent and Preview.Wrap places it inside a new one.
            Content = null;
            Content = Preview.Wrap(content, "diff", "Maple has compared two sample texts.");
            // Returning here skips every handler below, so a preview window stays static.
            return;
        }

        CompareButton.Click += (_, _) => Compare();
        SwapButton.Click += (_, _) =>
        {
            (LeftInput.Text, RightInput.Text) = (RightInput.Text, LeftInput.Text);
            // Swapping an empty or cleared pair redraws nothing; only a visible result is
            // refreshed.
            if (_shown) Compare();
        };
        ClearButton.Click += (_, _) => Clear();
        foreach (var box in new[] { IgnoreSpace, IgnoreCase, OnlyChanges })
        {
            // Toggling an option before the first comparison, or after Clear, changes nothing on
            // screen.
            box.Checked += (_, _) => { if (_shown) Compare(); };
            box.Unchecked += (_, _) => { if (_shown) Compare(); };
        }
        Loaded += (_, _) => LeftInput.Focus();
    }

    protected override NavTarget? NavCurrent => NavTarget.Diff;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+Enter falls through to the base
        // handler.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && !IsPreview)
        {
            Compare();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    static Brush Brush(string hex)
    {
        // Freezing makes each brush unmodifiable, so the static instances can be shared by every
        // row.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;
        brush.Freeze();
        return brush;
    }

    static readonly Brush RemovedRow = Brush("#FFE3EE"), RemovedMark = Brush("#FF9DB8");
    static readonly Brush AddedRow = Brush("#E2F7EA"), AddedMark = Brush("#8EDDA8");
    static readonly Brush ChangedRow = Brush("#FFF4CF"), NumberBack = Brush("#EEF2FF");
    static readonly FontFamily Mono = new("Consolas");

    void Clear()
    {
        LeftInput.Clear();
        RightInput.Clear();
        ResultRows.Children.Clear();
        // Resetting the flag stops option toggles and Swap from redrawing the emptied pane.
        _shown = false;
        Summary.Text = "Paste something on both sides, then press Find differences.";
        LeftInput.Focus();
    }

    /// <summary>The last comparison, kept for the preview and for tests.</summary>
    internal DiffResult Last { get; private set; } = new([], 0, 0, 0, false);

    bool _shown;

    public void Compare()
    {
        var result = TextDiff.Compare(LeftInput.Text, RightInput.Text,
            IgnoreSpace.IsChecked == true, IgnoreCase.IsChecked == true);
        Show(result, OnlyChanges.IsChecked == true);
    }

    /// <summary>Long documents stop being readable long before they stop being comparable.</summary>
    const int MaxRows = 3_000;

    void Show(DiffResult result, bool onlyChanges)
    {
        // Last is stored before the early returns, so a too-big or empty result is still recorded.
        Last = result;
        _shown = true;
        ResultRows.Children.Clear();
        ResultScroll.ScrollToTop();
        if (result.TooBig)
        {
            Summary.Text = "These two texts are too long and too different to compare here. Try a smaller piece of each.";
            return;
        }
        // Checks the raw box text, not the result, so whitespace-only input on both sides counts
        // as empty.
        if (string.IsNullOrWhiteSpace(LeftInput.Text) && string.IsNullOrWhiteSpace(RightInput.Text))
        {
            Summary.Text = "Both sides are empty. Paste something first.";
            return;
        }
        if (result.Identical)
        {
            Summary.Text = "No differences. The two texts match.";
            // With Only changes on and nothing changed, the pane stays empty under the summary;
            // with it off, every matching row is drawn.
            if (onlyChanges) return;
        }
        else
        {
            // For Changed 1, Added 2 and Removed 0 this reads "1 line changed, 2 lines added, 0
            // lines removed."
            Summary.Text = $"{Plural(result.Changed, "line")} changed, {Plural(result.Added, "line")} added, {Plural(result.Removed, "line")} removed.";
        }

        var shown = 0;
        // Marks a run of hidden matching rows, so one Gap goes in before the next visible row.
        // Same, Changed, Same, Same gives Gap, Changed, Gap.
        var collapsedSomething = false;
        foreach (var row in result.Rows)
        {
            if (onlyChanges && row.Kind == DiffKind.Same)
            {
                collapsedSomething = true;
                continue;
            }
            if (collapsedSomething)
            {
                ResultRows.Children.Add(Gap());
                collapsedSomething = false;
            }
            // The post-increment lets rows 0 to 2999 through; the 3001st visible row adds the
            // notice instead and stops. The flag was already cleared above, so no trailing Gap
            // follows the notice.
            if (shown++ >= MaxRows)
            {
                ResultRows.Children.Add(new TextBlock
                {
                    Text = $"Only the first {MaxRows} rows are shown.",
                    Style = (Style)FindResource("Soft"),
                    Margin = new Thickness(14, 8, 14, 8),
                });
                break;
            }
            ResultRows.Children.Add(Build(row));
        }
        if (collapsedSomething)
            ResultRows.Children.Add(Gap());
    }

    /// <summary>
    /// Zero takes the plural form, as in "0 lines".
    /// </summary>
    static string Plural(int n, string word) => n == 1 ? $"1 {word}" : $"{n} {word}s";

    static UIElement Gap() => new TextBlock
    {
        Text = "...  lines that match are hidden  ...",
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 4, 0, 4),
        Foreground = (Brush)Application.Current.FindResource("InkSoftBrush"),
        FontSize = 12,
    };

    /// <summary>
    /// One row: number, text, number, text. The changed bit stands out by colour, not by any
    /// marker character a piece of text could already contain.
    /// </summary>
    static UIElement Build(DiffRow row)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Changed rows are yellow on both sides. Removed rows are pink on the left and Added rows
        // green on the right. Same rows stay transparent.
        Brush leftBack = row.Kind == DiffKind.Removed ? RemovedRow : row.Kind == DiffKind.Changed ? ChangedRow : Brushes.Transparent;
        Brush rightBack = row.Kind == DiffKind.Added ? AddedRow : row.Kind == DiffKind.Changed ? ChangedRow : Brushes.Transparent;
        // The side that has no line takes the number-column shade, so an added or removed line
        // reads as missing on the other side.
        if (row.Kind == DiffKind.Added) leftBack = NumberBack;
        if (row.Kind == DiffKind.Removed) rightBack = NumberBack;

        Add(grid, 0, Number(row.LeftNo, NumberBack));
        // Marked parts on the left use the removed colour and on the right the added colour,
        // whatever the row kind.
        Add(grid, 1, Text(row.Left, leftBack, RemovedMark));
        Add(grid, 2, Number(row.RightNo, NumberBack));
        Add(grid, 3, Text(row.Right, rightBack, AddedMark));
        return grid;
    }

    static void Add(Grid grid, int column, UIElement element)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// A null number, for the side with no line, shows as blank text.
    /// </summary>
    static UIElement Number(int? n, Brush back) => new Border
    {
        Background = back,
        BorderBrush = (Brush)Application.Current.FindResource("InkSoftBrush"),
        BorderThickness = new Thickness(0, 0, 0, 0),
        Child = new TextBlock
        {
            Text = n?.ToString() ?? "",
            FontFamily = Mono,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(4, 2, 8, 2),
            Foreground = (Brush)Application.Current.FindResource("InkSoftBrush"),
        },
    };

    static UIElement Text(IReadOnlyList<DiffPart> parts, Brush back, Brush mark)
    {
        var text = new TextBlock
        {
            FontFamily = Mono,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 2, 8, 2),
            Foreground = (Brush)Application.Current.FindResource("InkBrush"),
        };
        foreach (var part in parts)
        {
            // Each part becomes its own Run. Unmarked parts get no background, so the row colour
            // from the Border shows through.
            text.Inlines.Add(new System.Windows.Documents.Run(part.Text)
            {
                Background = part.Mark ? mark : null,
            });
        }
        return new Border { Background = back, Child = text };
    }
}
