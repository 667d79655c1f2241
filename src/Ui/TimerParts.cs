using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using DeskPals.App.Pals;

namespace DeskPals.App.Ui;

/// <summary>The big buttons Bumble's reminder box and Nugget's alarm box share.</summary>
internal static class TimerParts
{
    /// <summary>A one-tap length or time: the number over its unit, on a coloured face.</summary>
    public static Button Preset(string number, string unit, string colourHex, string toolTip, string automationName)
    {
        var face = new StackPanel();
        face.Children.Add(Text(number, 22, pixel: true));
        face.Children.Add(Text(unit, 11, pixel: true));
        return Named(new Button { Content = face, Background = Meter.Hex(colourHex), ToolTip = toolTip,
            Margin = new Thickness(3), Padding = new Thickness(6, 4, 6, 6) }, automationName);
    }

    /// <summary>A door to another pal's box: the pal's face beside a caption. The caller sets ToolTip and Click.</summary>
    public static Button WithFace(string pal, string caption, string name, string colourHex)
    {
        var face = new StackPanel { Orientation = Orientation.Horizontal };
        face.Children.Add(Picture(SpriteFactory.Get(PalCatalog.Get(pal))[Pose.Idle], 32));
        face.Children.Add(Text(caption, 14, pixel: true));
        return Named(new Button { Content = face, Background = Meter.Hex(colourHex),
            Margin = new Thickness(3), Padding = new Thickness(6, 4, 8, 4) }, name);
    }

    /// <summary>A full-width button with an icon, a title and a line of detail the caller may update.</summary>
    public static Button Wide(ImageSource icon, string title, string detail, string automationName, out TextBlock detailText)
    {
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Text(title, 14, pixel: true));
        words.Children.Add(detailText = Text(detail, 12, pixel: false));
        var face = new DockPanel();
        var picture = Picture(icon, 28);
        DockPanel.SetDock(picture, Dock.Left);
        face.Children.Add(picture);
        face.Children.Add(words);
        return Named(new Button { Content = face, HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 6, 8, 6) }, automationName);
    }

    private static Button Named(Button button, string name)
    {
        AutomationProperties.SetName(button, name);
        return button;
    }

    private static TextBlock Text(string text, double size, bool pixel)
    {
        var block = new TextBlock { Text = text, FontSize = size, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        // A resource reference, so the button still draws if the theme has no such font.
        block.SetResourceReference(TextBlock.FontFamilyProperty, pixel ? "PixelFont" : "BodyFont");
        return block;
    }

    private static Image Picture(ImageSource source, double size)
    {
        var image = new Image { Source = source, Width = size, Height = size, Margin = new Thickness(0, 0, 8, 0) };
        // Nearest-neighbour keeps the pixel art crisp when scaled.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        return image;
    }
}
