/*
 * Keeps a folder of markdown notes: a task checklist, a passwords log, a side-notes file holding
 * dated stickies, and one file per day under Daily. Most entry points first run EnsureMigrated, so
 * a folder of older .txt files gets .md copies before anything is read or written. Each operation
 * reads a whole file, edits lines in memory, then writes it back or appends to it, and raises
 * Changed so a window can reload. Tasks and stickies are addressed by line index or list position,
 * so an index holds only until the next write.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DeskPals.App.Notes;

public sealed class NoteStore(string root, Func<DateTime>? clock = null)
{
    /// <summary>
    /// UTF-8 without a byte order mark, used for every write, so each file starts with its text
    /// rather than a BOM.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);
    /// <summary>
    /// Source of the current time; a supplied clock replaces the local system time for every date,
    /// stamp and today check in this class.
    /// </summary>
    private readonly Func<DateTime> _now = clock ?? (() => DateTime.Now);
    /// <summary>
    /// Set once migration has run; reset to false when it failed on disk, so the next call retries.
    /// </summary>
    private bool _migrated;

    /// <summary>A note was saved or something changed on disk, so the window can refresh.</summary>
    public event Action? Changed;

    /// <summary>
    /// Raises Changed on request, for changes this class did not make itself.
    /// </summary>
    public void NotifyChanged() => Changed?.Invoke();

    public string Root { get; } = root;
    /// <summary>
    /// Each path is derived from Root on every access, so all files sit directly under the folder
    /// given at construction.
    /// </summary>
    public string TasksFile => Path.Combine(Root, "Tasks.md");
    public string PasswordsFile => Path.Combine(Root, "Passwords.md");
    public string SideNotesFile => Path.Combine(Root, "SideNotes.md");
    public string DailyFolder => Path.Combine(Root, "Daily");

    /// <summary>Today's daily notes file, creating it (with a heading) first if need be.</summary>
    public string TodayFile()
    {
        // The clock is read once, so the file name and its heading agree even across midnight.
        var now = _now();
        EnsureMigrated(); // this may be the first save reaching a v1 folder
        Directory.CreateDirectory(DailyFolder);
        // The file name is the invariant yyyy-MM-dd date, the same shape DailyNotes parses back.
        var path = Path.Combine(DailyFolder, now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".md");
        if (!File.Exists(path))
        {
            // The heading is written only when the file is created, so an existing day's content
            // is never overwritten; DayOfWeek prints its enum name.
            var heading = $"# Daily note - {now:yyyy-MM-dd} ({now.DayOfWeek}){Environment.NewLine}{Environment.NewLine}";
            File.WriteAllText(path, heading, Utf8);
        }
        return path;
    }

    /// <summary>
    /// Saves one <see cref="NoteCategory"/>'s lines: a checkbox for Tasks, one timestamped
    /// dated entry per line for the daily log. Descriptions are phrased for DeskPal to say.
    /// </summary>
    public NoteSaveResult Add(NoteCategory category, string text)
    {
        // One clock read feeds all three stamps: the date for task lines, date and time for
        // password and side-note entries, and time alone inside a daily file whose name already
        // holds the date.
        var now = _now();
        var dated = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var tagged = now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        var stamped = now.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Handles both \n and \r\n input: split on \n, drop trailing \r, spaces and tabs, and
        // discard lines that are empty or whitespace.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r', ' ', '\t')).Where(l => l.Trim().Length > 0).ToList();
        // All-blank input writes nothing and creates no folder.
        if (lines.Count == 0)
            return new NoteSaveResult("", "nothing", 0);

        Directory.CreateDirectory(Root);
        EnsureMigrated(); // before the first new save, so the markdown files don't collide with v1's
        // Side notes skip the append path below; they merge into today's sticky, which rewrites
        // SideNotes.md whole.
        if (category == NoteCategory.SideNote)
        {
            AddToTodaysSticky(string.Join(Environment.NewLine, lines));
            return new NoteSaveResult(SideNotesFile, "your side notes", lines.Count);
        }
        string file, target;
        var body = new StringBuilder();
        var saved = lines.Count;
        switch (category)
        {
            case NoteCategory.Task:
                // Checkboxes get a "- " marker so that Tasks.md reads as a native markdown
                // checklist; older shapes of the same line still parse.
                file = TasksFile;
                target = "your tasks";
                // For tasks the count restarts, and only lines that still hold an item after
                // marker stripping count. Example: "- [x] pasta", "[ ] milk" and "-" give "- [x] D
                // pasta (done D)" and "- [ ] D  milk", and saved is 2.
                saved = 0;
                foreach (var rawLine in lines)
                {
                    var line = rawLine.Trim();
                    // The ticked state is read before the marker is stripped, because the stripped
                    // item no longer shows it.
                    var done = DoneMarker.IsMatch(line);
                    var item = ChecklistMarker.Replace(line, "");
                    if (item.Length == 0) continue; // a bare "task" is the category named, not an item
                    body.Append(done
                        ? $"- [x] {dated}  {item} (done {dated}){Environment.NewLine}"
                        : $"- [ ] {dated}  {item}{Environment.NewLine}");
                    saved++;
                }
                break;
            case NoteCategory.Password:
                file = PasswordsFile;
                target = "your passwords note";
                AppendEntry(body, tagged, lines);
                break;
            case NoteCategory.SideNote:
                file = SideNotesFile;
                target = "your side notes";
                AppendEntry(body, tagged, lines);
                break;
            default:
                // TodayFile creates the day's file with its heading, so the File.Exists check
                // below finds it.
                file = TodayFile();
                target = "today's note";
                AppendEntry(body, stamped, lines);
                break;
        }

        // Task input made only of bare markers leaves body empty: no file is touched, no event is
        // raised, and saved is 0.
        if (body.Length > 0)
        {
            // A new file gets its heading first. An existing task file is regrouped by day before
            // its newest date is read, so the check below sees headings already in place.
            if (!File.Exists(file)) File.WriteAllText(file, Heading(file), Utf8);
            else if (category == NoteCategory.Task) SeparateDays(file);
            // When the newest task belongs to another day, a heading for today goes above the new
            // lines. A blank line goes before that heading unless the file holds no task yet.
            if (category == NoteCategory.Task && LastTaskDate(file) != dated)
                body.Insert(0, (LastTaskDate(file) != null ? Environment.NewLine : "") + DayHeading(dated) + Environment.NewLine);
            // A file saved without a final newline (Notepad does that) would glue the first new line onto its last.
            if (File.ReadAllText(file) is { Length: > 0 } old && !old.EndsWith('\n')) body.Insert(0, Environment.NewLine);
            // Appending rather than rewriting leaves everything already in the file untouched.
            File.AppendAllText(file, body.ToString(), Utf8);
            Changed?.Invoke();
        }
        return new NoteSaveResult(file, target, saved);
    }

    /// <summary>The date of the newest checkbox line (the heading above it names its day).</summary>
    private static string? LastTaskDate(string file)
    {
        // Walks from the end, skipping blank lines and headings. The first task line found gives
        // its date group; any other text returns null, since the file then ends in something other
        // than a task.
        foreach (var line in File.ReadLines(file).Reverse())
        {
            var m = TaskLine.Match(line);
            if (m.Success) return m.Groups[2].Value;
            if (line.Trim().Length > 0 && !line.StartsWith('#')) return null;
        }
        return null;
    }

    /// <summary>
    /// Formats a yyyy-MM-dd string as "## " plus day name, day and month, adding the year only
    /// outside the current year; a string that is no valid date is used as is.
    /// </summary>
    private string DayHeading(string date) =>
        !DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? "## " + date
            : "## " + day.ToString(day.Year == _now().Year ? "dddd d MMMM" : "dddd d MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Puts a day heading above each run of one day's checkbox lines, with a blank line
    /// between days, and rewrites the file only if something was added.
    /// </summary>
    private void SeparateDays(string file)
    {
        // Walks the lines once, tracking the date of the current run. Any text that is neither
        // blank nor a "## " heading resets day to null, so a task after other text gets a new
        // heading even for the same date.
        var lines = File.ReadAllLines(file).ToList();
        string? day = null;
        var changed = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var m = TaskLine.Match(lines[i]);
            if (!m.Success)
            {
                if (lines[i].Trim().Length > 0 && !lines[i].StartsWith("## ", StringComparison.Ordinal))
                    day = null;
                continue;
            }
            var date = m.Groups[2].Value;
            // Example: "# Tasks", "", a task dated D1, a task dated D2. The first task gets "##
            // D1" above it, with no blank added because the line above is already blank. The
            // second follows a task, so a blank and "## D2" go in above it.
            if (day != date)
            {
                // With no heading directly above, insert one, plus a blank when the line above has
                // text; i is advanced past each insert so it keeps pointing at the task.
                if (i == 0 || !lines[i - 1].StartsWith("## ", StringComparison.Ordinal))
                {
                    if (i > 0 && lines[i - 1].Trim().Length > 0) { lines.Insert(i++, ""); }
                    lines.Insert(i, DayHeading(date)); i++;
                    changed = true;
                }
                else if (i > 1 && lines[i - 2].Trim().Length > 0 && TaskLine.IsMatch(lines[i - 2]))
                {
                    // A heading is already there but sits right under the previous day's task
                    // line, so only a separating blank is inserted, above the heading.
                    lines.Insert(i - 1, ""); i++; changed = true;
                }
            }
            day = date;
        }
        // Writing only on change leaves an already grouped file as it was.
        if (changed) File.WriteAllLines(file, lines, Utf8);
    }

    /// <summary>Re-separates Tasks.md by days — the tidy a v1 file gets on first open.</summary>
    public void TidyTasks()
    {
        // IOException is swallowed, so a locked or missing file leaves the tidy undone without an
        // error.
        try { if (File.Exists(TasksFile)) { EnsureMigrated(); SeparateDays(TasksFile); } }
        catch (IOException) { }
    }

    /// <summary>
    /// Writes the first line as "- **stamp** text" and the rest indented by two spaces, the shape
    /// StickyStart and GetStickies read back as one entry.
    /// </summary>
    private static void AppendEntry(StringBuilder body, string stamp, List<string> lines)
    {
        for (var n = 0; n < lines.Count; n++)
            body.Append(n == 0 ? "- **" + stamp + "** " + lines[n] : "  " + lines[n]).Append(Environment.NewLine);
    }

    public IReadOnlyList<TaskItem> GetTasks()
    {
        var list = new List<TaskItem>();
        try
        {
            EnsureMigrated();
            if (!File.Exists(TasksFile)) return list;
            var lines = File.ReadAllLines(TasksFile);
            for (var i = 0; i < lines.Length; i++)
            {
                // The array index is the task's line number in the file, which ToggleTask,
                // DeleteTask and CarryToToday take back.
                var task = ParseTask(lines[i], i);
                if (task is not null) list.Add(task);
            }
        }
        catch (IOException) { }
        // An IOException yields whatever tasks were parsed so far, possibly none.
        return list;
    }

    public static TaskItem? ParseTask(string? line, int lineIndex)
    {
        // A hand-edited date that is no day (2024-02-30) leaves the line plain text.
        DateOnly? Day(string s) => DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        // Groups: 1 is the tick, 2 the line's date, 3 the text, 4 the (from) date and 5 the (done)
        // date; the lazy text group lets the trailing parts split off. An unparseable line date
        // gives null, while an unparseable from or done date only drops that part.
        var m = TaskLine.Match(line ?? "");
        return m.Success && Day(m.Groups[2].Value) is { } date ? new TaskItem(lineIndex, m.Groups[1].Value == "x", date, m.Groups[3].Value,
            m.Groups[5].Success ? Day(m.Groups[5].Value) : null, m.Groups[4].Success ? Day(m.Groups[4].Value) : null) : null;
    }

    /// <summary>The open checklist and today's done ones.</summary>
    public (IReadOnlyList<TaskItem> Open, IReadOnlyList<TaskItem> DoneToday) TodayTasks()
    {
        var today = DateOnly.FromDateTime(_now());
        var all = GetTasks();
        // Open tasks of every day are included; ticked ones only when their done date is today, so
        // a ticked task without a done date never is.
        return (all.Where(t => !t.Done).ToList(), all.Where(t => t.Done && t.DoneDate == today).ToList());
    }

    public void ToggleTask(int lineIndex)
    {
        EnsureMigrated();
        if (!File.Exists(TasksFile)) return;
        var lines = File.ReadAllLines(TasksFile);
        if (lineIndex < 0 || lineIndex >= lines.Length) return;
        var line = lines[lineIndex];
        // Both "- [ ]" and the older "[ ]" shape are toggled, and whichever prefix was there is
        // kept.
        var prefix = line.StartsWith("- ", StringComparison.Ordinal) ? "- " : "";
        var rest = line[prefix.Length..];
        // Ticking appends today's done date. Unticking strips a done date only at the very end of
        // the line, so the text and any from date survive.
        if (rest.StartsWith("[ ]", StringComparison.Ordinal))
            lines[lineIndex] = prefix + "[x]" + rest[3..] + $" (done {_now():yyyy-MM-dd})";
        else if (rest.StartsWith("[x]", StringComparison.Ordinal))
            lines[lineIndex] = prefix + "[ ]" + Regex.Replace(rest[3..], @" \(done \d{4}-\d{2}-\d{2}\)$", "");
        else return;
        // Lines that are no checkbox return early, so only a real toggle rewrites the file and
        // raises Changed.
        File.WriteAllLines(TasksFile, lines, Utf8);
        Changed?.Invoke();
    }

    /// <summary>Removes one task line, and a date heading left holding nothing.</summary>
    public void DeleteTask(int lineIndex)
    {
        EnsureMigrated();
        if (!File.Exists(TasksFile)) return;
        var lines = File.ReadAllLines(TasksFile).ToList();
        // Only task lines can be deleted; an index that lands on a heading or blank does nothing.
        if (lineIndex < 0 || lineIndex >= lines.Count || !TaskLine.IsMatch(lines[lineIndex])) return;
        lines.RemoveAt(lineIndex);
        // The blank line the entry took with it leaves two around a spot that once held them —
        // close it together; a task without either blank is still whole and leaves it alone.
        var gap = lineIndex > 0 && lines[lineIndex - 1].Trim().Length == 0
               && (lineIndex >= lines.Count || lines[lineIndex].Trim().Length == 0);
        // Example: A, blank, X, blank, B with X deleted leaves two blanks between A and B; the
        // upper one goes because a task sits two lines up.
        if (gap && lineIndex > 1 && TaskLine.IsMatch(lines[lineIndex - 2]))
            lines.RemoveAt(lineIndex - 1);
        // A "## " heading is empty when it ends the file or is followed by a blank or another
        // heading.
        for (var i = lines.Count - 1; i >= 0; i--) // backwards, so a removal never shifts an unexamined line
            if (lines[i].StartsWith("## ", StringComparison.Ordinal)
                && (i + 1 >= lines.Count || lines[i + 1].Trim().Length == 0
                    || lines[i + 1].StartsWith("## ", StringComparison.Ordinal)))
            {
                lines.RemoveAt(i); // empty day heading (the blank under it goes next pass if it leaves two blanks)
                // Removing a heading that sat between two blanks leaves them adjacent, so one of
                // them is dropped.
                if (i < lines.Count && lines[i].Trim().Length == 0 && i > 0 && lines[i - 1].Trim().Length == 0)
                    lines.RemoveAt(i);
            }
        while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
        // Example: deleting the only task under the last heading leaves that heading last, so it
        // is removed, and trailing blanks are trimmed before the write.
        File.WriteAllLines(TasksFile, lines, Utf8);
        Changed?.Invoke();
    }

    /// <summary>Moves an older open task into today's checklist (for a list shown in a daily note).</summary>
    public bool CarryToToday(int lineIndex)
    {
        var today = DateOnly.FromDateTime(_now());
        // The task is looked up by line index in a fresh parse, so the index must come from the
        // current file.
        var task = GetTasks().FirstOrDefault(t => t.LineIndex == lineIndex);
        // Only open tasks dated before today move; ticked tasks and those dated today or later
        // return false.
        if (task is null || task.Done || task.Date >= today) return false;
        DeleteTask(lineIndex);
        // Delete, then re-add under today's heading. An earlier (from) date wins over the line's
        // own date, so a task carried twice still names the day it began.
        Add(NoteCategory.Task, $"{task.Text} (from {task.From ?? task.Date:yyyy-MM-dd})");
        return true;
    }

    /// <summary>Toggles a checkbox's line in a daily note — Tasks.md's own lines go through ToggleTask.</summary>
    public void ToggleCheckbox(string file, int lineIndex)
    {
        // Paths compare case-insensitively after full resolution, so any spelling of Tasks.md goes
        // through ToggleTask and its done dates.
        if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(TasksFile), StringComparison.OrdinalIgnoreCase))
        { ToggleTask(lineIndex); return; }
        if (!File.Exists(file)) return;
        var lines = File.ReadAllLines(file);
        if (lineIndex < 0 || lineIndex >= lines.Length) return;
        var line = lines[lineIndex];
        var n = line.IndexOf("[ ]", StringComparison.Ordinal);
        // An empty box is ticked only when nothing but "-" or "*" precedes it. Otherwise the first
        // "[x]" of either case anywhere on the line is unticked. Example: "* [ ] call" becomes "*
        // [x] call".
        if (n >= 0 && line[..n].Trim() is "" or "-" or "*")
            lines[lineIndex] = line[..n] + "[x]" + line[(n + 3)..];
        else if ((n = line.IndexOf("[x]", StringComparison.OrdinalIgnoreCase)) >= 0)
            lines[lineIndex] = line[..n] + "[ ]" + line[(n + 3)..];
        else return;
        File.WriteAllLines(file, lines, Utf8);
        Changed?.Invoke();
    }

    /// <summary>Every day a note was written, newest first.</summary>
    public IReadOnlyList<(DateOnly Date, string File)> DailyNotes()
    {
        EnsureMigrated();
        var list = new List<(DateOnly, string)>();
        if (!Directory.Exists(DailyFolder)) return list;
        // Only files named with a valid yyyy-MM-dd date are listed; other .md files in the folder
        // are ignored.
        foreach (var f in Directory.EnumerateFiles(DailyFolder, "*.md"))
            if (DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                list.Add((d, f));
        return list.OrderByDescending(x => x.Item1).ToList();
    }

    /// <summary>One daily file, gone — only ever one inside Daily/. Returns whether a file was removed.</summary>
    public bool DeleteDay(string file)
    {
        try
        {
            var full = Path.GetFullPath(file);
            // The trailing separator makes the prefix test require a file strictly inside the
            // folder, so the folder itself or a sibling whose name starts the same way is refused.
            if (!full.StartsWith(Path.GetFullPath(DailyFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(full)) return false;
            File.Delete(full);
            Changed?.Invoke();
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Holds only a date heading — nothing whose savings a log needs to keep.</summary>
    public static bool IsEmptyDay(string file)
    {
        // A day counts as empty when every nonblank line, after leading spaces, starts with "# ".
        // A "## " heading or any text keeps it, and a read error reports not empty, so the file is
        // kept.
        try { return !File.ReadAllLines(file).Any(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("# ", StringComparison.Ordinal)); }
        catch (IOException) { return false; }
    }

    /// <summary>Empty past days (a heading and nothing else) get cleared out.</summary>
    public int PruneEmptyDays(string? keep = null)
    {
        var removed = 0;
        var today = DateOnly.FromDateTime(_now());
        foreach (var (d, file) in DailyNotes())
        {
            // Today and later days are never pruned, even when empty.
            if (d >= today || !IsEmptyDay(file)) continue;
            // keep spares one file, compared by full path without regard to case.
            if (keep != null && string.Equals(Path.GetFullPath(keep), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase)) continue;
            // A failed delete is skipped and not counted, so removed reports only files actually
            // gone.
            try { File.Delete(file); removed++; }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // Changed is raised once for the whole batch, and not at all when nothing was removed.
        if (removed > 0) Changed?.Invoke();
        return removed;
    }

    public IReadOnlyList<Sticky> GetStickies()
    {
        var entries = new List<(DateTime?, List<string>)>();
        try
        {
            EnsureMigrated();
            if (!File.Exists(SideNotesFile)) return [];
            var lines = File.ReadAllLines(SideNotesFile).ToList();
            // The title line is dropped so it is not read as an undated sticky.
            if (lines.Count > 0 && lines[0].StartsWith("# ", StringComparison.Ordinal)) lines.RemoveAt(0);
            foreach (var line in lines)
            {
                var m = StickyStart.Match(line);
                // A dated line without a time gets midnight. A date and time that fail to parse
                // leave the line as ordinary text rather than a new entry.
                if (m.Success && DateTime.TryParseExact(m.Groups[1].Value + " " + (m.Groups[2].Success ? m.Groups[2].Value : "00:00"),
                        "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
                {
                    // Each dated line opens an entry. Lines before the first one form a single
                    // undated entry, and later lines continue the last entry with a two-space
                    // indent removed.
                    entries.Add((when, [m.Groups[3].Success ? m.Groups[3].Value : ""]));
                }
                else if (entries.Count == 0) { if (line.Trim().Length > 0) entries.Add((null, [line])); }
                else entries[^1].Item2.Add(line.StartsWith("  ", StringComparison.Ordinal) ? line[2..] : line);
            }
        }
        catch (IOException) { }
        // List position is the sticky's index, and trailing blank lines are trimmed from each
        // text.
        return entries.Select((e, i) => new Sticky(i, e.Item1, string.Join(Environment.NewLine, e.Item2).TrimEnd())).ToList();
    }

    private void SaveStickies(IReadOnlyList<Sticky> stickies)
    {
        // Rewrites the whole file from the list in the shape GetStickies reads, so order and
        // indexes follow the list given.
        Directory.CreateDirectory(Root);
        var body = new StringBuilder();
        body.Append("# Side notes").Append(Environment.NewLine).Append(Environment.NewLine);
        foreach (var s in stickies)
        {
            var lines = s.Text.Replace("\r\n", "\n").Split('\n');
            if (s.When is { } when)
            {
                // TrimEnd keeps an empty first line from leaving a trailing space; blank
                // continuation lines are written bare rather than indented.
                body.Append($"- **{when:yyyy-MM-dd HH:mm}** {lines[0]}".TrimEnd()).Append(Environment.NewLine);
                foreach (var l in lines.Skip(1)) body.Append(l.Length == 0 ? "" : "  " + l).Append(Environment.NewLine);
            }
            else foreach (var l in lines) body.Append(l).Append(Environment.NewLine); // an undated sticky
        }
        File.WriteAllText(SideNotesFile, body.ToString(), Utf8);
        Changed?.Invoke();
    }

    /// <summary>
    /// Appends a sticky stamped now, empty unless text is given, and returns its index, which is
    /// the last position.
    /// </summary>
    public int AddSticky(string text = "")
    {
        var list = GetStickies().ToList();
        list.Add(new Sticky(list.Count, _now(), text));
        SaveStickies(list);
        return list.Count - 1;
    }

    /// <summary>Collects side notes saved during a day into that day's sticky, instead of a heap of squares.</summary>
    private void AddToTodaysSticky(string text)
    {
        var list = GetStickies().ToList();
        var today = _now().Date;
        // Matches the first sticky whose stamp falls on today's date. Its text gains the new lines
        // on a new line, or takes them when it was empty; with no match, a new sticky stamped now
        // is added.
        var i = list.FindIndex(s => s.When is { } w && w.Date == today);
        if (i >= 0)
            list[i] = list[i] with { Text = list[i].Text.Length == 0 ? text : list[i].Text + Environment.NewLine + text };
        else list.Add(new Sticky(list.Count, _now(), text));
        SaveStickies(list);
    }

    public void UpdateSticky(int index, string text)
    {
        var list = GetStickies().ToList();
        // Unchanged text returns early, so there is no rewrite and no Changed event.
        if (index < 0 || index >= list.Count || list[index].Text == text) return;
        list[index] = list[index] with { Text = text };
        SaveStickies(list);
    }

    public void DeleteSticky(int index)
    {
        var list = GetStickies().ToList();
        // Stickies after the removed one each move down one index.
        if (index < 0 || index >= list.Count) return;
        list.RemoveAt(index);
        SaveStickies(list);
    }

    /// <summary>
    /// Gives SideNotes.md the title "# Side notes" and any other file "# " plus its base name, such
    /// as "# Tasks", each followed by a blank line.
    /// </summary>
    private static string Heading(string file) => Path.GetFileNameWithoutExtension(file) switch
    {
        "SideNotes" => "# Side notes" + Environment.NewLine + Environment.NewLine,
        var name => "# " + name + Environment.NewLine + Environment.NewLine,
    };

    /// <summary>
    /// One-time move of a v1 folder (and its Daily subfolder): each .txt gets a .md
    /// rebuilt from its lines, unless that .md already exists. A move that fails on
    /// disk is tried again on the next call.
    /// </summary>
    public void EnsureMigrated()
    {
        if (_migrated) return;
        _migrated = true; // even if it has to be retried — this is a one-off, not a polling one
        // Any IOException or access failure clears the flag so a later call tries again; .md files
        // already written are then skipped.
        try
        {
            // Only Root and Daily are covered, not deeper folders; each listing is copied to a
            // list before .md files are written beside it.
            foreach (var directory in new[] { Root, DailyFolder })
            {
                if (!Directory.Exists(directory)) continue;
                foreach (var txt in Directory.EnumerateFiles(directory, "*.txt").ToList())
                {
                    var md = Path.ChangeExtension(txt, ".md");
                    if (File.Exists(md)) continue; // already moved; leave the leftover alone
                    // The .txt is left in place, and only a new .md is written.
                    File.WriteAllText(md, ToMarkdown(File.ReadAllLines(txt), Path.GetFileNameWithoutExtension(txt)), Utf8);
                }
            }
        }
        catch (IOException) { _migrated = false; }
        catch (UnauthorizedAccessException) { _migrated = false; }
    }

    internal static string ToMarkdown(string[] lines, string name)
    {
        var body = new StringBuilder();
        var first = true;
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // The first line decides the title. A "Daily note - " line becomes the heading itself;
            // otherwise a heading from the name is added and the line is still converted below.
            if (first)
            {
                first = false;
                if (line.StartsWith("Daily note - ", StringComparison.Ordinal)) { body.Append("# ").Append(line).Append(Environment.NewLine).Append(Environment.NewLine); continue; }
                body.Append("# ").Append(name == "SideNotes" ? "Side notes" : name).Append(Environment.NewLine).Append(Environment.NewLine);
            }
            // Separator lines of ten or more dashes are dropped.
            if (Regex.IsMatch(line, @"^-{10,}$")) continue;
            // A "[stamp] text" entry, with a full date and time or a bare time, becomes "-
            // **stamp** text". Task lines get the list marker, and four-space continuation lines
            // become two-space ones, as AppendEntry writes them.
            var entry = Regex.Match(line, @"^\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}|\d{2}:\d{2})\] (.*)$");
            if (entry.Success) body.Append($"- **{entry.Groups[1].Value}** {entry.Groups[2].Value}");
            else if (TaskLine.IsMatch(line)) body.Append("- ").Append(line);
            else if (line.StartsWith("    ", StringComparison.Ordinal)) body.Append("  ").Append(line.TrimStart());
            else body.Append(line);
            body.Append(Environment.NewLine);
        }
        return body.ToString();
    }

    /// <summary>
    /// `- [ ] 2024-06-17  pick up the dry cleaning` (with or without the leading "- ") with optional `(from …)` and `(done …)` parts.
    /// </summary>
    private static readonly Regex TaskLine = new(@"^(?:- )?\[( |x)\] (\d{4}-\d{2}-\d{2})  (.*?)(?: \(from (\d{4}-\d{2}-\d{2})\))?(?: \(done (\d{4}-\d{2}-\d{2})\))?$", RegexOptions.Compiled);

    /// <summary>A list marker and/or checkbox a typed task line may start with ("- ", "[ ]", "- [x]"); stripped before saving.</summary>
    private static readonly Regex ChecklistMarker = new(@"^(?:[-*]\s*)?(?:\[[ xX]\]\s*)?", RegexOptions.Compiled);

    /// <summary>A typed task line that starts with a ticked checkbox ("- [x] pasta", "[X] pasta").</summary>
    private static readonly Regex DoneMarker = new(@"^(?:[-*]\s*)?\[[xX]\]", RegexOptions.Compiled);

    /// <summary>`- **2024-06-17 09:30** Idea` - a dated entry in SideNotes.md (the time is optional).</summary>
    private static readonly Regex StickyStart = new(@"^- \*\*(\d{4}-\d{2}-\d{2})(?: (\d{2}:\d{2}))?\*\*(?: (.*))?$", RegexOptions.Compiled);
}
