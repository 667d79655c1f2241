using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DeskPals.App.Util;

// line + word diff between two texts.
//
// the line pass trims the common lines at both ends and runs an LCS on
// what is left. a reordered line reads as added plus removed, as any
// line diff must. a changed line gets a second pass down to words.
// whitespace tokens are kept, and the inline parts that differ are
// marked as changed.
public static class TextDiff
{
    private static readonly Regex Tokens = new(@"\w+|\s+|[^\w\s]", RegexOptions.Compiled);

    // past this many grid cells the comparison is given up as too large.
    private const long MaxCells = 4_000_000;

    public static DiffResult Compare(string left, string right,
        bool ignoreWhitespace = false, bool ignoreCase = false)
    {
        var a = Lines(left);
        var b = Lines(right);

        // normalized keys, computed once.
        var ka = a.Select(x => Key(x, ignoreWhitespace, ignoreCase)).ToArray();
        var kb = b.Select(x => Key(x, ignoreWhitespace, ignoreCase)).ToArray();

        // common lines at the top and bottom are matched before the LCS runs.
        int head = 0;
        while (head < a.Count && head < b.Count && ka[head] == kb[head])
            head++;

        int tailA = a.Count, tailB = b.Count;
        while (tailA > head && tailB > head && ka[tailA - 1] == kb[tailB - 1])
        {
            tailA--;
            tailB--;
        }

        int n = tailA - head, m = tailB - head;
        // The grid is the LCS table that Script builds over the lines left after trimming, plus
        // one border row and column. With 2,000 lines left on each side that is 2,001 × 2,001 =
        // 4,004,001 cells, so the comparison is refused. A refusal carries no rows and zero
        // counts.
        if ((long)(n + 1) * (m + 1) > MaxCells)
            return new DiffResult(Array.Empty<DiffRow>(), 0, 0, 0, true);

        var script = Script(ka, kb, head, n, m);

        // Every row consumes at least one line from a or b, so a.Count + b.Count bounds the row
        // count.
        var rows = new List<DiffRow>(a.Count + b.Count);
        int ai = 0, bi = 0;

        void Common()
        {
            // Same rows show each side's own text, which can differ in case or spacing when those
            // are ignored.
            rows.Add(Same(a[ai], ai, b[bi], bi));
            ai++;
            bi++;
        }

        while (ai < head) Common();

        int added = 0, removed = 0, changed = 0;
        int i = 0;
        while (i < script.Count)
        {
            if (script[i] == 0)
            {
                Common();
                i++;
                continue;
            }

            // a run between matches is pooled and aligned so a changed
            // line stays with its neighbours instead of paired across.
            int runA = 0, runB = 0;
            while (i < script.Count && script[i] != 0)
            {
                if (script[i] == 1) runA++; else runB++;
                i++;
            }

            foreach (var (runLeft, runRight) in Align(a, ai, runA, b, bi, runB,
                         ignoreWhitespace, ignoreCase))
            {
                // Indices from Align are relative to the start of the run at ai and bi. Row line
                // numbers are 1-based.
                if (runLeft is { } li && runRight is { } ri)
                {
                    var (leftParts, rightParts) = Inline(a[ai + li], b[bi + ri],
                        ignoreWhitespace, ignoreCase);
                    rows.Add(new DiffRow(DiffKind.Changed,
                        ai + li + 1, bi + ri + 1, leftParts, rightParts));
                    changed++;
                }
                else if (runLeft is { } gone)
                {
                    rows.Add(new DiffRow(DiffKind.Removed,
                        ai + gone + 1, null, Whole(a[ai + gone], true),
                        Array.Empty<DiffPart>()));
                    removed++;
                }
                else
                {
                    // Align never yields a pair with both sides null, so when the left index is
                    // absent the right one is present.
                    var came = runRight!.Value;
                    rows.Add(new DiffRow(DiffKind.Added,
                        null, bi + came + 1, Array.Empty<DiffPart>(),
                        Whole(b[bi + came], true)));
                    added++;
                }
            }

            ai += runA;
            bi += runB;
        }

        while (ai < a.Count && bi < b.Count)
        {
            rows.Add(Same(a[ai], ai, b[bi], bi));
            ai++;
            bi++;
        }

        return new DiffResult(rows, added, removed, changed, false);
    }

