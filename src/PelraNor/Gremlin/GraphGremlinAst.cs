/*
 * Immutable records model a parsed query as one flat Query with optional filter, ordering, output
 * and limit parts, plus typed literals for predicate values.
 */
using System.Collections.Immutable;

namespace PelraNor.Gremlin;

/// <summary>Subset AST for Gremlin queries.</summary>
internal static class GraphGremlinAst
{
    internal sealed record Query(
        string? LabelFilter,
        ImmutableArray<HasPredicate> HasPredicates,
        OrderBySpec? OrderBy,
        bool Count,
        string? ValuesProperty,
        string? GroupCountProperty,
        int? Limit);

    internal sealed record HasPredicate(string Property, Literal Value);

    internal sealed record OrderBySpec(string Property, bool Ascending);

    /// <summary>
    /// Abstract base letting a HasPredicate value be one of the three sealed literal subtypes
    /// below.
    /// </summary>
    internal abstract record Literal;

    internal sealed record StringLiteral(string Value) : Literal;

    internal sealed record IntLiteral(long Value) : Literal;

    internal sealed record BoolLiteral(bool Value) : Literal;
}
