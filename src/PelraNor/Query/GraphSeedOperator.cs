/*
 * Immutable record holding a seed step's optional variable and label, its WHERE predicates and
 * index bindings, and whether to seek an index.
 */
using System.Collections.Immutable;
using PelraNor.Schema;

namespace PelraNor.Query;

internal sealed record GraphSeedOperator(
    string? BindVariable,
    string? LabelName,
    uint? LabelId,
    ImmutableArray<GraphCypherAst.WherePredicate> Where,
    ImmutableArray<GraphIndexEqualityBinding> WhereBindings,
    bool UseIndexSeek,
    string? IndexSignature);
