using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using DeskPals.App.Pals;
using DeskPals.App.Util;
using Microsoft.Win32;

namespace DeskPals.App.Ui;

// Bun hands you what you copied, in a small pixel window. An image he is HOLDING can be
// saved. Text too long for the house look gets cut off at a sensible length, because a
// floating card is not the place to read a novel.
public partial class ClipboardWindow : PixelWindow
{
    /// <summary>
    /// Longer text is cut to this many characters, and the note then reports both the shown and the
    /// full length.
    /// </summary>
    private const int MaxShown = 6000;
    private BitmapSource? _image;  // kept so "save the picture" has something to save

    public ClipboardWindow(ClipKind kind)
    {
        InitializeComponent();
        Bunny.Source = SpriteFactory.Get(PalCatalog.Get("Bun"))[Pose.Idle];

        CloseButton.Click += (_, _) => Close();
        // PutDown is raised before Close, so handlers run while the window is still open.
        PutDownButton.Click += (_, _) => { PutDown?.Invoke(); Close(); };
        SaveButton.Click += (_, _) => SavePicture();

        Fill(kind);
    }

    // The OS save dialog, opened in the Pictures folder with his name on it. (He
    // deliberately does NOT put it anywhere as a side effect: you get a proper Save As,
    // so the code never writes anywhere on its own.)
    private void SavePicture()
    {
        if (_image is null) return;
        var dialog = new SaveFileDialog
        {
            Title = "Save the picture Bun is holding",
            Filter = "PNG picture (*.png)|*.png",
            DefaultExt = ".png",
            FileName = $"Bun-picture-{DateTime.Now:yyyy-MM-dd-HHmmss}.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        // ShowDialog returns a nullable bool, and anything other than true (cancelled or
        // dismissed) leaves nothing written.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(_image));
            // File.Create replaces an existing file of that name, and the using declaration closes
            // it even when Save throws.
            using var stream = File.Create(dialog.FileName);
            encoder.Save(stream);
            Note.Text = "Saved to " + dialog.FileName;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only file-system and permission failures are caught and shown in the note; any other
            // exception propagates.
            Note.Text = "Could not save: " + e.Message;
        }
    }

    public event Action? PutDown;

    private void Fill(ClipKind kind)
    {
        try
        {
            if (kind == ClipKind.Image)
            {
                var image = System.Windows.Clipboard.GetImage();
                if (image is not null)
                {
                    Heading.Text = "Bun is holding a picture";
                    Body.Visibility = Visibility.Collapsed;
                    PictureFrame.Visibility = Visibility.Visible;
                    // _image is set only here, so SavePicture has nothing to do unless a picture
                    // was actually shown.
                    Picture.Source = _image = image;
                    SaveButton.Visibility = Visibility.Visible;   // only when there is a picture
                    Note.Text = $"{image.PixelWidth} x {image.PixelHeight} pixels.";
                    return;
                }
            }

            // Reached when the kind is not Image or the clipboard held no image, so an image
            // request still falls back to text.
            var text = System.Windows.Clipboard.GetText();
            if (!string.IsNullOrEmpty(text))
            {
                Heading.Text = "Bun is holding some text";
                Body.Text = text.Length > MaxShown ? text[..MaxShown] : text;
                Note.Text = text.Length > MaxShown
                    ? $"Showing the first {MaxShown:N0} of {text.Length:N0} characters."
                    : $"{text.Length:N0} characters.";
                return;
            }
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
                                    or InvalidOperationException)
        {
            // Something else has the clipboard open, or what we read is not what we expected.
            // Fall through to "his hands are empty" rather than going quiet about it.
            Log.Error("Could not read the clipboard", e);
        }

        // Reached when there was no image and no text, or reading the clipboard threw.
        Heading.Text = "Bun's hands are empty";
        Body.Text = "";
        Note.Text = "What he was holding is no longer on your clipboard (or another program is using it right now).";
    }
}
