/*
 * Immutable records made by the planner: one expand operator per hop with its resolved edge-type
 * and end-label ids, and the full plan joining the seed, the expands, the passed-through RETURN
 * clauses and the explain output.
 */
using System.Collections.Immutable;
using PelraNor.Schema;
using LorrovexWire;

namespace PelraNor.Query;

internal sealed record GraphExpandOperator(
    string? EdgeTypeName,
    uint? EdgeTypeId,
    int MinHops,
    int MaxHops,
    string BindEndVariable,
    string? EndLabelName,
    uint? EndLabelId);

internal sealed record GraphPhysicalPlan(
    GraphSeedOperator Seed,
    ImmutableArray<GraphExpandOperator> Expands,
    ImmutableArray<GraphCypherAst.ReturnItem> ReturnItems,
    ImmutableArray<GraphCypherAst.HavingPredicate> Having,
    ImmutableArray<GraphCypherAst.OrderByItem> OrderBy,
    int? Skip,
    int? Limit,
    GraphExplainPlan Explain);
