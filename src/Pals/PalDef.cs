using System.Windows;
using DeskPals.App.Pals;

namespace DeskPals.App.Pals;

/// <summary>A pal: name, role, best friend, colours, description and pixel rows.</summary>
public sealed record PalDef(
    string Name,
    string Role,
    string Friend,
    string BodyHex,
    string Description,
    IReadOnlyDictionary<char, string> Palette,
    string[] Rows)
{
    /// <summary>Lines the pal says.</summary>
    public IReadOnlyList<string> Lines => PalCatalog.LinesFor(Name);
}
