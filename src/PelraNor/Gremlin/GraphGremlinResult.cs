namespace PelraNor.Gremlin;

using System.Collections.Immutable;
using PelraNor.Model;
using PelraNor.Schema;
using LorrovexWire;

/// <summary>
/// Canonical, deterministic result of a Gremlin traversal execution.
/// </summary>
public sealed record GraphGremlinResult(
    ImmutableArray<GraphVertexId> Vertices,
    GraphAccessPathKind AccessPath,
    string IndexSignature,
    long? Count = null,
    ImmutableArray<LorrovexCellValue>? Values = null,
    ImmutableArray<GraphGremlinGroupCountEntry>? GroupCounts = null);