    // a pair of lines scoring at least this is read as the one line
    // edited; anything lower reads as removed plus added.
    private const double Alike = 0.4;

    // how the lines inside one changed run line up before anything inside
    // them is compared. the run is aligned by similarity; a run too large
    // to score pair by pair is zipped by position.
    private static List<(int?, int?)> Align(List<string> a, int aStart, int gone,
        List<string> b, int bStart, int came, bool ignoreWhitespace, bool ignoreCase)
    {
        var pairs = new List<(int?, int?)>();

        // with nothing on one side every line is on the other.
        if (gone == 0 || came == 0 || (long)gone * came > 40_000)
        {
            // Runs above 40,000 pairs, such as 201 lines against 200, skip scoring. The first
            // Math.Min(gone, came) lines pair by position, and the surplus on the longer side is
            // removed or added.
            int zipped = Math.Min(gone, came);
            for (int i = 0; i < zipped; i++) pairs.Add((i, i));
            for (int i = zipped; i < gone; i++) pairs.Add((i, null));
            for (int i = zipped; i < came; i++) pairs.Add((null, i));
            return pairs;
        }

        var similar = new double[gone, came];
        for (int x = 0; x < gone; x++)
        {
            for (int y = 0; y < came; y++)
                similar[x, y] = Similarity(a[aStart + x], b[bStart + y], ignoreWhitespace, ignoreCase);
        }

        // a pair is worth its score and anything added or removed costs
        // nothing; the best total is built from the end of the run.
        var best = new double[gone + 1, came + 1];
        for (int x = gone - 1; x >= 0; x--)
        {
            for (int y = came - 1; y >= 0; y--)
            {
                // A pair below Alike is worth double.MinValue, so it never beats leaving both
                // lines unpaired.
                double paired = similar[x, y] >= Alike
                    ? similar[x, y] + best[x + 1, y + 1]
                    : double.MinValue;
                best[x, y] = Math.Max(paired, Math.Max(best[x + 1, y], best[x, y + 1]));
            }
        }

        int p = 0, q = 0;
        while (p < gone && q < came)
        {
            // this pair is on the optimal line only if drawing it adds
            // as much as passing on it.
            if (similar[p, q] >= Alike &&
                Math.Abs(best[p, q] - (similar[p, q] + best[p + 1, q + 1])) < 1e-9)
            {
                pairs.Add((p++, q++));
            }
            else if (best[p + 1, q] >= best[p, q + 1])
                pairs.Add((p++, null));
            else
                pairs.Add((null, q++));
        }
        while (p < gone) pairs.Add((p++, null));
        while (q < came) pairs.Add((null, q++));
        return pairs;
    }

    private static double Similarity(string l, string r, bool ignoreWhitespace, bool ignoreCase)
    {
        var kl = Tokens.Matches(l).Select(x => Key(x.Value, ignoreWhitespace, ignoreCase))
            .Where(x => x.Trim().Length > 0).ToArray();
        var kr = Tokens.Matches(r).Select(x => Key(x.Value, ignoreWhitespace, ignoreCase))
            .Where(x => x.Trim().Length > 0).ToArray();

        // Whitespace tokens were dropped above. Two lines with no other tokens, such as two blank
        // lines, score 1; one of them against a line with tokens scores 0.
        if (kl.Length == 0 || kr.Length == 0)
            return kl.Length == kr.Length ? 1 : 0;

        // too long to score; treated as unrelated.
        if ((long)kl.Length * kr.Length > 250_000) return 0;

        // the LCS table, read back: 2 * shared / (both lines).
        var table = new int[kl.Length + 1, kr.Length + 1];
        for (int x = kl.Length - 1; x >= 0; x--)
        {
            for (int y = kr.Length - 1; y >= 0; y--)
            {
                table[x, y] = kl[x] == kr[y]
                    ? table[x + 1, y + 1] + 1
                    : Math.Max(table[x + 1, y], table[x, y + 1]);
            }
        }
        // For example, "a b c" against "a b d" keeps 3 word tokens on each side with 2 shared,
        // giving 2 × 2 / 6 ≈ 0.67. That is above Alike, so the two lines pair as one edit.
        return 2.0 * table[0, 0] / (kl.Length + kr.Length);
    }

