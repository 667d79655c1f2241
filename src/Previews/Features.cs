/*
 * Builds a fixed, case-insensitive table of feature descriptions, keyed by dotted ids such as
 * "memories.pdf", and answers lookups against it. The static constructor fills the table once,
 * through Add for places and their sub-features and through Pal for one entry per pal, before any
 * of Get, Has or Everything can be used. Get never returns nothing for a missing id: it falls back
 * to the "memories" entry. Has lets callers check an id first, and Everything lists every stored
 * entry.
 */
using System.Collections.Generic;

namespace DeskPals.App.Previews;

/// <summary>
/// One feature, in the words used on the windows themselves: the places of
/// Desk Pals (Memories, Music, Reminders, the notebook pages and more), and one
/// entry for each of the daily pals.
/// </summary>
internal static class Features
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "Memories", "MEMORIES" and "memories" all find the
    /// same entry. Static field initializers run before the static constructor body, so this table
    /// already exists when the Add calls below start filling it.
    /// </summary>
    private static readonly Dictionary<string, Feature> All = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stores one entry under its id, passing the arguments on in the order Feature's constructor
    /// takes them. Writing through the indexer means a repeated id replaces the earlier entry
    /// instead of throwing, so the last Add for an id wins.
    /// </summary>
    private static void Add(string id, string title, string place, string demo, string text, params string[] points)
    {
        // An empty points array is stored as null, not as an empty array. For example,
        // "memories.add" passes no points, so its Feature gets null, while "memories" passes four
        // and keeps them.
        All[id] = new Feature(id, title, text, demo, place, points.Length > 0 ? points : null);
    }

    /// <summary>
    /// Runs once, on first use of the class. Entries with a bare id such as "music" carry bullet
    /// points, and their dotted children such as "music.add" mostly do not. The demo argument can
    /// be shared, as when "reminders", "reminders.smart", "reminders.reminder" and
    /// "reminders.start" all pass "reminder".
    /// </summary>
    static Features()
    {
        // The place argument groups entries: every "memories.*" entry below also passes "Memories"
        // as its place.
        Add("memories", "Pip's Memories", "Memories", "slideshow",
            "A journal for the moments worth keeping, so they don't get buried in your downloads.",
            "Paste photos and videos as instant photos",
            "Sort them into your own folders",
            "Play a slideshow with your music",
            "Save a page as a PDF to share");

        Add("memories.add", "Add moments", "Memories", "paste",
            "Pick photos and videos, or drop a whole folder on the page. Pip tapes "
            + "each one in with its name and date. Copies are kept on your PC only.");

        Add("memories.slideshow", "Slideshow", "Memories", "slideshow",
            "Your photos play one after another, full of movement and stickers, while Dot plays a song you choose.");

        Add("memories.pdf", "Save as PDF", "Memories", "pdf",
            "Turns the page you are looking at into a PDF with a cover, ready to "
            + "print or send. Photos are never cut in half.");

        Add("memories.folders", "Folders", "Memories", "folders",
            "Love, Friends, Fun and Lost memories are ready for you. Make your own, or import a folder from your PC in one go.");

        Add("memories.photo", "Edit a photo", "Memories", "edit",
            "Click any photo to write its heading and date, zoom, turn or flip the "
            + "picture and choose how it is taped. The original is always kept.");

        Add("memories.stickers", "Stickers", "Memories", "stickers",
            "Right-click the page to add stickers and thought bubbles with your own words, or bring your own pictures.");

        Add("music", "Music with Dot", "Music", "music",
            "Play your own songs without opening another app. Dot puts her headphones on and nods along.",
            "Plays the songs already on your PC",
            "A small player right beside Dot",
            "Shuffle and repeat",
            "Songs for your photo slideshows");

        Add("music.add", "Add songs", "Music", "addsongs",
            "Add songs or a whole folder, or drop them on the window. Nothing is "
            + "copied or uploaded: Dot remembers where each file is.");

        Add("music.songs", "Your songs", "Music", "songs",
            "Click a song to play it, click again to pause. Each one is a numbered "
            + "track, and the playing one lights up.");

        Add("music.player", "The player", "Music", "player",
            "Play, pause, skip, shuffle, repeat, and drag the bars to move through a "
            + "song or change the volume.");

        Add("music.dot", "Dot on the decks", "Music", "music",
            "While a song plays, Dot wears her headphones on your desktop and stands on a speaker.");

        Add("reminders", "Reminders and alarms", "Reminders", "reminder",
            "Your pals tell you when it is time, right on your desktop where you will see it.",
            "Reminders from Bumble, kept through a restart",
            "Offered from the days and times you write",
            "Daily alarms from Nugget",
            "A focus timer from Lily",
            "A list of everything that went off");

        // The escaped quotes put a sample note, quoted, inside the description text itself.
        Add("reminders.smart", "Reminders from your notes", "Reminders", "reminder",
            "Write \"call Ahmed tomorrow at 4\" in a note and Bumble offers to remind you. One press sets it, and your note is left as it is.",
            "Reads days and times as you write",
            "In Nerd's box and in the notebook",
            "Nothing is set until you say so");

        Add("reminders.alarm", "Alarm clock", "Reminders", "alarm",
            "Set a time and the days it repeats. Nugget crows when it comes, while "
            + "Desk Pals is running.");

        Add("reminders.reminder", "Reminders", "Reminders", "reminder",
            "Type what to remember and when. Bumble buzzes over and says it, even if you restarted in between.");

        Add("reminders.focus", "Focus timer", "Reminders", "focus",
            "Pick 15, 25, 50 or your own minutes. Every pal hops into the basket until the time is up, so nothing distracts you.");

        Add("reminders.notices", "Notifications", "Reminders", "notices",
            "Everything that went off is listed, so a missed alarm is never lost. Messages can stay on screen until you close them.");

        // This entry passes no points, so Add stores null for them.
        Add("reminders.start", "Start with Windows", "Reminders", "reminder",
            "Desk Pals can start when you sign in, so alarms and reminders are always ready.");

        // The place here is "Diff checker", not the id, so place and id can differ in wording and
        // case.
        Add("diff", "Maple's diff checker", "Diff checker", "diff",
            "Paste two versions of a text and see exactly what changed. Nothing leaves your computer.",
            "Changes by line and by word",
            "Side by side, easy to read",
            "Ignore spaces or capitals",
            "Nothing saved, nothing sent");

        Add("diff.text", "Two texts", "Diff checker", "diff",
            "Paste the old version on the left and the new one on the right: emails, contracts, code or settings.");

        Add("diff.compare", "Find differences", "Diff checker", "diff",
            "Maple marks removed lines in pink and added ones in green, and highlights the exact words that changed.");

        Add("diff.options", "Compare your way", "Diff checker", "diff",
            "Ignore extra spaces or capital letters, or show only the lines that differ in a long text.");

        Add("diff.tools", "Swap and clear", "Diff checker", "diff",
            "Swap the two sides in one click, or clear both to compare something new.");

        Add("tasks", "Tasks", "Tasks", "tasks",
            "A checklist that lives beside your notes, so what you must do is one click away.",
            "Tick tasks off as you go",
            "Carry an unfinished task to today",
            "Ask Bumble to remind you",
            "Today's tasks shown on your daily note");

        Add("tasks.tick", "Tick it off", "Tasks", "tasks",
            "Tick a box and the task is done. It stays in your list, so you can see what you finished.");

        Add("tasks.remind", "Remind me", "Tasks", "reminder",
            "One click on the bee and Bumble reminds you about that task at the time you pick.");

        Add("tasks.carry", "Carry to today", "Tasks", "carry",
            "Didn't finish yesterday? Move the task to today. It remembers the day it began.");

        Add("sidenotes", "Side notes", "Side notes", "sidenotes",
            "Sticky notes for the odds and ends that don't belong in your daily note.",
            "One sticky note for each day, more when you need them",
            "Shown beside the day they were written",
            "Saved as you type");

        Add("sidenotes.add", "New sticky note", "Side notes", "sidenotes",
            "Add as many sticky notes as you like. They save while you type and sit beside that day's note.");

        // The points use the pal name Nerd as it stands. Nerd has no Pal entry below, so
        // Get("pal.Nerd") would return the Memories fallback.
        Add("passwords", "Passwords", "Passwords", "passwords",
            "A page for logins and keys that stays hidden until you ask to see it.",
            "Hidden when someone walks past",
            "Show it with one click",
            "Nerd files password-looking lines here for you");

        Add("passwords.show", "Show passwords", "Passwords", "passwords",
            "The page stays covered until you press Show passwords. It is a plain note file on your PC, hidden from view.");

        // One entry per pal: what it is, and what it offers.
        Pal("Bun", "clipboard",
            "Bun holds what you copy on his head. Click him to read the text again "
            + "or save the picture.",
            "Keeps the last thing you copied", "Saves copied pictures");

        // The demo names are ids of demos, not feature ids: "claude" here has no matching entry in
        // this table.
        Pal("Ember", "claude",
            "A second Claude Code pal: it walks while Claude works, hops when "
            + "Claude needs you and cheers when it is done.",
            "Watch more than one Claude session", "Click to jump to that window");

        Pal("Pip", "tools", "Click Pip for a ring of tools, and for the Memories journal.",
            "Screenshots and screen recording", "Voice recorder", "Opens your Memories");

        Pal("Mochi", "cheer", "Mochi cheers when you get things done, and opens an app or website you choose.",
            "Celebrates finished tasks", "Double-click for your favourite app");

        Pal("Boo", "pcwatch",
            "Boo keeps an eye on your PC and gets dizzy when a program eats memory.",
            "Warns you before things slow down", "Double-click for Task Manager");

        Pal("Maple", "diff", "Maple compares two texts and shows what changed.",
            "Opens the diff checker", "Nothing leaves your PC");

        Pal("Lily", "focus", "Lily runs your focus timer and tucks every pal into the basket until time is up.",
            "15, 25 or 50 minutes", "No distractions while you work");

        Pal("Bumble", "reminder", "Bumble remembers things for you and buzzes when the time comes.",
            "Click, type, pick the time", "Still rings after a restart");

        Pal("Dot", "music", "Dot plays your music and wears her headphones while a song is on.",
            "A player beside her", "Your own songs");

        Pal("Nugget", "alarm", "Nugget is your alarm clock and crows when it is time.",
            "Daily alarms on the days you pick", "Or crow right now");
    }

    /// <summary>One of the daily pals, filed under its own name.</summary>
    private static void Pal(string name, string demo, string text, params string[] points)
    {
        // Derives all three keys from the pal's name. For "Bun" the id is "pal.Bun", the title
        // "Meet Bun" and the place "Bun". Because the table ignores case, "pal.bun" finds the same
        // entry.
        Add("pal." + name, "Meet " + name, name, demo, text, points);
    }

    /// <summary>
    /// The feature for an id, or Memories if it is one we don't know.
    /// </summary>
    public static Feature Get(string id)
        => All.TryGetValue(id, out var feature) ? feature : All["memories"];

    /// <summary>Whether an id is one we know, for catching a typo before it opens.</summary>
    public static bool Has(string id) => All.ContainsKey(id);

    /// <summary>Every feature, for checking each one has somewhere to live.</summary>
    public static IEnumerable<Feature> Everything => All.Values;
}
