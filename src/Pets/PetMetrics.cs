namespace DeskPals.App.Pets;

/// <summary>
/// Window geometry derived from the pet's scale and whether its tag shows.
/// Pure arithmetic, no WPF, so it is unit-testable.
/// </summary>
public sealed record PetMetrics(int Scale, bool ShowTag)
{
    /// <summary>Drawn sprite size: one 16x16 frame scaled by <see cref="Scale"/>.</summary>
    public double SpriteW => 16 * Scale;

    /// <summary>The tag's own strip above the sprite, zero when tags are off.</summary>
    public double TagH => ShowTag ? 16 : 0;

    /// <summary>
    /// Window width: the sprite plus room for text beside it, more of it when tags
    /// show.
    /// </summary>
    public double WinW => SpriteW + (ShowTag ? 230 : 70);

    /// <summary>Window height: the tag strip plus one sprite.</summary>
    public double WinH => TagH + SpriteW;
}
