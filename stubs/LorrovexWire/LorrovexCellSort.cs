// Stand-in for the outside library LorrovexWire, which no registry serves here: the ordering of non-null key cells.
using Robotico.Result;
using Robotico.Result.Errors;

namespace LorrovexWire;

/// <summary>Orders cells of one wire type as sort keys.</summary>
public static class LorrovexCellSort
{
    /// <summary>
    /// Compares two non-null cells of wire type <paramref name="type"/>: negative, zero or positive.
    /// Strings compare by ordinal, booleans false before true, numbers by value.
    /// </summary>
    public static Result<int> TryCompareNonNullKey(LorrovexWireType type, in LorrovexCellValue left, in LorrovexCellValue right)
    {
        if (left.IsNull || right.IsNull)
        {
            return Result.Error<int>(new SortError("A null cell is not a sort key."));
        }

        if (left.WireType != type || right.WireType != type)
        {
            return Result.Error<int>(new SortError($"Cannot compare {left.WireType} with {right.WireType} as {type}."));
        }

        int sign = left.Raw is string a
            ? string.CompareOrdinal(a, (string)right.Raw!)
            : ((IComparable)left.Raw!).CompareTo(right.Raw);
        return Result.Success(Math.Sign(sign));
    }

    private sealed record SortError(string Message) : IError
    {
        public string Code => "LORROVEX_SORT";
    }
}
