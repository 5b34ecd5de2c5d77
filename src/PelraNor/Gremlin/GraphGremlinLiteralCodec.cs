/*
 * Converts a parsed Gremlin literal into a wire cell value for one schema property wire type,
 * returning an error result instead of throwing when the pair does not fit. Integer literals are
 * carried as long, so the Int32, UInt32 and UInt64 targets go through range-checked helpers before
 * casting, while Int64 takes the value as is.
 */
namespace PelraNor.Gremlin;

using LorrovexWire;
using Robotico.Result;

/// <summary>
/// Validates literal compatibility against schema property wire types.
/// Does not perform schema resolution.
/// </summary>
internal static class GraphGremlinLiteralCodec
{
    internal static Result<LorrovexCellValue> TryToCell(
        GraphGremlinAst.Literal literal,
        LorrovexWireType wireType)
    {
        ArgumentNullException.ThrowIfNull(literal);

        // The literal and wire type are matched together as a tuple, and the first matching arm
        // wins. Any pair with no arm falls to the error, for example a StringLiteral against Int32
        // or an IntLiteral against Boolean.
        return (literal, wireType) switch
        {
            (GraphGremlinAst.StringLiteral s, LorrovexWireType.Utf8String) =>
                Result.Success<LorrovexCellValue>(LorrovexCellValue.Utf8String(s.Value)),

            (GraphGremlinAst.BoolLiteral b, LorrovexWireType.Boolean) =>
                Result.Success<LorrovexCellValue>(LorrovexCellValue.Boolean(b.Value)),

            (GraphGremlinAst.IntLiteral i, LorrovexWireType.Int32) =>
                TryInt32(i.Value),
            (GraphGremlinAst.IntLiteral i, LorrovexWireType.Int64) =>
                Result.Success<LorrovexCellValue>(LorrovexCellValue.Int64(i.Value)),
            (GraphGremlinAst.IntLiteral i, LorrovexWireType.UInt32) =>
                TryUInt32(i.Value),
            (GraphGremlinAst.IntLiteral i, LorrovexWireType.UInt64) =>
                TryUInt64(i.Value),

            _ => Result.Error<LorrovexCellValue>(GraphErrors.Gremlin(
                $"Literal type is incompatible with wire kind '{wireType}'.")),
        };
    }

    private static Result<LorrovexCellValue> TryInt32(long value)
    {
        // The check keeps the cast below from wrapping: 3000000000 exceeds int.MaxValue
        // (2147483647) and is rejected, while -5 passes.
        if (value is < int.MinValue or > int.MaxValue)
        {
            return Result.Error<LorrovexCellValue>(GraphErrors.Gremlin(
                "Integer literal does not fit Int32."));
        }

        return Result.Success<LorrovexCellValue>(LorrovexCellValue.Int32((int)value));
    }

    private static Result<LorrovexCellValue> TryUInt32(long value)
    {
        // Negative values and anything above 4294967295 are rejected, so -1 fails and 4294967295
        // is accepted.
        if (value is < 0 or > uint.MaxValue)
        {
            return Result.Error<LorrovexCellValue>(GraphErrors.Gremlin(
                "Integer literal does not fit UInt32."));
        }

        return Result.Success<LorrovexCellValue>(LorrovexCellValue.UInt32((uint)value));
    }

    private static Result<LorrovexCellValue> TryUInt64(long value)
    {
        // Only the sign needs checking, because every non-negative long fits in ulong.
        if (value < 0)
        {
            return Result.Error<LorrovexCellValue>(GraphErrors.Gremlin(
                "Integer literal does not fit UInt64."));
        }

        return Result.Success<LorrovexCellValue>(LorrovexCellValue.UInt64((ulong)value));
    }
}
