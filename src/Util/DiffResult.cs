namespace DeskPals.App.Util;

public enum DiffKind { Same, Added, Removed, Changed }

/// <summary>A run of text within one side of a row; Mark is set on the part that differs.</summary>
public sealed record DiffPart(string Text, bool Mark);

/// <summary>One line pair of the side-by-side view. Line numbers are 1-based, null on the side that has no line.</summary>
public sealed record DiffRow(DiffKind Kind, int? LeftNo, int? RightNo,
    IReadOnlyList<DiffPart> Left, IReadOnlyList<DiffPart> Right);

public sealed record DiffResult(IReadOnlyList<DiffRow> Rows, int Added, int Removed, int Changed, bool TooBig)
{
    public bool Identical => !TooBig && Added == 0 && Removed == 0 && Changed == 0;
}
