using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using DeskPals.App.Util;

namespace DeskPals.App.Previews;

/// <summary>The sample album a demo reader is offered, and the name it is saved under. One
/// place for both.</summary>
internal static class SampleAlbum
{
    /// <summary>What the file is called on disk: says at a glance that it is the sample and
    /// not anyone's album.</summary>
    public const string FileName = "Desk Pals pet album (sample).pdf";

    /// <summary>Copy the sample's bytes to <paramref name="path"/>. A resource stream is the
    /// app's own constant, so a missing one is a build mistake rather than a user's to handle.</summary>
    internal static void WriteTo(string path)
    {
        // The null check turns a missing asset into a clear message.
        Stream source = (Application.GetResourceStream(new Uri("pack://application:,,,/Assets/SampleAlbum.pdf"))
                         ?? throw new InvalidOperationException("The sample album is missing from the app.")).Stream;
        // The source is owned before the file is created, so it is still disposed if File.Create
        // throws. An existing file at the path is overwritten.
        using (source)
        using (FileStream target = File.Create(path))
            source.CopyTo(target);
    }

    /// <summary>Ask where to put it, save it there, and - only once it is there - say where it
    /// went and offer to reveal it.</summary>
    /// <returns>What to say to the user, or "" if they changed their mind.</returns>
    public static string Save(Window owner)
    {
        SaveFileDialog dlg = new()
        {
            Title = "Save the sample pet album",
            Filter = "PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = FileName,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // A cancelled or closed dialog gives null or false, and both mean the user changed their
        // mind.
        if (dlg.ShowDialog(owner) != true) return "";

        // Any write failure is logged and reported plainly, and the file is revealed only after a
        // write that succeeded.
        try { WriteTo(dlg.FileName); }
        catch (Exception ex)
        {
            Log.Error("Could not save the sample album", ex);
            return "Could not save it there. Try another folder.";
        }

        // The path is quoted so that one with spaces or commas still selects the file.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{dlg.FileName}\"") { UseShellExecute = true }); }
        catch { /* Revealing it is a courtesy; the save already said where it went. */ }

        return "Saved ✓  Open it to have a look.";
    }
}
