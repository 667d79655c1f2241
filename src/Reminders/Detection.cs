namespace DeskPals.App.Reminders;

// A reminder worth keeping: what it is titled, the when as heard, and (when it is
// knowable) when it is due.
public sealed record Detection(
    string Title,
    string Phrase,
    DateOnly? Date,
    TimeOnly? Time,
    TimeOnly? Suggested = null,    // Date with no Time: a likely time for that day
    bool Before = false,           // "Before I leave": the limit to be ready by, not the moment to be told
    bool Repeats = false,          // "every day": noted, and read as a single reminder (until repeats are built)
    (string From, string To)? Fixed = null);
