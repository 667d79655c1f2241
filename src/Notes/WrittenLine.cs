/*
 * Holds a numbered line of text with its first and last rectangles, giving its vertical extent.
 */
using System;
using System.Windows;

namespace DeskPals.App.Notes;

internal sealed record WrittenLine(int Index, string Text, Rect First, Rect Last)
{
    public double Top => First.Top;
    /// <summary>
    /// Takes the lower of both rectangles' bottoms, since either can reach further down.
    /// </summary>
    public double Bottom => Math.Max(First.Bottom, Last.Bottom);
}
