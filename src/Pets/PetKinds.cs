namespace DeskPals.App.Pets;

/// <summary>What a pal chose to do next when nothing else needs it.</summary>
public enum Activity { Walk, Run, Sit, Sleep, Jump, Cool, Look }

/// <summary>A pal in flight, as PetPhysics steps it.</summary>
public struct Body
{
    public double X, Y, Vx, Vy;
    public bool Airborne;
}

/// <summary>The colour of a speech bubble: Info on the card colour, Attention amber, Success mint, Sleep panel.</summary>
public enum BubbleKind { Info, Attention, Success, Sleep }

/// <summary>What a recording sign stands for: Pip's voice recorder or a screen recording.</summary>
public enum RecordingKind { Voice, Screen }
