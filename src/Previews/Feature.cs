namespace DeskPals.App.Previews;

/// <param name="Id">the feature's id</param>
/// <param name="Demo">the <see cref="Demos"/> name of its own little picture</param>
/// <param name="Place">where its lock button sits, e.g. "Settings tab · Desk behaviour"</param>
/// <param name="Points">a line per bullet, shown beside a gold square</param>
internal sealed record Feature(string Id, string Title, string Text, string Demo, string Place,
    string[]? Points = null);
