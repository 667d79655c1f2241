/*
 * Keeps the fixed set of desk pals as PalDef records, built once when the type initializes, and
 * resolves pal names against that set. Canonical turns a former name into the current one. Find,
 * Get and IsSessionPal each pass their input through Canonical before a case-insensitive
 * comparison, so old saved names and any casing still match. Find returns null for an unknown
 * name, while Get throws. Speech lines sit in a separate table keyed by current name and are
 * reached through LinesFor, which PalDef.Lines calls with its own Name; the default crew and
 * session pal lists hold names, not records.
 */
using DeskPals.App.Pals;

namespace DeskPals.App.Pals;

/// <summary>
/// Static fields and properties initialize in the order they are written. All is therefore built
/// after FormerNames and Voice but before DefaultCrew and SessionPals, so BuildAll must not read
/// those two lists, which are still null while it runs.
/// </summary>
public static class PalCatalog
{
    /// <summary>Former pal names, so data saved under old names still finds the pal.</summary>
    static readonly Dictionary<string, string> FormerNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Knoccs"] = "Trolly"
    };

    /// <summary>
    /// Same lookup as Find, but an unknown name throws ArgumentException naming the parameter
    /// instead of returning null, for callers that treat an unknown pal as an error.
    /// </summary>
    public static PalDef Get(string name) => Find(name)
        ?? throw new ArgumentException($"Unknown pal '{name}'.", nameof(name));

    /// <summary>
    /// Applies the former-name table once: "knoccs" matches the "Knoccs" key case-insensitively and
    /// returns "Trolly". Any other name, including a current one, comes back unchanged with its own
    /// casing, and null comes back as null. Only a single hop is taken, so a former name mapped to
    /// another former name would not be followed further.
    /// </summary>
    public static string? Canonical(string? name) =>
        name is not null && FormerNames.TryGetValue(name, out var current) ? current : name;

    /// <summary>
    /// Scans All in catalog order and returns the first pal whose Name equals the canonical name
    /// ignoring case, or null. For example "NERD" passes through Canonical unchanged and matches
    /// "Nerd", while "Knoccs" becomes "Trolly" and matches the second entry. Canonical runs again
    /// for each pal tried. A null name canonicalizes to null, which equals no pal name, so it finds
    /// nothing.
    /// </summary>
    public static PalDef? Find(string name) =>
        All.FirstOrDefault(p => string.Equals(p.Name, Canonical(name), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Canonicalizes first, so a former name such as "Knoccs" counts as the session pal "Trolly". A
    /// null input is replaced before Contains, so the comparer never receives null. The check runs
    /// case-insensitively against SessionPals, which lists Trolly and Ember.
    /// </summary>
    public static bool IsSessionPal(string name) => SessionPals.Contains(Canonical(name) ?? "", StringComparer.OrdinalIgnoreCase);

    /// <summary>Every pal in the catalog.</summary>
    public static IEnumerable<PalDef> CrewPals => All;

    /// <summary>
    /// Speech lines per pal, keyed case-insensitively by current pal name only; former names are
    /// not keys here, so LinesFor("Knoccs") would get the fallback rather than Trolly's lines. Each
    /// of the twelve pals built in BuildAll has an entry with four or five lines.
    /// </summary>
    static readonly Dictionary<string, string[]> Voice = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Nerd"] = new[] { "Noted.", "Hm? I was reading.", "Fascinating. Truly.", "Shh, I'm indexing.", "Adjusting my glasses." },
        ["Trolly"] = new[] { "Knock knock.", "Still watching. Not blinking.", "Ribbit. I mean: focus.", "All quiet at the pond." },
        ["Ember"] = new[] { "Delivery! ...wait, wrong window.", "Can't stop. Running.", "Out of breath already.", "Zoom!" },
        ["Bun"] = new[] { "Mm? Five more minutes.", "Was only resting my eyes.", "Soft. Warm. Sleepy.", "*yawn*" },
        ["Pip"] = new[] { "Tweet! Clear skies.", "Nice view from up here.", "I have thoughts on the weather.", "Peep." },
        ["Mochi"] = new[] { "Yay, you!", "So proud of you!", "Squeee (quietly).", "You did a thing!" },
        ["Boo"] = new[] { "Oh! Hi. ...bye.", "Please don't stare.", "I'm just floating.", "Boo? Boo-hoo." },
        ["Maple"] = new[] { "Already fixed it.", "Don't ask how.", "Leaf's still on, good.", "Mm. Sorted." },
        ["Lily"] = new[] { "Ribbit. Ready when you are.", "Deep breath. Lily pad.", "Focus. Then snacks.", "One thing at a time." },
        ["Bumble"] = new[] { "Bzzz! Remind me later.", "Can't land. Busy.", "Bzz bzz, don't forget!", "Was there something?" },
        ["Dot"] = new[] { "Seven spots. Always.", "Headphones on, world off.", "Drop the beat.", "What are we playing?" },
        ["Nugget"] = new[] { "Cock-a-doodle-what time is it?", "Have you had breakfast?", "Cluck.", "I woke up first. Obviously." }
    };

    /// <summary>
    /// Returns the stored array for a known name. Any other name gets a fresh one-element array
    /// holding "Hello!", so every list returned has at least one line.
    /// </summary>
    internal static IReadOnlyList<string> LinesFor(string name) =>
        Voice.TryGetValue(name, out var lines) ? lines : new[] { "Hello!" };

    /// <summary>
    /// Creates twelve pals, each with 16 rows of 16 characters. Every letter used in a pal's Rows
    /// has an entry in that pal's Palette of hex colours, and a palette may hold extra letters that
    /// go unused. Every Friend names another pal in this list, and the first argument is the name
    /// that Find, Voice and the session and crew lists refer to. This runs once, through the
    /// initializer of All.
    /// </summary>
    static IReadOnlyList<PalDef> BuildAll() => new[]
    {
        new PalDef("Nerd", "NOTE KEEPER", "Trolly", "#c9b6f2",
            "Click for a quick note; double-click opens the Notebook. Never sleeps.",
            new Dictionary<char, string>
        {
            ['a'] = "#c9b6f2", ['b'] = "#8b5a34", ['c'] = "#ffffff", ['d'] = "#fff2de",
            ['e'] = "#171717", ['f'] = "#ffb347", ['o'] = "#3b2a2a",
        },
        new[]
        {
            "................", "................", "..o..........o..", "..oao......oao..",
            ".oaao......oaao.", ".oaaaooooooaaao.", ".oaaaaaaaaaaaao.", "..oabbbaabbbao..",
            "..obcccbbcccbo..", "..obcecbbcecbo..", "..obcccbbcccbo..", "..oabbbddbbbao..",
            "..oadddffdddao..", "...oddddddddo...", "....oaao.oaao...", "....oooo.oooo...",
        }),

        new PalDef("Trolly", "SESSION WATCH", "Nerd", "#a5e887",
            "Claude session pal: walks while Claude works, hops when it needs you, cheers when done. Click to jump to its window.",
            new Dictionary<char, string>
        {
            ['a'] = "#a5e887", ['b'] = "#ff8fa3", ['c'] = "#fff2de", ['e'] = "#171717", ['o'] = "#3b2a2a",
        },
        new[]
        {
            "................", "................", "................", "..oo........oo..",
            ".oaao......oaao.", ".oaaaooooooaaao.", ".oaaaaaaaaaaaao.", "..oaaaaaaaaaao..",
            "..oaaeaaaaeaao..", "..oaaaabbaaaao..", "..oaaccccccaao..", "..oaccccccccao..",
            "..oaccccccccao..", "...oaaaaaaaao...", "....oaao.oaao...", "....oooo.oooo...",
        }),

        new PalDef("Ember", "COURIER", "Pip", "#ffb27a",
            "Claude session pal: walks while Claude works, hops when it needs you, cheers when done. Click to jump to its window.",
            new Dictionary<char, string>
        {
            ['a'] = "#ffb27a", ['b'] = "#ffa6cb", ['c'] = "#ff6f7f", ['d'] = "#fff2de",
            ['e'] = "#171717", ['f'] = "#ff6b5e", ['o'] = "#3b2a2a",
        },
        new[]
        {
            "................", "................", "...o........o...", "..oao......oao..",
            ".oabo......obao.", ".oaaaooooooaaao.", ".oaaaaaaaaaaaao.", "..oaaaaaaaaaao..",
            "..oaaeaaaaeaao..", "..oaaaaccaaaao..", "..oabddddddbao..", "..oaddddddddao..",
            "..oaddddddddao..", "...offffffffo...", "....oaao.oaao...", "....oooo.oooo...",
        }),

        new PalDef("Bun", "NIGHT SHIFT", "Ember", "#fff1e6",
            "Holds what you copy on his head: click to read the text or save the picture.",
            new Dictionary<char, string>
        {
            ['a'] = "#ffa6cb", ['b'] = "#fff1e6", ['c'] = "#ff8fa3", ['d'] = "#ffffff", ['e'] = "#171717", ['o'] = "#3b2a2a",
        },
        new[]
        {
            "....oo....oo....", "...oaao..oaao...", "...oaao..oaao...", "...oaao..oaao...",
            "...obbo..obbo...", "...oooooooooo...", "..obbbbbbbbbbo..", "..obbbbbbbbbbo..",
            "..obbebbbbebbo..", "..obbbbccbbbbo..", "..obaddddddabo..", "..obddddddddbo..",
            "..obddddddddbo..", "...obbbbbbbbo...", "....obbo.obbo...", "....oooo.oooo...",
        }),

        new PalDef("Pip", "INFLUENCER", "Bun", "#a6d4ff",
            "Click for a ring of tools: screenshot, screen recording, voice recorder and window tools.",
            new Dictionary<char, string>
        {
            ['a'] = "#a6d4ff", ['b'] = "#ffb347", ['c'] = "#ffa6cb", ['d'] = "#ffffff", ['e'] = "#171717", ['o'] = "#3b2a2a",
        },
        new[]
        {
            "................", "................", "................", ".......o........",
            "......oaao......", "...oooooooooo...", "..oaaaaaaaaaao..", "..oaaaaaaaaaao..",
            "..oaaeaaaaeaao..", "..oaaaabbaaaao..", "..oacddddddcao..", "..oaddddddddao..",
            "..oaddddddddao..", "...oaaaaaaaao...", "....oaao.oaao...", "....oooo.oooo...",
        }),

        new PalDef("Mochi", "CHEERLEADER", "Boo", "#ffc4dc",
            "Cheers you on when you get things done. Double-click opens an app or website you choose.",
            new Dictionary<char, string>
        {
            ['a'] = "#ffc4dc", ['b'] = "#ff7fa8", ['c'] = "#e86a96", ['d'] = "#ffa6cb",
            ['e'] = "#171717", ['f'] = "#fff4f8", ['o'] = "#3b2a2a",
        },
        new[]
        {
            "................", "................", "................", "................",
            "................", "...oooooooooo...", "..oaaaaaaaaaao..", ".boaaaaaaaaaaob.",
            "bboaaeaaaaeaaobb", ".boaaaaccaaaaob.", "..oadffffffdao..", "..oaffffffffao..",
            "..oaffffffffao..", "...oaaaaaaaao...", "....oaao.oaao...", "....oooo.oooo...",
        }),

        new PalDef("Boo", "PC WATCHER", "Mochi", "#dfe6ff",
            "Watches your PC and gets dizzy when a program eats memory. Double-click opens Task Manager.",
            new Dictionary<char, string>
        {
            ['a'] = "#dfe6ff", ['b'] = "#ffa6cb", ['e'] = "#171717", ['o'] = "#3b2a2a",
        },
        new[]
        {
            "................", "................", "................", "................",
            ".......oo.......", "...oooooooooo...", "..oaaaaaaaaaao..", "..oaaaaaaaaaao..",
            "..oaaeaaaaeaao..", "..oaaaaeeaaaao..", "..oabaaaaaabao..", "..oaaaaaaaaaao..",
            "..oaaaaaaaaaao..", "..oaaaaaaaaaao..", "..oaaaaaaaaaao..", "..oaooaaaaooao..",
        }),

        new PalDef("Maple", "DIFF CHECKER", "Ember", "#c9a27c",
            "Diff checker: click her to compare two texts and see what changed.",
            new Dictionary<char, string>
        {
            ['a'] = "#ff7a45", ['b'] = "#c9a27c", ['c'] = "#6b4a3a", ['d'] = "#ffffff",
            ['e'] = "#171717", ['f'] = "#ffa6cb", ['g'] = "#fff2de", ['o'] = "#3b2a2a",
        },
        new[]
        {
            "................", "................", "................", "..oo...aa...oo..",
            ".obco.aaaa.ocbo.", ".obbboooooobbbo.", ".obbbbbbbbbbbbo.", "..obcccbbcccbo..",
            "..obcdcbbcdcbo..", "..obcccoocccbo..", "..obfggggggfbo..", "..obggggggggbo..",
            "..obggggggggbo..", "...obbbbbbbbo...", "....obbo.obbo...", "....oooo.oooo...",
        }),

        new PalDef("Lily", "FOCUS TIMER", "Trolly", "#7fd6c2",
            "Focus timer: click and pick 15, 25 or 50 minutes. The pals sit in the basket until time is up.",
            new Dictionary<char, string>
        {
            ['o'] = "#3b2a2a", ['a'] = "#7fd6c2", ['b'] = "#ffa6cb", ['c'] = "#fff2de", ['e'] = "#171717", ['m'] = "#171717",
        },
        new[]
        {
            "................", "................", "..oooo....oooo..", ".oaaeao..oaeaao.",
            ".oaaaaooooaaaao.", ".oaaaaaaaaaaaao.", ".oaaaaaaaaaaaao.", "..oaaaaaaaaaao..",
            "..oaamaaaamaao..", "..obaammmmaabo..", "..oabccccccbao..", "..oaccccccccao..",
            "..oaccccccccao..", "...oaaaaaaaao...", "....oaao.oaao...", "....oooo.oooo...",
        }),

        new PalDef("Bumble", "REMINDERS", "Pip", "#ffd94a",
            "Reminders: click, type what to remember and when. Buzzes even after a restart.",
            new Dictionary<char, string>
        {
            ['o'] = "#3b2a2a", ['c'] = "#ff8fa3", ['d'] = "#ffa6cb", ['b'] = "#ffd94a",
            ['f'] = "#ffe98a", ['a'] = "#ffffff", ['e'] = "#171717", ['m'] = "#171717",
        },
        new[]
        {
            "................", "................", "...ooo....ooo...", "....oooooooo....",
            "....ooaaaaoo....", "...oooooooooo...", "..obbbbbbbbbbo..", "..obbbbbbbbbbo..",
            "..obbebbbbebbo..", "..obbbbccbbbbo..", "..obdffffffdbo..", "..oooooooooooo..",
            "..obffffffffbo..", "...oooooooooo...", "....obbo.obbo...", "....oooo.oooo...",
        }),

        new PalDef("Dot", "DJ", "Maple", "#ff5a5f",
            "Plays your music: click her to pick a song. Headphones on while it plays.",
            new Dictionary<char, string>
        {
            ['o'] = "#3b2a2a", ['a'] = "#ff5a5f", ['c'] = "#ffa6cb", ['b'] = "#fff2de", ['e'] = "#171717", ['m'] = "#171717",
        },
        new[]
        {
            "................", "................", "...ooo....ooo...", "....o......o....",
            "....o......o....", "...oooooooooo...", ".oaaamaaaamaaao.", "..oaaaaaaaaaao..",
            "..obbebbbbebbo..", "..obbbbbbbbbbo..", "..obcbbbbbbcbo..", "..obbbbbbbbbbo..",
            "..obbbbbbbbbbo..", "...oaaamaamao...", "....oaao.oaao...", "....oooo.oooo...",
        }),

        new PalDef("Nugget", "ALARM CLOCK", "Bun", "#fffaf0",
            "Alarm clock: set daily alarms, then he crows when it is time.",
            new Dictionary<char, string>
        {
            ['o'] = "#3b2a2a", ['a'] = "#ff6b5e", ['d'] = "#ffa6cb", ['c'] = "#ffb347",
            ['f'] = "#fff2de", ['b'] = "#fffaf0", ['e'] = "#171717", ['m'] = "#171717",
        },
        new[]
        {
            "................", "................", "................", ".....a.aa.a.....",
            ".....aaaaaa.....", "...oooooooooo...", "..obbbbbbbbbbo..", "..obbbbbbbbbbo..",
            "..obbebbbbebbo..", "..obbbbccbbbbo..", "..obdffaaffdbo..", "..obffffffffbo..",
            "..obffffffffbo..", "...obbbbbbbbo...", "....obbo.obbo...", "....oooo.oooo...",
        }),
    };

    /// <summary>
    /// Built once and shared by every caller. CrewPals returns this same list, and Find searches it
    /// in this order, so the first matching entry wins.
    /// </summary>
    public static IReadOnlyList<PalDef> All { get; } = BuildAll();

    /// <summary>The three pals who share the desk by default.</summary>
    public static IReadOnlyList<string> DefaultCrew { get; } = new[] { "Nerd", "Boo", "Bun" };

    /// <summary>Pals that follow Claude sessions.</summary>
    public static IReadOnlyList<string> SessionPals { get; } = new[] { "Trolly", "Ember" };
}
