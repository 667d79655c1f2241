namespace DeskPals.App.Pals;

/// <summary>
/// Every picture SpriteFactory.BuildPoses draws for a pal. The later names are the ones
/// callers use for a drawn pose, so each maps onto the picture it shows.
/// </summary>
public enum Pose
{
    Idle, Walk1, Walk2, Sit, Sleep, Laugh, Dead, Dizzy1, Dizzy2, Cool, Shy, Dj1, Dj2, DjCool, Plead, Sad, Camera,

    /// <summary>The walk frames double as the two dance poses.</summary>
    RunA = Walk1, RunB = Walk2,
    /// <summary>Reeling while sick.</summary>
    PanicA = Dizzy1, PanicB = Dizzy2,
    /// <summary>Dot's DJ dance.</summary>
    ActA = Dj1, ActB = Dj2, Dj3 = Dj2, Music = Dj1,
    /// <summary>Pip with her camera.</summary>
    CamCool = Camera, Microphone = Camera,
    /// <summary>A pal held in the air or flying fast.</summary>
    Drag = Plead,
    Happy = Laugh, Wave = Idle,
    /// <summary>Boo, spooked.</summary>
    Boo1 = Dizzy1, Boo2 = Dizzy2,
}
