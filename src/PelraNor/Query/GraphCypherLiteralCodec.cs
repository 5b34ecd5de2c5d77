/*
 * Maps a parsed Cypher literal and a target wire type to a cell value, returning a Result instead
 * of throwing when they do not match. The switch matches the literal's runtime type and the wire
 * type together. Strings map only to Utf8String and booleans only to Boolean. Integer literals map
 * to any of seven numeric wire types, and the three narrower integer targets go through
 * range-checked helpers. Every other pairing, such as a string literal against Int32, falls to the
 * last arm and becomes a Cypher error that names the wire type.
 */
using System;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor;
using LorrovexWire;

namespace PelraNor.Query;

/// <summary>
/// Converts Cypher literal AST nodes to <see cref="LorrovexCellValue"/> values.
/// </summary>
internal static class GraphCypherLiteralCodec
{
    internal static Result<LorrovexCellValue> TryToCell(GraphCypherAst.Literal literal, LorrovexWireType wireType)
    {
        ArgumentNullException.ThrowIfNull(literal);

        return (literal, wireType) switch
        {
            (GraphCypherAst.StringLiteral s, LorrovexWireType.Utf8String) =>
                Result.Success(LorrovexCellValue.Utf8String(s.Value)),
            (GraphCypherAst.BoolLiteral b, LorrovexWireType.Boolean) =>
                Result.Success(LorrovexCellValue.Boolean(b.Value)),
            (GraphCypherAst.IntLiteral i, LorrovexWireType.Int32) => TryInt32(i.Value),
            (GraphCypherAst.IntLiteral i, LorrovexWireType.Int64) => Result.Success(LorrovexCellValue.Int64(i.Value)),
            (GraphCypherAst.IntLiteral i, LorrovexWireType.UInt32) => TryUInt32(i.Value),
            (GraphCypherAst.IntLiteral i, LorrovexWireType.UInt64) => TryUInt64(i.Value),
            (GraphCypherAst.IntLiteral i, LorrovexWireType.Single) => Result.Success(LorrovexCellValue.Single(i.Value)),
            (GraphCypherAst.IntLiteral i, LorrovexWireType.Double) => Result.Success(LorrovexCellValue.Double(i.Value)),
            (GraphCypherAst.IntLiteral i, LorrovexWireType.Decimal) => Result.Success(LorrovexCellValue.Decimal(i.Value)),
            _ => Result.Error<LorrovexCellValue>(
                GraphErrors.Cypher($"Literal type is incompatible with wire kind '{wireType}'.")),
        };
    }

    private static Result<LorrovexCellValue> TryInt32(long value)
    {
        // Rejects values outside the signed 32-bit range before the cast, which would otherwise
        // wrap. For example, 3000000000 exceeds 2147483647 and returns an error rather than a
        // negative int.
        if (value is < int.MinValue or > int.MaxValue)
        {
            return Result.Error<LorrovexCellValue>(GraphErrors.Cypher("Integer literal does not fit Int32."));
        }
        return Result.Success(LorrovexCellValue.Int32((int)value));
    }

    private static Result<LorrovexCellValue> TryUInt32(long value)
    {
        // Negative values and anything above 4294967295 fail. So -1 returns an error, while
        // 4294967295 casts to uint.MaxValue.
        if (value is < 0 or > uint.MaxValue)
        {
            return Result.Error<LorrovexCellValue>(GraphErrors.Cypher("Integer literal does not fit UInt32."));
        }
        return Result.Success(LorrovexCellValue.UInt32((uint)value));
    }

    private static Result<LorrovexCellValue> TryUInt64(long value)
    {
        // Only the sign needs checking because every non-negative long fits in ulong. So
        // long.MaxValue passes, while -5 returns an error.
        if (value < 0)
        {
            return Result.Error<LorrovexCellValue>(GraphErrors.Cypher("Integer literal does not fit UInt64."));
        }
        return Result.Success(LorrovexCellValue.UInt64((ulong)value));
    }
}
