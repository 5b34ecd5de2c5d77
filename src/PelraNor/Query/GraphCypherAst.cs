/*
 * Immutable records that hold a parsed graph query as data: a start node pattern, a chain of hops
 * to further node patterns, property filters, return items, aggregate filters, ordering and
 * paging. Being records, two trees with equal values compare equal.
 */
namespace PelraNor.Query;

internal static class GraphCypherAst
{
    /// <summary>
    /// Skip and Limit are nullable, so a query can carry neither, either or both.
    /// </summary>
    internal sealed record Query(
        NodePattern Start,
        System.Collections.Immutable.ImmutableArray<Hop> Hops,
        System.Collections.Immutable.ImmutableArray<WherePredicate> Where,
        System.Collections.Immutable.ImmutableArray<ReturnItem> ReturnItems,
        System.Collections.Immutable.ImmutableArray<HavingPredicate> Having,
        System.Collections.Immutable.ImmutableArray<OrderByItem> OrderBy,
        int? Skip,
        int? Limit);

    internal sealed record NodePattern(string? Variable, string? Label);

    /// <summary>
    /// Each hop stores a minimum and maximum hop count next to the node pattern it reaches.
    /// </summary>
    internal sealed record Hop(
        string? EdgeType,
        int MinHops,
        int MaxHops,
        NodePattern End);

    internal sealed record WherePredicate(string Variable, string Property, CompareOp Op, Literal Value);

    internal sealed record HavingPredicate(string Variable, string Property, CompareOp Op, Literal Value);

    /// <summary>
    /// Return items are a closed set of three record kinds, so consumers can switch on the concrete
    /// type.
    /// </summary>
    internal abstract record ReturnItem;
    internal sealed record ReturnVariable(string Variable) : ReturnItem;
    internal sealed record ReturnProperty(string Variable, string Property) : ReturnItem;
    /// <summary>
    /// Variable and Property may be null here, while Alias is always required.
    /// </summary>
    internal sealed record ReturnAggregate(AggregateKind Kind, string? Variable, string? Property, string Alias) : ReturnItem;

    internal sealed record OrderByItem(string Variable, string Property, bool Ascending);

    /// <summary>
    /// Integer literals are held as long.
    /// </summary>
    internal abstract record Literal;
    internal sealed record StringLiteral(string Value) : Literal;
    internal sealed record IntLiteral(long Value) : Literal;
    internal sealed record BoolLiteral(bool Value) : Literal;

    /// <summary>
    /// Both enums use byte as their underlying type.
    /// </summary>
    internal enum CompareOp : byte { Eq, Ne, Lt, Lte, Gt, Gte }
    internal enum AggregateKind : byte { Count, Sum, Min, Max, Avg }
}
