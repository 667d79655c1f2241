namespace DeskPals.App.Util;

/// <summary>What was just copied to the clipboard.</summary>
public enum ClipKind { Text, Image }
