/*
 * Builds a pixel-styled message window whose button row is assembled in code, then offers it
 * through static helpers. Confirm, Choose and Info show it modally, centred on the screen when
 * there is no owner, and turn its DialogResult into a bool, a three-way bool? or nothing. Preview
 * shows it non-modally off-screen and hands the window back. The middle button of Choose sets the
 * _third flag before closing, and that flag is what lets Choose tell it apart from the main
 * button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DeskPals.App.Ui;

public partial class PixelDialog : PixelWindow
{
    // Shared Yes/No/Maybe pixel dialog.
    private bool _third;
    private PixelDialog(string title, string message, string yes, string no, bool danger = false, string? third = null, ImageSource? face = null)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        if (face is not null) { Face.Source = face; Face.Visibility = Visibility.Visible; }

        // Kept so the Loaded handler can focus it; it stays null when no is null, as in Info.
        Button? cancelBtn = null;
        if (third is not null)
        {
            // The wider window leaves room for three buttons, which are added in the order middle,
            // cancel, main.
            Width = 660;
            var middle = new Button { Content = third.ToUpperInvariant(), Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("PixelButtonMint") };
            middle.Click += (_, _) => { _third = true; DialogResult = true; };
            ButtonRow.Children.Add(middle);
        }
        if (no is not null)
        {
            cancelBtn = new Button { Content = no.ToUpperInvariant(), Margin = new Thickness(0, 0, 10, 0), IsCancel = true };
            cancelBtn.Click += (_, _) => DialogResult = false;
            ButtonRow.Children.Add(cancelBtn);
        }
        // In danger mode the main button is not the default, so Enter does not confirm; IsCancel
        // on the cancel button maps Esc to it.
        var ok = new Button { Content = yes.ToUpperInvariant(), IsDefault = !danger, Style = (Style)FindResource("PixelButtonPrimary") };
        if (danger) { ok.Background = new SolidColorBrush(Color.FromRgb(224, 79, 90)); ok.Foreground = Brushes.White; }
        ok.Click += (_, _) => DialogResult = true;
        ButtonRow.Children.Add(ok);
        // Danger mode puts the first focus on cancel when one exists; otherwise the main button is
        // focused.
        Loaded += (_, _) => (danger && cancelBtn is not null ? cancelBtn : ok).Focus();
    }

    public static bool Confirm(Window? owner, string title, string message, string yes = "Yes", string no = "No", bool danger = false)
    {
        var dlg = new PixelDialog(title, message, yes, no, danger) { Owner = owner };
        if (owner is null) dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return dlg.ShowDialog() == true;
    }
    /// <summary>Three-way choice: null = middle action, true = main action, false = cancel.</summary>
    public static bool? Choose(Window? owner, string title, string message, string yes, string no, string third, ImageSource? face = null)
    {
        var dlg = new PixelDialog(title, message, yes, no, false, third, face) { Owner = owner };
        if (owner is null) dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var result = dlg.ShowDialog() == true;
        // The flag is checked first because the middle button also sets DialogResult to true;
        // closing the window without pressing a button gives false.
        return dlg._third ? null : result;
    }

    /// <summary>Non-modal preview: placed off-screen and shown without taking focus.</summary>
    internal static PixelDialog Preview(string title, string message, string yes = "Connect", string no = "Not now",
                                        bool danger = false, string? third = null, ImageSource? face = null)
    {
        var dlg = new PixelDialog(title, message, yes, no, danger, third, face)
        { WindowStartupLocation = WindowStartupLocation.Manual, Left = -6000, Top = 0, ShowActivated = false };
        dlg.Show();
        return dlg;
    }

    public static void Info(Window? owner, string title, string message)
    {
        // No cancel label is passed, so only the OK button is built.
        var dlg = new PixelDialog(title, message, "OK", null) { Owner = owner };
        if (owner is null) dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dlg.ShowDialog();
    }
}
