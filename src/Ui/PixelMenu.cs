using System.Windows;
using System.Windows.Controls.Primitives;
using DeskPals.App.Util;

namespace DeskPals.App.Ui;

internal static class PixelMenu
{
    /// <summary>
    /// Opens a ContextMenu at the cursor, anchored to a tiny transparent topmost window.
    /// That window is raised so the menu gets focus; the menu closes when the window
    /// is deactivated, and the window closes together with the menu.
    /// </summary>
    public static void Open(System.Windows.Controls.ContextMenu menu)
    {
        var owner = new Window
        {
            Width = 1, Height = 1, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = null, ShowInTaskbar = false, Topmost = true,
            ResizeMode = ResizeMode.NoResize, Left = 0, Top = 0,
        };
        // Shown before the cursor is read, so the window already exists when it is passed in and
        // moved.
        owner.Show();

        var c = Native.CursorInDips(owner);
        owner.Left = c.X;
        owner.Top = c.Y;
        Native.Raise(owner);

        // A click elsewhere deactivates the helper window, and that closes the menu.
        owner.Deactivated += (_, _) => menu.IsOpen = false;
        // The 1x1 window sits at the cursor, so relative placement opens the menu there.
        menu.Placement = PlacementMode.Relative;
        menu.PlacementTarget = owner;
        menu.StaysOpen = false;
        // Closing the menu closes the helper, so no invisible topmost window is left behind.
        menu.Closed += (_, _) => owner.Close();
        menu.IsOpen = true;
    }
}
