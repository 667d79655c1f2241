/*
 * Shows a modal single-line text prompt and hands back what was typed. Ask opens it over the owner
 * and returns the trimmed text, or null when the user cancelled or left it blank; the constructor
 * builds the whole layout in code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DeskPals.App.Ui;

/// <summary>Small pixel prompt that asks for a single line of text.</summary>
internal sealed class NameDialog : PixelWindow
{
    private readonly TextBox _box;
    /// <summary>
    /// Trimmed, so input of only spaces counts as empty in Ask.
    /// </summary>
    public string Value => _box.Text.Trim();

    public static string? Ask(Window owner, string title, string question)
    {
        var dialog = new NameDialog(title, question) { Owner = owner };
        // ShowDialog gives true only after confirmation; for example "  Pip " returns "Pip", while
        // "   " or Escape returns null.
        return dialog.ShowDialog() == true && dialog.Value.Length > 0 ? dialog.Value : null;
    }

    private NameDialog(string title, string question)
    {
        Title = title;
        Width = 540;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/DeskPals.ico"));

        _box = MemoryDialog.Box("");
        // The 30-character cap applies before trimming, so the returned value can be shorter.
        _box.MaxLength = 30;

        var ok = new Button { Content = "MAKE IT", Style = (Style)FindResource("PixelButtonGold"), IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        // Setting DialogResult closes the modal window; IsDefault lets Enter trigger this, and
        // IsCancel on CANCEL makes Escape close unconfirmed.
        ok.Click += (_, _) => DialogResult = true;
        var cancel = new Button { Content = "CANCEL", Style = (Style)FindResource("PixelButton"), IsCancel = true };

        var shell = new Border
        {
            Background = MemoriesWindow.Hex("#F3F7FF"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("InkBrush"),
            BorderThickness = new Thickness(3),
            Margin = new Thickness(20),
            Padding = new Thickness(22),
        };

        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = question, Style = (Style)FindResource("Body"), Margin = new Thickness(0, 0, 0, 10) });
        body.Children.Add(_box);

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        body.Children.Add(buttons);

        shell.Child = body;
        Content = shell;
        // Focus waits for Loaded, once the window is shown.
        Loaded += (_, _) => _box.Focus();
    }

    private void Keep(object sender, RoutedEventArgs e)
    {
        // Closes the dialog as confirmed, like the OK button.
        DialogResult = true;
    }

    private void Nudge(object sender, RoutedEventArgs e)
    {
        _box.Focus();
    }
}
