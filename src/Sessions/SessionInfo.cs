namespace DeskPals.App.Sessions;

public enum SessionState { Idle, Working, Waiting, Done }

/// <summary>What a waiting session waits for.</summary>
public enum WaitKind { None, Permission, Question, Reply }

public enum SessionChange { Created, Moved, Removed, Restored }

/// <summary>One Claude Code session, a passenger the hub keeps and a pal stands for.</summary>
public sealed class SessionInfo
{
    public string Id { get; set; } = "";
    public string Project { get; set; } = "session";
    public string Cwd { get; set; } = "";
    public SessionState State { get; set; }
    public WaitKind Kind { get; set; }
    /// <summary>The window the session runs in, caught on its first prompt; 0 while unknown.</summary>
    public long Hwnd { get; set; }
    public DateTimeOffset LastEvent { get; set; }
    /// <summary>The pal that stands for the session; "" until one is chosen.</summary>
    public string Pal { get; set; } = "";
}
