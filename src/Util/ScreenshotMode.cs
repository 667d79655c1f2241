using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DeskPals.App.Licensing;
using DeskPals.App.Notes;
using DeskPals.App.Pals;
using DeskPals.App.Pets;
using DeskPals.App.Previews;
using DeskPals.App.Sessions;
using DeskPals.App.Settings;
using DeskPals.App.Ui;

namespace DeskPals.App.Util;

/// <summary>
/// The developer switches that draw the app into PNG files instead of onto the screen: the
/// documentation pictures of the main windows, and the installer's art.
/// </summary>
internal static class ScreenshotMode
{
    /// <summary>Each main window, laid out off-screen at its own size and saved as dir/&lt;name&gt;.png.</summary>
    public static void Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var settings = SettingsStore.Load();
        var sessions = new SessionHub(Dispatcher.CurrentDispatcher, AppPaths.DataDir);
        var services = new Services(settings, sessions, new ClaudeCodeConnector(Path.Combine(AppPaths.DataDir, "claude.json")));
        using var pets = new PetManager(settings, sessions);
        bool preview = !Edition.IsFull;
        Save(dir, "pet-house", new PetHouseWindow(services, pets));
        Save(dir, "notebook", new NotebookWindow(services));
        Save(dir, "music", new MusicWindow(services, "peach", preview));
        Save(dir, "memories", new MemoriesWindow(services, preview: preview));
        Save(dir, "reminders", new RemindersWindow(services, pets, preview));
        Save(dir, "diff", new DiffWindow(preview));
        Save(dir, "settings", new SettingsWindow(services));
        Save(dir, "welcome", new IntroWindow());
    }

    /// <summary>The installer's wide banner, its tall side picture, and the icon pal at the icon sizes.</summary>
    public static void RenderInstallerArt(string dir)
    {
        Directory.CreateDirectory(dir);
        Write(Path.Combine(dir, "banner.png"), Draw(CoverArt.Build(496, 58, showTitle: false)));
        Write(Path.Combine(dir, "side.png"), Draw(CoverArt.Build(164, 314, stacked: true)));
        var owl = SpriteFactory.Get(PalCatalog.Get("Nerd"))[Pose.Idle];
        foreach (var size in new[] { 16, 32, 48, 256 })
        {
            var image = new System.Windows.Controls.Image { Source = owl, Width = size, Height = size };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            Write(Path.Combine(dir, $"icon-{size}.png"), Draw(image));
        }
    }

    /// <summary>The element under root that a preview marks with this feature, or null.</summary>
    public static FrameworkElement? Marked(DependencyObject root, string featureId)
    {
        if (root is FrameworkElement element && Preview.GetFeature(element) == featureId) return element;
        // Logical children reach content that is not laid out yet, such as a closed tab.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            if (Marked(child, featureId) is { } found) return found;
        return null;
    }

    private static void Save(string dir, string name, Window window)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.ShowActivated = false;
        window.Left = -20000;
        window.Top = 0;
        window.Show();
        // Layout and the first render run at idle, before this returns.
        window.Dispatcher.Invoke(() => { }, DispatcherPriority.ContextIdle);
        Write(Path.Combine(dir, name + ".png"), Draw(window));
        window.Close();
    }

    private static BitmapSource Draw(FrameworkElement element)
    {
        if (element.ActualWidth == 0)
        {
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            element.Arrange(new Rect(element.DesiredSize));
        }
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(element.ActualWidth), (int)Math.Ceiling(element.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        return bitmap;
    }

    private static void Write(string file, BitmapSource bitmap)
    {
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(file);
        png.Save(stream);
    }
}
