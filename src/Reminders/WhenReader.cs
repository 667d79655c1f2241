using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DeskPals.App.Reminders;

/// <summary>
/// Reads the time out of a sentence.
/// </summary>
public static class WhenReader
{
    private const RegexOptions Options =
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // Months shorten how people write them, to three letters usually.
    // An alternation tries its options left to right and keeps whichever
    // matches, so the longer form goes first wherever the shorter is a
    // prefix of it: "aug" must not leave "ust" behind, and "sep" must not
    // leave "tember".
    private const string Months =
        @"(jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)";
    private const string Days =
        @"(monday|tuesday|wednesday|thursday|friday|saturday|sunday)";
    private const string Count =
        @"(\d{1,4}|an?|one|two|three|four|five|six|seven|eight|nine|ten)";
    private const string Lead =
        @"(?:\b(?:on|by|before|until|due)\s+)?";

    /// <summary>
    /// Every pattern runs with a timeout, so input that would keep one
    /// busy is given up on instead of holding the caller.
    /// </summary>
    private static Regex R(string pattern) => new(
        pattern, Options, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// The line without its list prefix and its trailing carried and done date stamps.
    /// </summary>
    public static string Plain(string line) => Carried.Replace(Prefix.Replace(line ?? "", "", 1), "").Trim();

    /// <summary>
    /// Null when the sentence is too short or too long, or names no time
    /// and asks for no reminder.
    /// </summary>
    public static Detection? Read(string line, DateTime now)
    {
        var text = Plain(line);
        // Measured after the list prefix and carried stamp come off.
        if (text.Length < 4 || text.Length > 300) return null;
        try { return ReadText(text, now); }
        // A sentence a pattern cannot finish with is not read as a time.
        catch (RegexMatchTimeoutException) { return null; }
        // A date that cannot be made is no date.
        catch (ArgumentOutOfRangeException) { return null; }
    }

    private static Detection? ReadText(string original, DateTime now)
    {
        var edits = new List<Edit>();
        var text = Fix(original, edits);
        var asks = Asks.IsMatch(text);
        if (!asks && Gone.IsMatch(text)) return null;

        var today = DateOnly.FromDateTime(now);
        var used = new List<Match>();
        DateOnly? date = null; TimeOnly? time = null, suggested = null;
        var before = false;
        var repeats = false;

        // The first match that overlaps nothing already taken.
        Match? Take(Regex pattern)
        {
            // Ranges are half-open: a match ending where another starts does not overlap it.
            // Matches are tried left to right.
            foreach (Match m in pattern.Matches(text))
                if (!used.Any(u => m.Index < u.Index + u.Length && u.Index < m.Index + m.Length))
                {
                    used.Add(m);
                    return m;
                }
            return null;
        }

        // "the 5th" is the next fifth from today on, within a year or so.
        bool NthInto(Match found)
        {
            var nthDay = int.Parse(found.Groups[1].Value);
            if (nthDay is < 1 or > 31) return false;
            if (found.Value.Contains("every", StringComparison.OrdinalIgnoreCase)
                || found.Value.Contains("each", StringComparison.OrdinalIgnoreCase)) repeats = true;

            // On 31 January, "the 30th" passes January because it is gone, and February because it
            // is too short, and lands on 30 March.
            var first = new DateOnly(today.Year, today.Month, 1);
            if (found.Value.Contains("next month", StringComparison.OrdinalIgnoreCase)) first = first.AddMonths(1);
            for (var tries = 0; tries < 14; tries++, first = first.AddMonths(1))
            {
                // A month too short for the day is skipped: asked in April for the 31st, the
                // answer is 31 May. Fourteen tries leave room for that even from next month.
                if (nthDay > DateTime.DaysInMonth(first.Year, first.Month)) continue;
                var candidate = new DateOnly(first.Year, first.Month, nthDay);
                if (candidate >= today) { date = candidate; return true; }
            }
            return false;
        }

        // "in 15 minutes" or "in half an hour" is a moment from now and
        // needs nothing else from the sentence.
        // A stamp in TimeSpan rather than a count of hours, so a sentence
        // asking for half an hour still names the right clock time.
        if (Take(InSpan) is Match span)
        {
            TimeSpan stamp = span.Groups[3].Success ? TimeSpan.FromMinutes(30)
                : span.Groups[2].Value.StartsWith("h", StringComparison.OrdinalIgnoreCase) ? TimeSpan.FromHours(Number(span.Groups[1].Value))
                : TimeSpan.FromMinutes(Number(span.Groups[1].Value));

            // "in 0 minutes" is zero. "in 9999 minutes", about a week, passes, and "in 9999 hours"
            // does not. "in an hour" and "in a minute" count one.
            if (stamp <= TimeSpan.Zero || stamp > TimeSpan.FromDays(30)) return null;
            // Nothing else is read: other day or time words stay in the title, and the time is cut
            // to the minute.
            var moment = now + stamp;

            var title1 = TitleOf(text, used);
            var phrase1 = Original(original, edits, span.Index, span.Index + span.Length);
            return new Detection(title1, phrase1,
                DateOnly.FromDateTime(moment), new TimeOnly(moment.Hour, moment.Minute),
                null, false, false, Corrected(edits, used));
        }

        // "the 5th of every month" is read before "every" can claim it.
        var monthly = false;
        // Peeked with Match rather than Take, so a fifth with no month after it stays free.
        // Nothing is taken yet at this point, so the Take that follows gets the same match.
        var nth = NthDay.Match(text);
        if (nth is { Success: true } && nth.Value.Contains("month", StringComparison.OrdinalIgnoreCase)
            && Take(NthDay) is { } namedDay)
        {
            if (!NthInto(namedDay)) return null;
            monthly = true;
        }

        // "every monday" repeats, starting from the next Monday.
        if (!monthly && Take(Every) is Match every)
        {
            repeats = true;
            var unit = every.Groups[2].Value.ToLowerInvariant();
            // "every 0 weeks" is read as every week. A count before a day name is matched but not
            // used: "every 2 mondays" is just the next Monday.
            var gap = every.Groups[1].Success
                ? Math.Max(1, int.Parse(every.Groups[1].Value)) : 1;
            // The first date is one gap ahead, not today: "every 2 weeks" starts in 14 days.
            // "every day" leaves the date open for the fill-in below.
            date = unit.StartsWith("day") ? null
                : unit.StartsWith("week") ? today.AddDays(7 * gap)
                : unit.StartsWith("month") ? today.AddMonths(gap)
                : unit.StartsWith("year") ? today.AddYears(gap)
                : Next(today, DayOf(unit), true);
        }

        if (date is null)
        {
            // The day after tomorrow is tried before tomorrow. Once "tomorrow" is taken, the
            // longer phrase would overlap it and could not be taken.
            if (Take(DayAfter) is not null) date = today.AddDays(2);
            else if (Take(Tomorrow) is not null) date = today.AddDays(1);
            else if (Take(Today) is not null) date = today;
            else if (Take(Tonight) is not null) { date = today; suggested = new TimeOnly(20, 0); }
            else if (Take(Iso) is Match iso)
            {
                // an explicit date that does not exist or has passed is said, not guessed across
                if (Make(int.Parse(iso.Groups[1].Value), int.Parse(iso.Groups[2].Value),
                        int.Parse(iso.Groups[3].Value)) is not DateOnly exact || exact < today) return null;
                date = exact;
            }
            else if (Take(MonthDay) is Match named)
            {
                if (Yearly(today, MonthOf(named.Groups[1].Value), int.Parse(named.Groups[2].Value),
                          named.Groups[3].Value) is DateOnly sameYear) date = sameYear;
                else return null;
            }
            else if (Take(DayMonth) is Match flipped)
            {
                if (Yearly(today, MonthOf(flipped.Groups[2].Value), int.Parse(flipped.Groups[1].Value),
                          flipped.Groups[3].Value) is DateOnly sameDay) date = sameDay;
                else return null;
            }
            // The culture's short date says which number comes first; a
            // first number above twelve cannot be the month.
            else if (Take(Slashed) is Match slashed)
            {
                var shifted = slashed.Groups[1].Success ? 1 : 4;
                var a = int.Parse(slashed.Groups[shifted].Value);
                var b = int.Parse(slashed.Groups[shifted + 1].Value);
                // A pattern starting with the day, such as "dd/MM/yyyy", is read day first. Any
                // other, including one starting with the year, is read month first.
                var dayFirst = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.TrimStart().StartsWith('d');
                var day = dayFirst ? a : b;
                var month = dayFirst ? b : a;
                // Swapped only when that makes both fit: "13/4" read month first becomes 13 April.
                // With both above twelve the date cannot be made, and the sentence is dropped.
                if (month > 12 && day <= 12) (day, month) = (month, day);
                if (Yearly(today, month, day, slashed.Groups[shifted + 2].Value) is DateOnly asked) date = asked;
                else return null;
            }
            else if (Take(Weekday) is Match day)
                date = Next(today, DayOf(day.Groups[2].Value), !day.Groups[1].Value.Equals("next", StringComparison.OrdinalIgnoreCase));
            else if (Take(ShortWeekday) is Match shorted)
                date = Next(today, DayOf(shorted.Groups[1].Value), !shorted.Value.StartsWith("next", StringComparison.OrdinalIgnoreCase));
            else if (Take(Weekend) is Match weekend)
            {
                // On a Sunday the weekend is today. On any other day it is the coming Saturday, or
                // today when today is Saturday.
                date = today.DayOfWeek == DayOfWeek.Sunday ? today : Next(today, DayOfWeek.Saturday, true);
                if (weekend.Groups[1].Value.StartsWith("next", StringComparison.OrdinalIgnoreCase)) date = date.Value.AddDays(7);
            }
            // "next week" is one Monday, not the week after this one.
            else if (Take(NextSpan) is Match coming)
                date = coming.Groups[1].Value.Equals("week", StringComparison.OrdinalIgnoreCase)
                    ? Next(today, DayOfWeek.Monday, false)
                    : new DateOnly(today.Year, today.Month, 1).AddMonths(1);   // "next month" is the month, from its first day
            // "in 2 days" is a day, not a moment: it keeps no time of its own.
            else if (Take(InDays) is Match relative)
            {
                var amount = Number(relative.Groups[1].Value);
                var unit = relative.Groups[2].Value.ToLowerInvariant();
                // "in 1 month" from 31 January is the last of February, since AddMonths keeps to
                // the month's end.
                if (amount is < 1 or > 400) return null;
                date = unit.StartsWith("day") ? today.AddDays(amount)
                    : unit.StartsWith("week") ? today.AddDays(7 * amount)
                    : today.AddMonths(amount);
            }
            // Named last: alone, "the 5th" is the fifth of whichever month
            // comes next.
            else if (Take(NthDay) is Match nth2 && !NthInto(nth2))
                return null;
        }

        // An hour with am or pm is a clock time whatever comes with it.
        if (Take(Clock) is Match clock)
        {
            var hour = int.Parse(clock.Groups[2].Value);
            var minute = clock.Groups[3].Success ? int.Parse(clock.Groups[3].Value) : 0;
            // An hour outside 1 to 12 with am or pm, such as "13pm", drops the whole reading, not
            // just the time.
            if (hour is < 1 or > 12 || minute > 59) return null;
            // hour % 12 makes 12am 0 and 12pm 12. 3pm is 3 + 12.
            hour = hour % 12 + (clock.Groups[4].Value.Equals("p", StringComparison.OrdinalIgnoreCase) ? 12 : 0);
            time = new TimeOnly(hour, minute);
            before = IsBefore(clock.Groups[1].Value);
        }
        // A clock in numbers is a time that was said.
        else if (Take(Clock24) is Match alone)
        {
            var hour = int.Parse(alone.Groups[2].Value);
            // A one-digit hour up to six is the afternoon: "at 3:00" is 15:00.
            if (hour is >= 1 and <= 6 && alone.Groups[2].Value.Length == 1) hour += 12;
            // "03:00" stays 3:00 because only a one-digit hour is moved, and "7:30" is past six
            // and stays morning.
            time = new TimeOnly(hour, int.Parse(alone.Groups[3].Value));
            before = IsBefore(alone.Groups[1].Value);
        }
        else if (Take(Named) is Match named)
        {
            // Midnight is 23:59, so it stays on the day that was named instead of becoming the
            // start of it.
            time = named.Groups[2].Value.Equals("midnight", StringComparison.OrdinalIgnoreCase)
                ? new TimeOnly(23, 59) : new TimeOnly(12, 0);
            before = IsBefore(named.Groups[1].Value);
        }
        // "at 6" is a clock time only at the end of the sentence or before
        // a day word; otherwise the number is given back to the title.
        else if (Take(BareHour) is Match bare)
        {
            var stated = int.Parse(bare.Groups[2].Value);
            var rest = text[(bare.Index + bare.Length)..].Trim().TrimEnd('.', '!', '?', ',', ';');
            var isClock = rest.Length == 0
                || Regex.IsMatch(rest, @"^(?:today|tomorrow|tonight|tmrw|monday|tuesday|wednesday|thursday|friday|saturday|sunday)\b", Options);

            if (stated is >= 1 and <= 23 && isClock)
            {
                // "tonight", or an afternoon, evening or night in the
                // sentence, makes the hour PM.
                var pm = suggested is not null;
                if (!pm)
                {
                    // Only the first part-of-day word in the sentence decides. It is looked at
                    // without being taken, so it is still free for the part-of-day step below.
                    var night = PartOfDay.Match(text);
                    pm = night is { Success: true } && night.Groups[1].Value.ToLowerInvariant()
                        is "afternoon" or "evening" or "night";
                }

                // Up to six is always the afternoon. Seven to eleven turn PM only with tonight or
                // an afternoon, evening or night. Twelve stays noon, and 13 to 23 are kept as
                // said. "at 5" is 17:00, "at 8" is 8:00, and "at 8 tonight" is 20:00.
                if (stated <= 12 && (stated <= 6 || (pm && stated < 12))) stated += 12;
                time = new TimeOnly(stated, 0);
                before = IsBefore(bare.Groups[1].Value);
            }
            else used.Remove(bare);
        }

        // A part of the day only suggests a time, and only when no clock
        // time was said; "this morning" also makes the date today.
        if (Take(PartOfDay) is Match partOfDay && time is null)
        {
            suggested ??= partOfDay.Groups[1].Value.ToLowerInvariant() switch
            {
                "morning" => new TimeOnly(9, 0),
                "afternoon" => new TimeOnly(14, 0),
                "evening" => new TimeOnly(18, 0),
                _ => new TimeOnly(20, 0),
            };
            if (date is null && partOfDay.Value.StartsWith("this", StringComparison.OrdinalIgnoreCase))
                date = today;
        }

        // With an ask but no time at all, a detection still comes back, with no date.
        if (date is null && time is null && !asks && !repeats) return null;
        // A time alone is today while it is still ahead, and tomorrow otherwise. A repeat with
        // neither date nor time starts tomorrow.
        if (date is null && (time is not null || repeats))
            date = time is { } stated && today.ToDateTime(stated) > now ? today : today.AddDays(1);
        // Only a date that was today to begin with gets here with a passed time. The time is
        // dropped, not moved to tomorrow: "today at 9am" read at 10:00 keeps today with no time.
        if (date == today && time is { } due && today.ToDateTime(due) <= now)
        {
            time = null;
            before = false;
        }

        var match = Asks.Match(text);
        var phrase = used.Count > 0
            ? Spanning(original, edits, text, used)
            : Original(original, edits, match.Index, match.Index + match.Length);
        var title = TitleOf(text, used);

        return new Detection(
            title,
            phrase,
            date,
            time,
            time is null ? suggested : null,
            before,
            repeats,
            Corrected(edits, used));
    }

    /// <summary>
    /// Reads a moment typed on its own - "tue 9", "tomorrow 14:30" - the
    /// way a reminder sentence is read. Null unless it names a day and
    /// lands after now.
    /// </summary>
    public static DateTime? ReadMoment(string words, DateTime now, TimeOnly usual)
    {
        var text = (words ?? "").Trim();
        if (text.Length == 0) return null;

        // A leading short day name gets "this", since ShortWeekday needs a word before it. "this"
        // also keeps today as a choice.
        text = Regex.Replace(text, @"^(mon|tue|tues|wed|thu|thur|thurs|fri|sat|sun)\b", "this $1", Options);
        // A lone "9" or "14:30" becomes a time said with "at", landing today or tomorrow.
        if (Regex.IsMatch(text, @"^\d{1,2}([:.]\d{2})?$")) text = "at " + text;
        // An hour after a day name, full or short, or "tomorrow" gets "at", so BareHour reads it at
        // the sentence end: "monday 5" becomes 17:00.
        text = Regex.Replace(text, @"(?<=(?:day|tomorrow|mon|tue|tues|wed|thu|thur|thurs|fri|sat|sun) )(\d{1,2})$", "at $1", Options);
        // "remind me" makes it an ask, so past-sounding words do not drop it. It also lifts short
        // input past the four-character minimum.
        var read = Read("remind me " + text, now);
        if (read?.Date is not { } day) return null;

        // Without a clock time the suggested one, and without that the usual one.
        var clock = read.Time ?? read.Suggested ?? usual;
        var moment = day.ToDateTime(clock);
        // A time already gone, or a usual time before now, gives null rather than rolling over.
        return moment > now ? moment : null;
    }

    private static bool IsBefore(string word) =>
        word.Equals("before", StringComparison.OrdinalIgnoreCase)
        || word.Equals("by", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A span that names two times has to remove the words between them
    /// too, or the title keeps half a clock time - "3-4 PM".
    /// </summary>
    private static string Spanning(string original, List<Edit> edits, string text, List<Match> used)
    {
        // Matches close together are one phrase even with a few characters between them, when the
        // span is at most six characters longer than the matches together.
        var first = used.Min(m => m.Index);
        var last = used.Max(m => m.Index + m.Length);
        // Matches far apart are not one phrase: then only the first one is used.
        if (last - first > used.Sum(m => m.Length) + 6) { var one = used.OrderBy(m => m.Index).First(); (first, last) = (one.Index, one.Index + one.Length); }
        return Original(original, edits, first, last);
    }

    // The words a near miss is corrected to.
    private static readonly string[] Vocabulary =
    [
        "tomorrow", "today", "tonight", "yesterday", "weekend", "monday",
        "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday",
        "january", "february", "september", "october", "november", "december",
        "midnight", "remind", "reminder",
    ];

    // Real words that sit close to a clock word and are left alone.
    private static readonly HashSet<string> Leave = new(StringComparer.OrdinalIgnoreCase)
    {
        "toady", "sundae", "sundays", "mondays", "tuesdays", "wednesdays", "thursdays", "fridays", "saturdays",
        "reminders", "reminded", "reminds", "reminding", "remand", "remands", "weekends", "tonights", "todays",
    };

    // Common misspellings, corrected outright.
    private static readonly Dictionary<string, string> Slips = new(StringComparer.OrdinalIgnoreCase)
    {
        ["tonite"] = "tonight",
        ["midnite"] = "midnight",
        ["tomorow"] = "tomorrow",
        ["tommorow"] = "tomorrow",
        ["tommorrow"] = "tomorrow",
        ["tomorrw"] = "tomorrow",
        ["tomarrow"] = "tomorrow",
        ["tomoro"] = "tomorrow",
        ["tomorro"] = "tomorrow",
        ["tmorrow"] = "tomorrow",
        ["tomrrow"] = "tomorrow",
        ["wensday"] = "wednesday",
        ["wednsday"] = "wednesday",
        ["wendsday"] = "wednesday",
        ["thurday"] = "thursday",
        ["thrusday"] = "thursday",
        ["thursdy"] = "thursday",
        ["saterday"] = "saturday",
    };

    /// <summary>
    /// Anchored at the start, so one prefix at most comes off. In order, each optional, it takes a
    /// marker or heading, a check box, a bold stamp, and a date followed by two spaces.
    /// </summary>
    private static readonly Regex Prefix = R(
        @"^\s*(?:[-*>]\s+|#{1,6}\s+)?(?:\[[ x]\]\s*)?(?:\*\*[\d:\- ]{4,16}\*\*\s*)?(?:\d{4}-\d{2}-\d{2}\s{2,})?");
    private static readonly Regex Carried = R(@"(?:\s*\((?:done|from) \d{4}-\d{2}-\d{2}\))+\s*$");
    private static readonly Regex Asks = R(
        @"\b(?:remind\s+me|reminder|don['’]?t\s+forget|do\s+not\s+forget|remember\s+to)\b");
    private static readonly Regex Gone = R(
        @"\b(?:yesterday|ago|last\s+(?:week|month|night|year|monday|tuesday|wednesday|thursday|friday|saturday|sunday))\b");
    private static readonly Regex InSpan = R(
        @"\bin\s+(?:" + Count + @"\s*(minutes?|mins?|hours?|hrs?)|(half\s+an\s+hour))\b");
    private static readonly Regex DayAfter = R(Lead + @"\b(?:the\s+)?day\s+after\s+tomorrow\b");
    private static readonly Regex Tomorrow = R(Lead + @"\b(?:tomorrow|tomorow|tmrw|tmr)\b");
    private static readonly Regex Today = R(Lead + @"\btoday\b");
    private static readonly Regex Tonight = R(@"\btonight\b");
    private static readonly Regex Weekend = R(Lead + @"\b(this\s+|next\s+|the\s+)?weekend\b");
    private static readonly Regex NextSpan = R(Lead + @"\bnext\s+(week|month)\b");
    private static readonly Regex InDays = R(@"\bin\s+" + Count + @"\s+(days?|weeks?|months?)\b");
    private static readonly Regex Every = R(
        Lead + @"\bevery\s+(?:(\d{1,2})\s+)?(days?|weeks?|months?|years?|" + Days + @")\b");
    private static readonly Regex Weekday = R(Lead + @"\b(?:(next|this|coming)\s+)?" + Days + @"\b");
    private static readonly Regex ShortWeekday = R(
        @"\b(?:on|by|before|next|this|coming)\s+(mon|tue|tues|wed|thu|thur|thurs|fri|sat|sun)\b");

    /// <summary>
    /// The lookahead keeps "may 10:30" from reading 10 as the day. Backing off to one digit fails
    /// at the word boundary, so the clock stays free for Clock24.
    /// </summary>
    private static readonly Regex MonthDay = R(
        Lead + @"\b" + Months + @"\.?\s+(\d{1,2})(?:st|nd|rd|th)?(?:,?\s+(\d{4}))?\b" + @"(?!:)");

    private static readonly Regex DayMonth = R(
        Lead + @"\b(\d{1,2})(?:st|nd|rd|th)?\s+(?:of\s+)?" + Months +
        @"\b" + @"\.?(?:,?\s+(\d{4}))?");

    private static readonly Regex Iso = R(Lead + @"\b(\d{4})-(\d{1,2})-(\d{1,2})\b");
    /// <summary>
    /// Without a lead word the year must be written, so a bare "3/4" is not a date. The first form
    /// fills groups 1 to 3, the second 4 to 6.
    /// </summary>
    private static readonly Regex Slashed = R(
        @"\b(?:on|by|before|until|due)\s+(\d{1,2})/(\d{1,2})(?:/(\d{2,4}))?\b|\b(\d{1,2})/(\d{1,2})/(\d{2,4})\b");
    /// <summary>
    /// The lookahead stops "the 3rd floor" and "the 5th of June" being read as a day of the month.
    /// </summary>
    private static readonly Regex NthDay = R(
        Lead + @"\bthe\s+(\d{1,2})(?:st|nd|rd|th)\b(?!\s+(?:floor|time|page|step|day|one|chapter|version|item|of\s+"
        + Months + @"))(?:\s+of\s+(?:every|each|the|this|next)\s+month)?");
    private static readonly Regex Clock = R(
        @"(?:\b(at|by|before|until)\s+)?\b(\d{1,2})(?:[:.](\d{2}))?\s*([ap])\.?m\b\.?");
    private static readonly Regex Clock24 = R(
        @"(?:\b(at|by|before|until)\s+)?(?<![\d:])\b([01]?\d|2[0-3]):([0-5]\d)\b(?![\d:])");
    private static readonly Regex Named = R(@"(?:\b(at|by|before|until)\s+)?\b(noon|midday|midnight)\b");
    /// <summary>
    /// Needs at, by or before. The lookahead leaves out amounts, ordinals, fractions and hours with
    /// am or pm, which Clock reads.
    /// </summary>
    private static readonly Regex BareHour = R(
        @"\b(at|by|before)\s+(\d{1,2})\b(?!\s*(?:%|:|/|-|\.\d|st\b|nd\b|rd\b|th\b|people|rupees|dollars|rs\b|[ap]\.?m))");
    private static readonly Regex PartOfDay = R(@"\b(?:(?:this|in\s+the)\s+)?(morning|afternoon|evening|night)\b");

    /// <summary>
    /// Words long enough to be worth correcting.
    /// </summary>
    private static readonly Regex LongWord = R(@"\b\p{L}{5,12}\b");

    // Where a correction sits in the corrected text and in the original,
    // and what it changed.
    private readonly record struct Edit(int NewStart, int NewLength, int OldStart, int OldLength,
                                        string From, string To);

    private static string Fix(string text, List<Edit> edits)
    {
        var built = new StringBuilder();
        var copied = 0;

        foreach (Match match in LongWord.Matches(text))
        {
            var token = match.Value;
            // Checked before the near-miss search, so these real words are never turned into clock
            // words. Words under five letters, such as "tmrw", are never corrected; the patterns
            // read those themselves.
            if (Leave.Contains(token)) continue;
            // A word that already is a clock word needs no mending.
            if (Vocabulary.Contains(token.ToLowerInvariant())) continue;

            // A known slip is corrected outright rather than measured.
            var fix = Slips.GetValueOrDefault(token) ?? Nearest(token.ToLowerInvariant());
            if (fix is null) continue;

            built.Append(text, copied, match.Index - copied);
            // The fix follows the case of the typed word: "TOMORO" gives "TOMORROW", and "Wensday"
            // gives "Wednesday".
            fix = token.All(char.IsUpper) ? fix.ToUpperInvariant()
                : char.IsUpper(token[0]) ? char.ToUpperInvariant(fix[0]) + fix[1..]
                : fix;
            // The new start is taken before the fix is appended, so it is where the fix begins in
            // the corrected text.
            edits.Add(new Edit(built.Length, fix.Length, match.Index, match.Length, token, fix));
            built.Append(fix);
            copied = match.Index + match.Length;
        }
        built.Append(text, copied, text.Length - copied);
        return built.ToString();
    }

    /// <summary>
    /// The closest known word with the same first letter and nearly the
    /// same length, or null when none is close enough.
    /// </summary>
    private static string? Nearest(string word)
    {
        string? winner = null;
        var best = int.MaxValue;
        foreach (var known in Vocabulary)
        {
            // A short word is allowed one edit, a longer one two.
            var most = known.Length <= 6 ? 1 : 2;
            // Only words with the same first letter and a length within one are compared. On equal
            // distance the earlier word in Vocabulary wins.
            if (word[0] != known[0] || Math.Abs(word.Length - known.Length) > 1) continue;
            var d = Distance(word, known, most);
            if (d <= most && d < best) { winner = known; best = d; }
        }
        return winner;
    }

    /// <summary>
    /// Damerau-Levenshtein, with the edit where two adjacent letters are
    /// swapped counted as one edit and not two.
    /// </summary>
    private static int Distance(string a, string b, int most)
    {
        var grid = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) grid[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) grid[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                grid[i, j] = Math.Min(Math.Min(grid[i - 1, j] + 1, grid[i, j - 1] + 1), grid[i - 1, j - 1] + cost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    grid[i, j] = Math.Min(grid[i, j], grid[i - 2, j - 2] + 1);
            }

        // Anything beyond the allowed distance counts as just beyond it.
        return Math.Min(grid[a.Length, b.Length], most + 1);
    }

    // Maps a position in the corrected text back onto the original; a
    // position inside a corrected word takes that word's whole extent.
    private static int Back(List<Edit> edits, int at, bool end)
    {
        // Edits arrive in order of position, as Fix adds them, so the running shift holds the
        // length change of every earlier correction. Example: "tomorow at 5" becomes "tomorrow at
        // 5". The edit spans 0 to 8 new and 0 to 7 old, so position 9, where "at" starts, maps
        // back to 8.
        var shift = 0;
        foreach (var e in edits)
        {
            if (at >= e.NewStart + e.NewLength) { shift += e.NewLength - e.OldLength; continue; }
            if (at <= e.NewStart) break;
            return end ? e.OldStart + e.OldLength : e.OldStart;
        }
        return at - shift;
    }

    private static string Original(string original, List<Edit> edits, int from, int to)
    {
        var start = Math.Clamp(Back(edits, from, false), 0, original.Length);
        var finish = Math.Clamp(Back(edits, to, true), start, original.Length);
        return original[start..finish].Trim();
    }

    /// <summary>
    /// Only a correction inside a taken phrase is reported, the first found, in lower case.
    /// </summary>
    private static (string, string)? Corrected(List<Edit> edits, List<Match> used)
    {
        foreach (var e in edits)
            if (used.Any(m => e.NewStart < m.Index + m.Length && m.Index < e.NewStart + e.NewLength))
                return (e.From.ToLowerInvariant(), e.To.ToLowerInvariant());
        return null;
    }

    /// <summary>
    /// What is left of the sentence once the time phrases and the ask
    /// are taken off, with its first letter raised.
    /// </summary>
    private static string TitleOf(string text, List<Match> used)
    {
        // Built from the corrected text, so misspellings outside the time phrase come out mended
        // too.
        var remaining = text;
        // Removed from the last match back, so the earlier indices still hold. A space stands in
        // so the words either side do not join.
        foreach (var span in used.OrderByDescending(m => m.Index))
            remaining = remaining.Remove(span.Index, span.Length).Insert(span.Index, " ");
        remaining = Regex.Replace(remaining, @"\s+", " ").Trim();
        // The title is the thing, not the ask: "remind me to", "don't
        // forget", "I need to" and the like come off the front. A title
        // made of nothing else falls back to the whole sentence.
        var stripped = Regex.Replace(remaining,
            @"^(?:please\s+)?(?:remind\s+me\s+(?:to\s+|about\s+|of\s+)?|reminder\s*:?\s*"
            + @"|(?:and\s+)?don['’]?t\s+forget\s+(?:to\s+|about\s+)?|do\s+not\s+forget\s+(?:to\s+)?"
            + @"|(?:i\s+)?(?:need\s+to\s+)?remember\s+to\s+|i\s+(?:need|have|got)\s+to\s+"
            + @"|i\s+(?:must|should)\s+|(?:need|have)\s+to\s+|must\s+)",
            "", Options);
        // The preposition that carried the time belongs to the time, so
        // one left hanging off the end goes with it.
        stripped = Regex.Replace(stripped, @"(?:\s+(?:on|at|by|before|until))+\s*(?=[.,;:!?]*$)", "", Options);
        var title = stripped.Trim().Trim(',', ';', ':', '-', '.', '!', ' ');
        title = Regex.Replace(title, @"\s+([,.;:!?])", "$1");
        if (title.Length == 0) title = text.Trim();
        return char.ToUpperInvariant(title[0]) + title[1..];
    }

    /// <summary>
    /// Digits, or a number written as a word up to ten; zero otherwise.
    /// </summary>
    private static int Number(string word)
    {
        if (int.TryParse(word, out var n)) return n;
        return word.ToLowerInvariant() switch
        {
            "a" or "an" or "one" => 1,
            "two" => 2,
            "three" => 3,
            "four" => 4,
            "five" => 5,
            "six" => 6,
            "seven" => 7,
            "eight" => 8,
            "nine" => 9,
            "ten" => 10,
            _ => 0,
        };
    }

    /// <summary>
    /// The first three letters decide, so full and short names both work. Any other word falls to
    /// Sunday.
    /// </summary>
    private static DayOfWeek DayOf(string name) => name.ToLowerInvariant()[..3] switch
    {
        "mon" => DayOfWeek.Monday,
        "tue" => DayOfWeek.Tuesday,
        "wed" => DayOfWeek.Wednesday,
        "thu" => DayOfWeek.Thursday,
        "fri" => DayOfWeek.Friday,
        "sat" => DayOfWeek.Saturday,
        _ => DayOfWeek.Sunday,
    };

    /// <summary>
    /// Zero for a name that is not a month. The Months pattern lets only real months through.
    /// </summary>
    private static int MonthOf(string name) =>
        Array.IndexOf(new[] { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" },
            name.ToLowerInvariant()[..3]) + 1;

    private static DateOnly Next(DateOnly from, DayOfWeek day, bool includeToday)
    {
        // Adding seven keeps the remainder non-negative: Friday to Monday is (1 - 5 + 7) % 7 = 3
        // days.
        var ahead = ((int)day - (int)from.DayOfWeek + 7) % 7;
        if (ahead == 0 && !includeToday) ahead = 7;
        return from.AddDays(ahead);
    }

    /// <summary>
    /// The month is checked before DaysInMonth, which throws for a month outside 1 to 12. Years
    /// outside 2000 to 2100 make no date.
    /// </summary>
    private static DateOnly? Make(int year, int month, int day)
        => year is >= 2000 and <= 2100 && month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month)
            ? new DateOnly(year, month, day) : null;

    /// <summary>
    /// Named without a year, a date is the next one from today on; with
    /// a year, it has to be today or later.
    /// </summary>
    private static DateOnly? Yearly(DateOnly today, int month, int day, string year)
    {
        if (year.Length > 0)
        {
            var y = int.Parse(year);
            // A two-digit year is taken in this century: 99 becomes 2099.
            if (y < 100) y += 2000;
            return Make(y, month, day) is { } asked && asked >= today ? asked : null;
        }
        // Five years are searched, so 29 February asked after a leap day still finds the next leap
        // year.
        for (var y = today.Year; y <= today.Year + 4; y++)
            if (Make(y, month, day) is DateOnly candidate && candidate >= today) return candidate;
        return null;
    }

}
