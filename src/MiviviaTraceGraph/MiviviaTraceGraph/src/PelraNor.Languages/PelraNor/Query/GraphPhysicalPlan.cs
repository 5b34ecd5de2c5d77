using System.Collections.Immutable;

namespace PelraNor.Query;

internal sealed record GraphPhysicalPlan(
    GraphSeedOperator Seed,
    ImmutableArray<GraphExpandOperator> Expands,
    ImmutableArray<GraphCypherAst.ReturnItem> ReturnItems,
    ImmutableArray<GraphCypherAst.HavingPredicate> Having,
    ImmutableArray<GraphCypherAst.OrderByItem> OrderBy,
    int? Skip,
    int? Limit,
    GraphExplainPlan Explain);
