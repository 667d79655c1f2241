using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using DeskPals.App.Memories;

namespace DeskPals.App.Ui;

/// <summary>
/// Putting a picture on the page, or changing one that is already there. The centre panel is a copy
/// of what the card will show, in the same proportions, with the same size, tape and heading, so nothing
/// here is a surprise later. With a picture you can also move, zoom, flip and turn it: select it first,
/// then drag, turn or scroll, and the dark part is what gets cut.
/// </summary>
internal sealed class MemoryDialog : Window
{
    // The picture box, in the card's proportions.
    private const double Frame = 480d;
    /// <summary>
    /// 480 by 504: the picture box's proportions, on the card and in the baked file.
    /// </summary>
    private const double FrameH = 504d;

    private readonly MemoryStore _store;
    private readonly Memory? _existing;

    // The boxes in the middle of the card, all inside one layer the size of the picture box, so the dark
    // mask, the guide and the handles always line up however the photo has been moved.
    private readonly Image _image;
    private readonly ScaleTransform _scale;
    private readonly RotateTransform _rotate;
    private readonly TranslateTransform _move;
    /// <summary>
    /// A transparent brush, unlike none, takes hits, so the whole box picks up presses and the
    /// wheel.
    /// </summary>
    private readonly Grid _layer = new() { Width = Frame, Height = FrameH, Background = Brushes.Transparent };
    private readonly Canvas _handles = new() { Width = Frame, Height = FrameH, Visibility = Visibility.Collapsed };
    private readonly Canvas _grid = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private readonly Path _mask = new()
    {
        Fill = new SolidColorBrush(Color.FromArgb(176, 0, 0, 0)),
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed
    };
    private readonly Border _frameLine = new()
    {
        BorderBrush = MemoriesWindow.Hex("#8B78E6"),
        BorderThickness = new Thickness(2),
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed
    };
    private readonly Border _moveBadge = new()
    {
        Width = 46, Height = 46, CornerRadius = new CornerRadius(23),
        Background = new SolidColorBrush(Color.FromArgb(224, 255, 255, 255)),
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly Border _toolbar = new() { Visibility = Visibility.Collapsed };
    private readonly Border _hint = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly TextBlock _readout = new()
    {
        FontFamily = MemoriesWindow.Font("BodyFont"),
        FontWeight = FontWeights.Bold,
        FontSize = 15,
        Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center
    };
    /// <summary>
    /// Hidden rather than collapsed, so the zoom row keeps its size when nothing is selected. The
    /// minimum is replaced by _fit once a picture is loaded.
    /// </summary>
    private readonly Slider _zoomSlider = new()
    {
        Minimum = 1,
        Maximum = 4,
        Width = 260,
        Visibility = Visibility.Hidden,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(12, 0, 0, 0)
    };
    private readonly DateTime _date;
    private readonly string _note;
    private readonly string _originalHeading;
    private readonly bool _video;
    private readonly TextBox _heading;
    private readonly Button _done;
    private readonly Button _folderButton;
    private readonly List<Border> _sizes = new();
    private readonly List<Border> _tapes = new();
    private readonly Grid _pictureHost;
    private readonly Grid _pictureArea;
    private Border? _deleteButton;
    private readonly Grid _cardHost;
    private List<UIElement> _tapePieces = new();

    private const String MoveIcon = "M12,2 L9,5 M12,2 L15,5 M12,2 V22 M12,22 L9,19 M12,22 L15,19 M2,12 L5,9 M2,12 L5,15 M2,12 H22 M22,12 L19,9 M22,12 L19,15";
    private const String FlipHIcon = "M12,3 V21 M9,7 L3,18 H9 Z M15,7 L21,18 H15 Z";
    private const String FlipVIcon = "M3,12 H21 M7,9 L18,3 V9 Z M7,15 L18,21 V15 Z";
    private const String TurnIcon = "M20,12 A8,8 0 1 1 16,5 M16,1.5 V6 H20.5";
    private const String ResetIcon = "M4,12 A8,8 0 1 0 8,5 M8,1.5 V6 H3.5";
    private const String TrashIcon = "M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,21 H17 L18,7 M10,11 V17 M14,11 V17";

    private String _folder;
    private Int32 _size;
    private Int32 _tape;

    private Double _zoom = 1d;
    private Double _angle;
    private Double _imageW = Frame;
    private Double _imageH = FrameH;
    private Double _fit = 1d;
    private Boolean _pictureTouched;
    private Boolean _pictureEdited;
    private Boolean _letterbox;
    private Boolean _flipH;
    private Boolean _flipV;
    private Boolean _selected;
    private Boolean _dirty;

    public String Heading => _heading.Text.Trim();
    public String Note => _note;
    public String Folder => _folder;
    public Int32 Size => _size;
    public Int32 Tape => _tape;
    public DateTime Date => _date;
    public Boolean Removed { get; private set; }

    /// <summary>What the picture looked like, here to be baked when the memory is put up.</summary>
    public BitmapSource? EditedPicture { get; private set; }

    /// <summary>The settings of that picture, so it can be taken apart and changed later.</summary>
    public PictureEdit? EditState
        => !_pictureEdited ? null : new PictureEdit
        {
            Zoom = _zoom, Angle = _angle, FlipH = _flipH, FlipV = _flipV,
            MoveX = _move.X / Frame, MoveY = _move.Y / Frame, Letterbox = _letterbox
        };
    public Boolean RestoreOriginal { get; private set; }

    /// <summary>A plain text box in the page's font.</summary>
    internal static TextBox Box(String text) => new()
    {
        Text = text,
        FontFamily = MemoriesWindow.Font("BodyFont"),
        FontSize = 15,
        Padding = new Thickness(8, 5, 8, 5),
        Background = Brushes.White,
        BorderBrush = MemoriesWindow.Hex("#3B2A55"),
        BorderThickness = new Thickness(3),
        Foreground = MemoriesWindow.Hex("#3B2A55")
    };

    /// <summary>A sticker box with a sticker edge: just a thin bar underneath, not a box.</summary>
    private static ControlTemplate BareBox()
    {
        FrameworkElementFactory bar = new(typeof(Border));
        bar.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bar.SetValue(Border.BorderBrushProperty, MemoriesWindow.Hex("#C9BDF2"));
        bar.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 2));
        FrameworkElementFactory host = new(typeof(ScrollViewer)) { Name = "PART_ContentHost" };
        bar.AppendChild(host);
        return new ControlTemplate(typeof(TextBox)) { VisualTree = bar };
    }

    /// <summary>The label above the sizes and above the tapes.</summary>
    private static TextBlock Label(String text) => new()
    {
        Text = text,
        FontFamily = MemoriesWindow.Font("BodyFont"),
        FontWeight = FontWeights.Bold,
        FontSize = 15,
        Foreground = Brushes.White,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 12, 0)
    };

    /// <summary>One of the small drawn icons of the editing toolbar.</summary>
    private static FrameworkElement Glyph(String data, Brush stroke, Double size = 24d)
    {
        Path path = new()
        {
            Data = Geometry.Parse(data),
            Stroke = stroke,
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Fill = Brushes.Transparent
        };
        Canvas canvas = new() { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        return new Viewbox { Width = size, Height = size, Child = canvas, IsHitTestVisible = false };
    }

    /// <summary>
    /// Builds the dialog. With an existing memory its picture is its original and its edit settings are
    /// picked up, so changing one does not redo anything; with a new one it is the file the visitor dropped.
    /// </summary>
    public MemoryDialog(MemoryStore store, String? source, Memory? existing, String? folder)
    {
        _store = store;
        _existing = existing;

        Title = existing == null ? "New memory" : "Change this memory";
        // WPF accepts AllowsTransparency only together with WindowStyle.None.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromArgb(0xf2, 0x07, 0x07, 0x0b));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/DeskPals.ico"));

        _originalHeading = existing?.Heading
                           ?? (source == null ? "" : System.IO.Path.GetFileNameWithoutExtension(source)!.Replace('_', ' ').Replace('-', ' '));
        _date = existing?.Date
                ?? (source != null && System.IO.File.Exists(source) ? System.IO.File.GetLastWriteTime(source).Date : DateTime.Today);
        _note = existing?.Note ?? "";
        _folder = existing?.Category ?? folder ?? "Fun";
        _size = existing?.Size ?? 1;
        _tape = existing?.Tape ?? 2;
        _video = existing?.Video ?? (source != null && MemoryStore.IsVideo(source));

        _pictureHost = new Grid
        {
            Width = Frame,
            Height = FrameH,
            Background = MemoriesWindow.Hex("#1b1245"),
            ClipToBounds = true
        };
        _pictureArea = new Grid { Width = Frame, Height = FrameH };

        _image = new Image
        {
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5)
        };

        // Zoom and flip, turn, and move, applied in that order.
        _scale = new ScaleTransform(1, 1);
        _rotate = new RotateTransform(0);
        _move = new TranslateTransform(0, 0);

        if (_video)
        {
            // A video is not edited here, so it only gets a label.
            _pictureHost.Children.Add(new TextBlock
            {
                Text = "VIDEO",
                FontFamily = MemoriesWindow.Font("PixelFont"), FontSize = 24, Foreground = MemoriesWindow.Hex("#ffcc4d"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
        }
        else
        {
            BitmapSource? picture = existing != null ? store.LoadOriginal(existing, 1200) : null;
            if (picture is null && source != null)
            {
                try
                {
                    BitmapImage fresh = new();
                    fresh.BeginInit();
                    // OnLoad reads the whole file during EndInit, and Freeze lets the bitmap be
                    // shared. If it fails, the picture stays null and the box keeps its 480x504
                    // default.
                    fresh.CacheOption = BitmapCacheOption.OnLoad;
                    fresh.DecodePixelWidth = 1200;
                    fresh.UriSource = new Uri(source);
                    fresh.EndInit();
                    fresh.Freeze();
                    picture = fresh;
                }
                catch { }
            }

            // The picture keeps its own shape and is sized to cover the frame: a wide one is as high as
            // the frame, a tall one as wide.
            if (picture is not null)
            {
                // Max(1, ...) keeps a zero-height picture from dividing by zero. 480/504 is about
                // 0.952. A 1200x800 picture (1.5) becomes 756x504; an 800x1200 one becomes
                // 480x720.
                Double aspect = (Double)picture.PixelWidth / Math.Max(1, picture.PixelHeight);
                if (aspect > Frame / FrameH)
                {
                    _imageH = FrameH;
                    _imageW = FrameH * aspect;
                }
                else
                {
                    _imageW = Frame;
                    _imageH = Frame / aspect;
                }
            }
            _image.Source = picture;
            _image.Width = _imageW;
            _image.Height = _imageH;
            // Because the picture covers the frame, one of these ratios is 1. _fit is the other
            // one, the zoom at which the whole picture fits inside. For 756x504 that is 480/756,
            // about 0.635.
            _fit = Math.Min(1, Math.Min(Frame / _imageW, FrameH / _imageH));
            _zoomSlider.Minimum = _fit;
            // This cream shows in the gaps of a letterboxed picture and is baked along with it.
            _pictureHost.Background = MemoriesWindow.Hex("#fffdf6");

            _image.RenderTransform = new TransformGroup
            {
                Children = { _scale, _rotate, _move }
            };
            _pictureHost.Children.Add(_image);

            // A picture that was edited before comes back cropped and turned the way it was left.
            PictureEdit? edit = existing?.Edit;
            if (edit != null)
            {
                _zoom = edit.Zoom;
                _angle = edit.Angle;
                _flipH = edit.FlipH;
                _flipV = edit.FlipV;
                _letterbox = edit.Letterbox;
                // Both moves are stored as fractions of the frame width, Y included, matching
                // EditState; a move of 48 is kept as 0.1.
                _move.X = edit.MoveX * Frame;
                _move.Y = edit.MoveY * Frame;
                _scale.ScaleX = _zoom * (_flipH ? -1 : 1);
                _scale.ScaleY = _zoom * (_flipV ? -1 : 1);
                _rotate.Angle = _angle;
                _pictureEdited = true;
                // Kept at or above _fit, the slider's minimum.
                _zoomSlider.Value = Math.Max(_zoomSlider.Minimum, _zoom);
            }
        }

        // The heading: handwritten, centred, only a line under it, so it is the caption under the picture.
        _heading = new TextBox
        {
            Text = _originalHeading,
            FontFamily = MemoriesWindow.Hand,
            FontWeight = FontWeights.Bold,
            FontSize = 33.76,
            Foreground = MemoriesWindow.Hex("#2a2438"),
            CaretBrush = MemoriesWindow.Hex("#6a4fd0"),
            Background = Brushes.Transparent,
            TextAlignment = TextAlignment.Center,
            MaxLength = 60,
            Padding = new Thickness(2, 2, 2, 1),
            Template = BareBox(),
            Width = Frame,
            ToolTip = "Click here to write the heading"
        };
        _heading.TextChanged += (_, _) =>
        {
            // Once set, this stays set, even if the heading is typed back to how it began.
            if (_heading.Text != _originalHeading) _dirty = true;
            UpdateDone();
        };

        StackPanel caption = new() { Width = Frame, Margin = new Thickness(0, 14, 0, 4) };
        caption.Children.Add(_heading);
        // The date under the heading.
        caption.Children.Add(new TextBlock
        {
            Text = _date.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant(),
            FontFamily = MemoriesWindow.Hand, FontWeight = FontWeights.Bold, FontSize = 24.08,
            Foreground = MemoriesWindow.Hex("#1a1a1a"), TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        });

        _pictureArea.Children.Add(_pictureHost);
        if (!_video)
        {
            BuildLayer();
            _pictureArea.Children.Add(_layer);
        }

        Border card = new()
        {
            Background = MemoriesWindow.Hex("#f4f3ee"),
            Padding = new Thickness(14, 14, 14, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.5, BlurRadius = 18, ShadowDepth = 4 }
        };
        StackPanel framing = new();
        framing.Children.Add(_pictureArea);
        framing.Children.Add(caption);
        card.Child = framing;

        // Same cross as every other box on the page, so this one closes the same way.
        Border cross = new()
        {
            Width = 48, Height = 48, Background = MemoriesWindow.Hex("#2e2e36"),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(22, 0, 0, 0),
            ToolTip = "Close without saving"
        };
        cross.Child = new TextBlock
        {
            Text = "X", FontFamily = MemoriesWindow.Font("PixelFont"), FontSize = 20, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        cross.MouseEnter += (_, _) => cross.Background = MemoriesWindow.Hex("#E04F5A");
        cross.MouseLeave += (_, _) => cross.Background = MemoriesWindow.Hex("#2e2e36");
        cross.MouseLeftButtonUp += (_, _) => { DialogResult = false; };
        AutomationProperties.SetName(cross, "Close");

        // The card and the column of buttons beside it, centred together.
        Grid cardRow = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(70, 0, 0, 0)
        };
        cardRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cardRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _cardHost = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        _cardHost.Children.Add(card);
        cardRow.Children.Add(_cardHost);

        // On a memory already up, a second box under the cross takes it off the page.
        StackPanel side = new() { VerticalAlignment = VerticalAlignment.Top };
        side.Children.Add(side == null ? null : cross);
        if (existing != null)
        {
            // The remove button is the same dark box as the cross, and turns red under the mouse.
            Border del = new()
            {
                Width = 48, Height = 48,
                Background = MemoriesWindow.Hex("#2E2E36"),
                BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
                Cursor = Cursors.Hand,
                Margin = new Thickness(22, 10, 0, 0),
                Child = Glyph(TrashIcon, Brushes.White, 26),
                ToolTip = "Delete this memory"
            };
            ((FrameworkElement)del.Child).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)del.Child).VerticalAlignment = VerticalAlignment.Center;
            del.MouseEnter += (_, _) => del.Background = MemoriesWindow.Hex("#E04F5A");
            del.MouseLeave += (_, _) => del.Background = MemoriesWindow.Hex("#2E2E36");
            del.MouseLeftButtonUp += (_, _) =>
            {
                if (!PixelDialog.Confirm(this, "Remove this memory?",
                        "Pip takes it off the page and deletes his copy. The original file on your PC is not touched.",
                        "Remove", "Keep it", true)) return;
                Removed = true;
                DialogResult = true;
            };
            AutomationProperties.SetName(del, "Delete this memory");
            side.Children.Add(del);
            _deleteButton = del;
        }
        cardRow.Children.Add(side);
        Grid.SetColumn(side, 1);

        _folderButton = new Button
        {
            Style = (Style)FindResource("PixelButton"), FontSize = 15, Padding = new Thickness(14, 4, 14, 5),
            ToolTip = "Move this memory to another folder",
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 50, 0)
        };
        _folderButton.Click += (_, _) => { ChooseFolder(); };
        ShowFolder();

        // Zoom is its own row under the picture: the slider and a readout of the zoom in words.
        StackPanel zoomRow = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0), Height = 30 };
        zoomRow.Children.Add(_readout);
        zoomRow.Children.Add(_zoomSlider);

        StackPanel options = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        options.Children.Add(Label("SIZE"));
        String[] names = { "Small", "Normal", "Large" };
        Double[] dots = { 18, 28, 38 };
        for (Int32 i = 0; i < 3; i++)
        {
            Int32 index = i;
            Border swatch = new()
            {
                Width = dots[i], Height = dots[i], BorderThickness = new Thickness(3),
                BorderBrush = Brushes.White,
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Bottom,
                Cursor = Cursors.Hand, ToolTip = names[i] + " on the page"
            };
            swatch.MouseLeftButtonUp += (_, _) =>
            {
                _size = index;
                _dirty = true;
                PaintChoices();
                UpdateDone();
            };
            _sizes.Add(swatch);
            options.Children.Add(swatch);
        }

        options.Children.Add(new Border { Width = 36 });
        options.Children.Add(Label("TAPE"));
        // The tape value is the number of pieces. Four is the two-piece diagonal plus the other
        // diagonal.
        Int32[] modes = { 1, 2, 4 };
        String[] tips = { "One piece of tape on top", "Two pieces on opposite corners", "Four pieces, one on every corner" };
        for (Int32 i = 0; i < 3; i++)
        {
            Int32 mode = modes[i];
            String tip = tips[i];

            // The same three shapes as on the memory itself: one across the top, two on a diagonal, four
            // in the corners.
            Grid mini = new() { Width = 30, Height = 36 };
            mini.Children.Add(new Border
            {
                BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
                Margin = new Thickness(3)
            });
            void Piece(HorizontalAlignment h, VerticalAlignment v, Double angle)
            {
                mini.Children.Add(new Rectangle
                {
                    Width = 12, Height = 5, Fill = MemoriesWindow.Hex("#ffd66e"),
                    HorizontalAlignment = h, VerticalAlignment = v,
                    RenderTransform = new RotateTransform(angle),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    IsHitTestVisible = false
                });
            }
            if (mode == 1)
            {
                Piece(HorizontalAlignment.Center, VerticalAlignment.Top, 0);
            }
            else
            {
                Piece(HorizontalAlignment.Left, VerticalAlignment.Top, -40);
                Piece(HorizontalAlignment.Right, VerticalAlignment.Bottom, -40);
            }
            if (mode == 4)
            {
                Piece(HorizontalAlignment.Right, VerticalAlignment.Top, 40);
                Piece(HorizontalAlignment.Left, VerticalAlignment.Bottom, 40);
            }

            Border choice = new() { Child = mini, Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand, ToolTip = tip, Tag = mode, Padding = new Thickness(2), Background = Brushes.Transparent };
            choice.MouseLeftButtonUp += (_, _) =>
            {
                _tape = mode;
                _dirty = true;
                PaintChoices();
                UpdateDone();
            };
            _tapes.Add(choice);
            options.Children.Add(choice);
        }

        PaintChoices();

        _done = new Button { Content = "DONE", Style = (Style)FindResource("PixelButtonGold"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0), Padding = new Thickness(48, 7, 48, 8), FontSize = 18, Visibility = Visibility.Collapsed };
        _done.Click += (_, _) => Finish();

        StackPanel panel = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 800
        };
        panel.Children.Add(new TextBlock
        {
            Text = existing == null ? "Paste it on the page" : "Click the photo to see what you can do",
            FontFamily = MemoriesWindow.Font("BodyFont"), FontWeight = FontWeights.Bold, FontSize = 16,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10),
        });
        panel.Children.Add(_folderButton);
        // The toolbar sits in a fixed space above the card, so showing or hiding the tools does not move
        // anything else.
        Grid above = new()
        {
            Height = 60,
            Margin = new Thickness(70, 4, 0, 4)
        };
        above.Children.Add(_toolbar);
        // Drawn above the rows after it, such as the card and its shadow.
        Panel.SetZIndex(above, 20);
        panel.Children.Add(above);
        panel.Children.Add(cardRow);
        panel.Children.Add(zoomRow);
        panel.Children.Add(options);
        panel.Children.Add(_done);

        // The content scales down to fit a window smaller than it, so every button stays on screen.
        Grid host = new() { Margin = new Thickness(20) };
        // DownOnly: the content shrinks to fit a small window but never grows past its own size.
        host.Children.Add(new Viewbox { Child = panel, StretchDirection = StretchDirection.DownOnly, Stretch = Stretch.Uniform });
        Content = host;

        _zoomSlider.ValueChanged += (_, _) =>
        {
            // Apply sets the slider to the zoom. Without this check that would come back here and
            // apply again.
            if (Math.Abs(_zoomSlider.Value - _zoom) > 0.001)
            {
                _zoom = _zoomSlider.Value;
                // Below the covering zoom, less 0.001, the picture is letterboxed, and ClampMove
                // then lets it stay small.
                _letterbox = _zoom < MinZoom(_angle) - 0.001;
                Apply();
            }
        };

        KeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };

        // A press that fell outside the card and all its buttons, and not on the folder menu.
        Boolean IsBackdrop(MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject node) return false;
            DependencyObject?[] parts = { card, cross, _deleteButton, _folderButton, options, zoomRow, _done, _toolbar };
            foreach (DependencyObject? part in parts)
            {
                if (part != null && IsInside(node, part)) return false;
            }
            // A context menu is drawn in its own popup, outside the card's tree, so IsInside never
            // finds it and it is checked separately.
            return !FindMenu(node);
        }

        Boolean pressedOnBackdrop = false;
        // The press is taken and the mouse captured, so the release reaches this window too. The
        // dialog closes only when both the press and the release fall on the backdrop, so a drag
        // that starts on the card and ends outside does not close it.
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            pressedOnBackdrop = IsBackdrop(e);
            if (pressedOnBackdrop) { e.Handled = true; CaptureMouse(); }
        };
        PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (!pressedOnBackdrop) return;
            pressedOnBackdrop = false;
            ReleaseMouseCapture();
            e.Handled = true;
            if (IsBackdrop(e)) DialogResult = false;
        };
        // Sized before the window is first shown.
        SourceInitialized += (_, _) => Cover();
        // The heading starts focused and selected, so a new one is typed straight over it.
        Loaded += (_, _) =>
        {
            _heading.Focus();
            _heading.SelectAll();
            UpdateDone();
        };
    }

    private static Boolean IsInside(DependencyObject node, DependencyObject container)
    {
        DependencyObject? current = node;
        while (current != null)
        {
            if (ReferenceEquals(current, container)) return true;
            // Visuals go up the visual tree. Anything else, such as text content, goes up the
            // logical tree.
            current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>Whether a press came from the little menu, wherever it was drawn.</summary>
    private static Boolean FindMenu(DependencyObject node)
    {
        DependencyObject? current = node;
        while (current != null)
        {
            if (current is MenuItem || current is ContextMenu) return true;
            current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>Cover the board window the dialog was opened from, so options there are not available.</summary>
    private void Cover()
    {
        Window? owner = Owner;
        if (owner is not null && owner.IsLoaded)
        {
            // PointToScreen gives device pixels, and Left and Top take device-independent units,
            // hence the conversion for a scaled display.
            Point at = owner.PointToScreen(new Point(0, 0));
            PresentationSource? source = PresentationSource.FromVisual(owner);
            Point ownTopLeft = source?.CompositionTarget?.TransformFromDevice.Transform(at) ?? at;
            Left = ownTopLeft.X;
            Top = ownTopLeft.Y;
            Width = owner.ActualWidth;
            Height = owner.ActualHeight;
            // Manual, so CenterOwner does not move the window from the place set here.
            WindowStartupLocation = WindowStartupLocation.Manual;
        }
        else
        {
            Width = 1000;
            Height = 940;
        }
    }

    private void ShowFolder()
    {
        _folderButton.Content = "FOLDER: " + _folder.ToUpperInvariant() + "  ▾";
    }

    private void ChooseFolder()
    {
        ContextMenu menu = new() { PlacementTarget = _folderButton, Placement = PlacementMode.Bottom };
        foreach (String name in _store.Folders)
        {
            MenuItem item = new() { Header = name, IsCheckable = true, IsChecked = String.Equals(name, _folder, StringComparison.OrdinalIgnoreCase) };
            String chosen = name;
            item.Click += (_, _) =>
            {
                _folder = chosen;
                _dirty = true;
                ShowFolder();
                UpdateDone();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void PaintChoices()
    {
        for (Int32 i = 0; i < _sizes.Count; i++)
        {
            // A size is an index 0 to 2, in the order Small, Normal, Large.
            _sizes[i].Background = i == _size ? Brushes.White : Brushes.Transparent;
        }
        foreach (Border b in _tapes)
        {
            // The tape borders carry their mode (1, 2 or 4) in Tag, not their index, and that is
            // what _tape holds.
            b.Background = (Int32)b.Tag == _tape ? MemoriesWindow.Hex("#6a4fd0") : Brushes.Transparent;
        }
        // The old tape pieces are taken off before new ones go on, so only one set is ever on the
        // card.
        foreach (UIElement old in _tapePieces) _cardHost.Children.Remove(old);
        _tapePieces = MemoriesWindow.AddTape(_cardHost, _tape, _existing?.Id ?? "new");
    }

    /// <summary>DONE only once something is worth keeping: a new memory needs a heading, and a change needs a change.</summary>
    private void UpdateDone()
    {
        // A new memory needs a non-empty trimmed heading. A change needs any of heading, size,
        // tape, folder or picture to have been touched.
        _done.Visibility = _dirty || (_existing == null && Heading.Length > 0) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Finish()
    {
        // A picture that was touched but ended up unchanged goes back to its original; a changed one is baked.
        if (_pictureTouched && !_pictureEdited && !_video) RestoreOriginal = true;
        Bake();
        DialogResult = true;
    }

    /// <summary>
    /// Paints the picture box as it stood once the photo was moved, turned and cropped, so the file for the
    /// page is what the card showed. Only done when something was changed: a memory made here and never
    /// touched needs no second pass over it.
    /// </summary>
    private void Bake()
    {
        if (!_pictureTouched || !_pictureEdited || _video) return;
        // Deselect turns the host's clipping back on. Without it the parts of the photo outside
        // the frame would be in the render.
        Deselect();
        _pictureHost.UpdateLayout();
        // 288 dpi is three times 96, so the 480x504 frame comes out as 1440x1512 pixels.
        RenderTargetBitmap shot = new(1440, 1512, 288, 288, System.Windows.Media.PixelFormats.Pbgra32);
        shot.Render(_pictureHost);
        shot.Freeze();
        EditedPicture = shot;
    }

    internal BitmapSource BakeForPreview()
    {
        Bake();
        return EditedPicture!;
    }

    /// <summary>
    /// The dark mask, the 3x3 guide, the handles and the hint laid over the photo for editing it.
    /// </summary>
    private void BuildLayer()
    {
        for (Int32 i = 1; i <= 2; i++)
        {
            _grid.Children.Add(new Line { X1 = Frame / 3 * i, X2 = Frame / 3 * i, Y1 = 0, Y2 = FrameH, Stroke = Brushes.White, StrokeThickness = 1, Opacity = 0.8 });
            _grid.Children.Add(new Line { X1 = 0, X2 = Frame, Y1 = FrameH / 3 * i, Y2 = FrameH / 3 * i, Stroke = Brushes.White, StrokeThickness = 1, Opacity = 0.8 });
        }

        _hint.Background = Brushes.White;
        _hint.BorderBrush = MemoriesWindow.Hex("#3b2a55");
        _hint.BorderThickness = new Thickness(2);
        _hint.Padding = new Thickness(10, 5, 10, 6);
        _hint.Child = new TextBlock
        {
            Text = "Click to edit the picture",
            FontFamily = MemoriesWindow.Font("BodyFont"), FontWeight = FontWeights.Bold, FontSize = 14,
            Foreground = MemoriesWindow.Hex("#3b2a55")
        };
        _hint.HorizontalAlignment = HorizontalAlignment.Center;
        _hint.VerticalAlignment = VerticalAlignment.Center;
        _moveBadge.Child = Glyph(MoveIcon, MemoriesWindow.Hex("#3b2a55"), 28);

        // The four corners change the zoom, the same way a dragged corner on a photo works.
        Corner(0, 0, "tl"); Corner(Frame, 0, "tr"); Corner(0, FrameH, "bl"); Corner(Frame, FrameH, "br");

        // The midpoints of the four edges, drawn but given no drag.
        Corner(Frame / 2, 0, "e"); Corner(Frame / 2, FrameH, "e"); Corner(0, FrameH / 2, "e"); Corner(Frame, FrameH / 2, "e");

        Border rotate = new()
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            Background = Brushes.White, BorderBrush = MemoriesWindow.Hex("#6A58C8"), BorderThickness = new Thickness(3),
            Cursor = Cursors.Hand, ToolTip = "Drag to turn the picture"
        };
        // Centres the 18-wide knob, 30 below the top of the frame.
        Canvas.SetLeft(rotate, Frame / 2 - 9); Canvas.SetTop(rotate, 30);
        _handles.Children.Add(rotate);
        Rotating(rotate);

        BuildToolbar();
        // Centred in its space above the card.
        _toolbar.HorizontalAlignment = HorizontalAlignment.Center;
        _toolbar.VerticalAlignment = VerticalAlignment.Center;

        Canvas maskCanvas = new() { IsHitTestVisible = false };
        Canvas.SetLeft(_mask, 0);
        Canvas.SetTop(_mask, 0);
        maskCanvas.Children.Add(_mask);
        _layer.Children.Add(maskCanvas);

        _layer.Children.Add(_grid);
        _layer.Children.Add(_frameLine);
        _layer.Children.Add(_moveBadge);
        _layer.Children.Add(_handles);
        _layer.Children.Add(_hint);
        _layer.ClipToBounds = false;
        _layer.MouseEnter += (_, _) =>
        {
            if (!_selected) _hint.Visibility = Visibility.Visible;
        };
        _layer.MouseLeave += (_, _) => _hint.Visibility = Visibility.Collapsed;
        Point? pan = null;
        _layer.MouseLeftButtonDown += (_, e) =>
        {
            // Buttons on the picture are not starts of a drag.
            if (e.OriginalSource is FrameworkElement element && element.Tag as String == "tool") return;
            // The first press only selects; dragging starts from the second.
            if (!_selected)
            {
                Select();
                return;
            }
            // In window coordinates, so each move is the change since the last point.
            pan = e.GetPosition(this);
            _layer.CaptureMouse();
        };
        _layer.MouseMove += (_, e) =>
        {
            if (pan is null || !_layer.IsMouseCaptured) return;
            Point p = e.GetPosition(this);
            // Bounded to the picture, so a drag harder than intended cannot send it off into the card.
            Double roomX = Math.Max(_imageW, Frame) * _zoom, roomY = Math.Max(_imageH, FrameH) * _zoom;
            _move.X = Math.Clamp(_move.X + p.X - pan.Value.X, -roomX, roomX);
            _move.Y = Math.Clamp(_move.Y + p.Y - pan.Value.Y, -roomY, roomY);
            pan = p;
            Apply();
        };
        _layer.MouseLeftButtonUp += (_, _) => { pan = null; if (_layer.IsMouseCaptured) _layer.ReleaseMouseCapture(); };
        _layer.MouseWheel += (_, e) =>
        {
            if (!_selected) Select();
            // One wheel notch (120) scales by 1.08. The zoom is clamped between _fit and 4.
            _zoom = Math.Clamp(_zoom * (1 + e.Delta / 1500.0), _fit, 4);
            _letterbox = _zoom < MinZoom(_angle) - 0.001;
            Apply();
            e.Handled = true;
        };
    }

    /// <summary>Selects the picture, and with crop also zooms and moves it, to show the editing state.</summary>
    internal void PreviewSelected(Boolean crop)
    {
        Select();
        if (!crop) return;
        _zoom = 1.35;
        _move.X = -50;
        _move.Y = 28;
        Apply();
    }

    private void Select()
    {
        _selected = true;
        _hint.Visibility = Visibility.Collapsed;
        _handles.Visibility = Visibility.Visible;
        _toolbar.Visibility = Visibility.Visible;
        _grid.Visibility = Visibility.Visible;
        _frameLine.Visibility = Visibility.Visible;
        _moveBadge.Visibility = Visibility.Visible;
        _mask.Visibility = Visibility.Visible;
        _zoomSlider.Visibility = Visibility.Visible;
        // With clipping off, the whole moved photo shows past the frame, and the mask darkens what
        // will be cut.
        _pictureHost.ClipToBounds = false;
        _layer.Cursor = Cursors.SizeAll;
        UpdateMask();
        ShowReadout();
    }

    private void Deselect()
    {
        _selected = false;
        _handles.Visibility = Visibility.Collapsed;
        _toolbar.Visibility = Visibility.Collapsed;
        _grid.Visibility = Visibility.Collapsed;
        _frameLine.Visibility = Visibility.Collapsed;
        _moveBadge.Visibility = Visibility.Collapsed;
        _mask.Visibility = Visibility.Collapsed;

        _zoomSlider.Visibility = Visibility.Hidden;
        _pictureHost.ClipToBounds = true;
        _layer.Cursor = Cursors.Arrow;
        _readout.Text = "";
    }

    private void ShowReadout()
    {
        _readout.Text = $"ZOOM {Math.Round(_zoom * 100)}%";
    }

    /// <summary>
    /// Dark over the parts of the photo that fall outside the frame: the shape is the photo after zoom,
    /// turn and move, so what is dark is what gets cut, at any zoom.
    /// </summary>
    private void UpdateMask()
    {
        Double centerX = Frame / 2, centerY = FrameH / 2;
        // This must match the image's own transforms: same order, the same centre as
        // RenderTransformOrigin, and the image centred in the frame. Otherwise the dark area and
        // the cut part drift apart.
        RectangleGeometry shape = new(new Rect(centerX - _imageW / 2, centerY - _imageH / 2, _imageW, _imageH));
        shape.Transform = new TransformGroup
        {
            Children =
            {
                new ScaleTransform(_scale.ScaleX, _scale.ScaleY, centerX, centerY),
                new RotateTransform(_rotate.Angle, centerX, centerY),
                new TranslateTransform(_move.X, _move.Y)
            }
        };
        // The photo's shape with the frame taken out of it, so only the parts outside the frame
        // are darkened.
        _mask.Data = new CombinedGeometry(System.Windows.Media.GeometryCombineMode.Exclude, shape,
            new RectangleGeometry(new Rect(0, 0, Frame, FrameH)));
    }

    /// <summary>Whether a photo this shape and position covers every corner of the frame.</summary>
    private Boolean Covered(Double zoom, Double angle, Double tx, Double ty)
    {
        Double rad = angle * Math.PI / 180.0;
        Double sin = Math.Sin(rad), cos = Math.Cos(rad);
        foreach ((Int32 x, Int32 y) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
        {
            Double dx = x * Frame / 2 - tx, dy = y * FrameH / 2 - ty;
            // Each frame corner, taken relative to the moved centre, is turned back into the
            // picture's own axes. It is covered when it lies inside the zoomed half-width and
            // half-height. Flips do not matter here, since a flip about the centre maps the
            // rectangle onto itself. The 0.01 allows for rounding.
            Double u = cos * dx + sin * dy, v = -sin * dx + cos * dy;
            if (Math.Abs(u) > _imageW * zoom / 2 + 0.01 || Math.Abs(v) > _imageH * zoom / 2 + 0.01) return false;
        }
        return true;
    }

    /// <summary>The least zoom at which a photo this much turned still covers the frame with it centred.</summary>
    private Double MinZoom(Double angle)
    {
        Double rad = angle * Math.PI / 180.0;
        Double cos = Math.Abs(Math.Cos(rad)), sin = Math.Abs(Math.Sin(rad));
        Double halfWidth = Frame / 2, halfHeight = FrameH / 2;
        // The half-size of the frame, turned by the angle, against the picture's half-size. For a
        // 756x504 picture: at 0 degrees this is max(240/378, 252/252) = 1; at 90 degrees it is
        // max(252/378, 240/252), about 0.952.
        return Math.Max((halfWidth * cos + halfHeight * sin) / (_imageW / 2), (halfWidth * sin + halfHeight * cos) / (_imageH / 2));
    }

    /// <summary>
    /// Keeps a dragged picture covering the frame: the move is cut back along its own line until the photo
    /// covers every corner of the box.
    /// </summary>
    private void ClampMove()
    {
        if (_video) return;
        // A letterboxed picture may shrink as far as _fit, and any other only as far as the zoom
        // that still covers the frame at this angle. A turn can therefore raise the zoom by
        // itself: turning a 756x504 picture to 45 degrees lifts it well above 1.
        _zoom = Math.Max(_zoom, _letterbox ? _fit : MinZoom(_angle));
        // Below the covering zoom no move can keep every corner covered, so a letterboxed picture
        // is held centred.
        if (_zoom + 0.0001 < MinZoom(_angle)) { _move.X = 0; _move.Y = 0; return; }
        if (Covered(_zoom, _angle, _move.X, _move.Y)) return;

        // Zero is always covered here, because the zoom is now at least MinZoom with the picture
        // centred. The search finds the largest share of the move, between 0 and 1, that still
        // covers. 24 halvings leave it within one part in about sixteen million.
        Double keep = 0, whole = 1;
        for (Int32 i = 0; i < 24; i++)
        {
            Double mid = (keep + whole) / 2;
            if (Covered(_zoom, _angle, _move.X * mid, _move.Y * mid)) keep = mid; else whole = mid;
        }
        _move.X *= keep; _move.Y *= keep;
    }

    private void Apply()
    {
        // Clamping comes before the transforms are written, so the picture never shows a state
        // that leaves a frame corner uncovered unless it is letterboxed.
        ClampMove();
        _scale.ScaleX = _zoom * (_flipH ? -1 : 1);
        _scale.ScaleY = _zoom * (_flipV ? -1 : 1);
        _rotate.Angle = _angle;
        // Counts as unedited within these tolerances: zoom within 0.001 of 1, angle within 0.01
        // degrees, move within half a unit.
        _pictureEdited = Math.Abs(_zoom - 1) > 0.001 || Math.Abs(_angle) > 0.01 || _flipH || _flipV || Math.Abs(_move.X) > 0.5 || Math.Abs(_move.Y) > 0.5;
        _dirty = true;
        _pictureTouched = true;
        if (Math.Abs(_zoomSlider.Value - _zoom) > 0.001) _zoomSlider.Value = _zoom;
        UpdateMask();
        ShowReadout();
        UpdateDone();
    }

    private void Corner(Double x, Double y, String kind)
    {
        Border handle = new()
        {
            Width = 15, Height = 15,
            Background = Brushes.White, BorderBrush = MemoriesWindow.Hex("#6A58C8"), BorderThickness = new Thickness(2),
            Cursor = kind == "tr" || kind == "bl" ? Cursors.SizeNESW
                     : kind == "tl" || kind == "br" ? Cursors.SizeNWSE : Cursors.Arrow
        };
        // Centres the 15-wide handle on its point.
        Canvas.SetLeft(handle, x - 7.5);
        Canvas.SetTop(handle, y - 7.5);

        if (kind.Length == 2 && kind != "e")
        {
            // Zooming, by pulling a corner away from the photo's middle, as in any photo editor.
            Drag(handle, kind);
            _handles.Children.Add(handle);
            return;
        }

        _handles.Children.Add(handle);
    }

    private void Drag(Border handle, String corner)
    {
        Point start = new();
        Double startZoom = 1;
        Boolean on = false;
        handle.MouseLeftButtonDown += (_, e) =>
        {
            on = true;
            start = e.GetPosition(this);
            startZoom = _zoom;
            handle.CaptureMouse();
            e.Handled = true;
        };
        handle.MouseMove += (_, e) =>
        {
            if (!on) return;
            Point p = e.GetPosition(this);
            Double dx = p.X - start.X, dy = p.Y - start.Y;
            // Positive means the corner was pulled away from the photo's middle, so the default is
            // the bottom-left corner.
            Double moved = corner switch
            {
                "br" => dx + dy,
                "tl" => -(dx + dy),
                "tr" => dx - dy,
                _ => -dx + dy
            };
            // 96 units of pull scale the zoom from the start of the drag by 1.1.
            _zoom = Math.Clamp(startZoom * (1 + moved / 960), _fit, 4);
            _letterbox = _zoom < MinZoom(_angle) - 0.001;
            Apply();
        };
        handle.MouseLeftButtonUp += (_, _) => { on = false; handle.ReleaseMouseCapture(); };
    }

    private void Rotating(Border handle)
    {
        Boolean on = false;
        handle.MouseLeftButtonDown += (_, e) => { on = true; handle.CaptureMouse(); e.Handled = true; };
        handle.MouseMove += (_, e) =>
        {
            if (!on) return;
            // Layer coordinates, since the angle is measured from the frame's centre.
            Point p = e.GetPosition(_layer);
            // The +90 makes straight above the centre 0 degrees; straight right is 90 and straight
            // left is -90. Within 3 degrees of upright it snaps to 0.
            Double angle = Math.Atan2(p.Y - FrameH / 2, p.X - Frame / 2) * 180 / Math.PI + 90;
            if (angle > 180) angle -= 360;
            if (Math.Abs(angle) < 3) angle = 0;
            _angle = angle;
            Apply();
        };
        handle.MouseLeftButtonUp += (_, _) => { on = false; handle.ReleaseMouseCapture(); };
    }

    private void BuildToolbar()
    {
        StackPanel tools = new() { Orientation = Orientation.Horizontal };
        tools.Children.Add(Tool(FlipHIcon, "Flip left to right", () => { _flipH = !_flipH; Apply(); }));
        tools.Children.Add(Tool(FlipVIcon, "Flip top to bottom", () => { _flipV = !_flipV; Apply(); }));
        // One quarter turn, kept between -180 and 180: 90 becomes -180, and -180 becomes -90.
        tools.Children.Add(Tool(TurnIcon, "Turn a quarter", () => { _angle = (_angle + 90 + 180) % 360 - 180; Apply(); }));
        tools.Children.Add(Tool(ResetIcon, "Back to how it was", () =>
        {
            // Back to the fitted picture, the starting point of an edit, not zoomed in on it.
            _letterbox = false;
            // _letterbox is cleared first, so ClampMove may lift the zoom to cover again.
            _zoom = 1; _angle = 0; _flipH = false; _flipV = false; _move.X = 0; _move.Y = 0;
            _zoomSlider.Value = 1;
            Apply();
            // Set after Apply, which works this flag out again. This way Finish sees a reset
            // picture as unedited and asks for the original back.
            _pictureEdited = false;
        }));
        _toolbar.Child = tools;
        _toolbar.Background = Brushes.White;
        _toolbar.BorderBrush = MemoriesWindow.Hex("#3b2a55");
        _toolbar.BorderThickness = new Thickness(2);
        _toolbar.Effect = new DropShadowEffect { Opacity = 0.4, BlurRadius = 8, ShadowDepth = 2 };
    }

    /// <summary>A button in the picture toolbar, with a name for it to speak.</summary>
    internal static Border Tool(String icon, String tip, Action click, Boolean danger = false)
    {
        Border button = new() { Padding = new Thickness(11, 9, 11, 9), Margin = new Thickness(2), Cursor = Cursors.Hand, ToolTip = tip, Background = Brushes.Transparent, Tag = "tool" };
        button.Child = Glyph(icon, danger ? MemoriesWindow.Hex("#D32F3F") : MemoriesWindow.Hex("#3b2a55"), 26);
        AutomationProperties.SetName(button, tip);
        button.MouseEnter += (_, _) => button.Background = MemoriesWindow.Hex("#E9E2FF");
        button.MouseLeave += (_, _) => button.Background = Brushes.Transparent;
        button.MouseLeftButtonDown += (_, e) => e.Handled = true; // do not start a drag on the photo
        button.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            click();
        };
        return button;
    }
}