    private static DiffRow Same(string l, int li, string r, int ri) =>
        new(DiffKind.Same, li + 1, ri + 1, Whole(l, false), Whole(r, false));

    private static IReadOnlyList<DiffPart> Whole(string text, bool mark) =>
        new[] { new DiffPart(text, mark) };

    public static List<string> Lines(string text)
    {
        if (string.IsNullOrEmpty(text)) return new List<string>();
        // Both "\r\n" and a lone '\r' count as line breaks.
        var parts = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        // a trailing newline is not an empty last line of its own
        if (parts.Count > 0 && parts[^1].Length == 0) parts.RemoveAt(parts.Count - 1);
        // "x\n" gives one line, and null or empty text gives none.
        return parts;
    }

    private static string Key(string line, bool ignoreWhitespace, bool ignoreCase)
    {
        if (ignoreWhitespace) line = Regex.Replace(line.Trim(), @"\s+", " ");
        return ignoreCase ? line.ToLowerInvariant() : line;
    }

    // per-element edit script with a preference for deleting over
    // inserting. 0 is shared, 1 removed, 2 added.
    private static List<byte> Script(string[] ka, string[] kb, int start, int n, int m)
    {
        var t = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                t[i, j] = ka[start + i] == kb[start + j]
                    ? t[i + 1, j + 1] + 1
                    : Math.Max(t[i + 1, j], t[i, j + 1]);

        var script = new List<byte>(n + m);
        int p = 0, q = 0;
        while (p < n && q < m)
        {
            if (ka[start + p] == kb[start + q])
            {
                script.Add(0);
                p++;
                q++;
            }
            else if (t[p + 1, q] >= t[p, q + 1])
            {
                // A tie in the table also lands here, so within a run removals come before
                // additions.
                script.Add(1);
                p++;
            }
            else
            {
                script.Add(2);
                q++;
            }
        }
        while (p++ < n) script.Add(1);
        while (q++ < m) script.Add(2);
        return script;
    }

    private static (IReadOnlyList<DiffPart> Left, IReadOnlyList<DiffPart> Right) Inline(
        string l, string r, bool ignoreWhitespace, bool ignoreCase)
    {
        // The token pattern covers every character, so the parts built below join back into
        // exactly l and r.
        var ta = Tokens.Matches(l).Select(x => x.Value).ToArray();
        var tb = Tokens.Matches(r).Select(x => x.Value).ToArray();

        // a pathological line is marked whole rather than built on a
        // grid the size of its length squared.
        if ((long)(ta.Length + 1) * (tb.Length + 1) > MaxCells)
            return (Whole(l, true), Whole(r, true));

        // With ignoreWhitespace every whitespace token keys to an empty string, so differing
        // whitespace runs match one another and are never marked.
        var ka = ta.Select(x => Key(x, ignoreWhitespace, ignoreCase)).ToArray();
        var kb = tb.Select(x => Key(x, ignoreWhitespace, ignoreCase)).ToArray();

        var script = Script(ka, kb, 0, ta.Length, tb.Length);

        var left = new List<DiffPart>();
        var right = new List<DiffPart>();
        int a = 0, b = 0;
        foreach (var op in script)
        {
            if (op == 0)
            {
                Add(left, ta[a++], false);
                Add(right, tb[b++], false);
            }
            else if (op == 1) Add(left, ta[a++], true);
            else Add(right, tb[b++], true);
        }
        return (left, right);
    }

    private static void Add(List<DiffPart> parts, string text, bool mark)
    {
        // Neighbouring tokens with the same mark are merged, so each part is a maximal marked or
        // unmarked span.
        if (parts.Count > 0 && parts[^1].Mark == mark)
            parts[^1] = new DiffPart(parts[^1].Text + text, mark);
        else
            parts.Add(new DiffPart(text, mark));
    }
}
