/*
 * Checks TextDiff.Compare, a line diff that lines up rows, marks the changed words inside a
 * changed row and counts additions, removals and changes. Each row carries a line number for each
 * side, null where that side has no line.
 */
using DeskPals.App.Util;

namespace DeskPals.Tests;

public class TextDiffTests
{
    [Fact]
    public void Compare_marks_added_removed_and_changed_rows()
    {
        // The middle lines differ by one word, so they pair as one Changed row with only that word
        // marked, not a removal plus an addition.
        var r = TextDiff.Compare("alpha\nthe quick brown fox\ngamma", "alpha\nthe slow brown fox\ngamma\ndelta");

        Assert.Equal([DiffKind.Same, DiffKind.Changed, DiffKind.Same, DiffKind.Added], r.Rows.Select(x => x.Kind));
        Assert.Equal((1, 0, 1), (r.Added, r.Removed, r.Changed));
        var changed = r.Rows[1];
        Assert.Equal((2, 2), (changed.LeftNo, changed.RightNo));
        Assert.Equal("quick", Assert.Single(changed.Left, p => p.Mark).Text);
        Assert.Equal("slow", Assert.Single(changed.Right, p => p.Mark).Text);
        Assert.Null(r.Rows[3].LeftNo);

        var removed = TextDiff.Compare("a\nb\nc", "a\nc");
        Assert.Equal((0, 1, 0), (removed.Added, removed.Removed, removed.Changed));
        Assert.Equal(DiffKind.Removed, removed.Rows[1].Kind);
    }

    [Fact]
    public void Ignoring_case_and_space_makes_such_lines_the_same()
    {
        Assert.False(TextDiff.Compare("Hello  World", "hello world").Identical);
        Assert.True(TextDiff.Compare("Hello  World", "hello world", ignoreWhitespace: true, ignoreCase: true).Identical);
        // Ignoring whitespace alone is not enough, since the case still differs.
        Assert.False(TextDiff.Compare("Hello  World", "hello world", ignoreWhitespace: true).Identical);
    }

    [Fact]
    public void Identical_texts_have_no_differences_and_too_large_ones_are_refused()
    {
        // CRLF against LF and a trailing newline make no difference.
        var same = TextDiff.Compare("a\r\nb\n", "a\nb");
        Assert.True(same.Identical);
        Assert.All(same.Rows, r => Assert.Equal(DiffKind.Same, r.Kind));

        // 2001 lines a side with none in common are refused: TooBig is set, there are no rows and
        // Identical is false.
        var left = string.Join("\n", Enumerable.Range(0, 2001).Select(i => "left " + i));
        var right = string.Join("\n", Enumerable.Range(0, 2001).Select(i => "right " + i));
        var big = TextDiff.Compare(left, right);
        Assert.True(big.TooBig);
        Assert.False(big.Identical);
        Assert.Empty(big.Rows);
    }
}
