/*
 * Holds icon outlines as SVG-style path strings and turns them into scaled, non-clickable WPF
 * icons, picking a folder's icon by its name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace DeskPals.App.Ui;

internal static class LineArt
{
    /// <summary>
    /// All path strings are drawn in a 24 by 24 coordinate space, matching the canvas that Icon
    /// builds.
    /// </summary>
    public const string Heart="M12,21 C4,14 2,9 5,6 C8,3 11,5 12,7 C13,5 16,3 19,6 C22,9 20,14 12,21 Z";
    public const string Smile="M12,3 A9,9 0 1 0 12,21 A9,9 0 1 0 12,3 M8,10 V11 M16,10 V11 M8,15 Q12,18 16,15";
    public const string Star="M12,3 L14.5,9 L21,9.5 L16,13.8 L17.8,20 L12,16.6 L6.2,20 L8,13.8 L3,9.5 L9.5,9 Z";
    public const string Leaf="M5,19 C5,10 11,5 20,4 C19,13 14,19 5,19 M5,19 L13,11";
    public const string Folder="M3,7 H10 L12,9 H21 V19 H3 Z";
    public const string Left="M15,5 L8,12 L15,19",Right="M9,5 L16,12 L9,19",Note="M9,18 V5 L19,3 V16 M9,18 A3,3 0 1 1 6,15 A3,3 0 0 1 9,18 M19,16 A3,3 0 1 1 16,13 A3,3 0 0 1 19,16",Check="M5,12 L10,17 L19,7";
    public static FrameworkElement Icon(string data,Brush stroke,double size=24,double thickness=2)
    {var path=new Path{Data=Geometry.Parse(data),Stroke=stroke,StrokeThickness=thickness,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,Fill=Brushes.Transparent};
     // The Viewbox scales the whole 24-unit canvas, strokes included, so size 48 draws a thickness
     // of 2 at 4 pixels; hit testing is off so clicks reach whatever lies beneath.
     return new Viewbox{Width=size,Height=size,Child=new Canvas{Width=24,Height=24,Children={path}},IsHitTestVisible=false};}
    /// <summary>
    /// The match ignores case, so "Love" gives Heart and any unlisted name gives Folder; a null
    /// name throws.
    /// </summary>
    public static string For(string folder)=>folder.ToLowerInvariant() switch{"love"=>Heart,"friends"=>Smile,"fun"=>Star,"lost memories"=>Leaf,_=>Folder};
}
