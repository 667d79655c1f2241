using System.Collections;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DeskPals.App.Util;

internal static partial class UiSelfTest
{
    /// <summary>Lazily yields every child of <paramref name="root"/>, recursively, in draw order.</summary>
    private static IEnumerable<DependencyObject> Drawn(DependencyObject root)
    {
        // Children are visited depth-first, each parent before its descendants; the root itself is
        // never yielded.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            // Each tree level adds one nested iterator, so the cost of each item grows with tree
            // depth.
            foreach (DependencyObject grandchild in Drawn(child))
            {
                yield return grandchild;
            }
        }
    }

    /// <summary>
    /// Every logical descendant of <paramref name="root"/>, depth-first, the root excluded. Unlike
    /// <see cref="Drawn"/> it reaches flow content: paragraphs, lists, tables and their inlines.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        => LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    /// <summary>Runs the dispatcher for <paramref name="seconds"/>, so layout, timers, animations and pals move on.</summary>
    private static void Pump(double seconds)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Drives a full press-and-release on the left button (or <paramref name="button"/>) over
    /// <paramref name="target"/> by raising the <c>Preview*</c> mouse events on it, and reports
    /// whether a handler claimed both of them.
    /// </summary>
    private static bool Click(FrameworkElement target, MouseButton button = MouseButton.Left)
    {
        var press = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, button)
        {
            RoutedEvent = Mouse.PreviewMouseDownEvent,
        };
        target.RaiseEvent(press);

        var release = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, button)
        {
            RoutedEvent = Mouse.PreviewMouseUpEvent,
        };
        // The release is raised even when the press went unhandled, so handlers for both events
        // always run.
        target.RaiseEvent(release);

        // A control that handles only one of the two events reports false.
        return press.Handled && release.Handled;
    }
}
