using System.Collections.Immutable;
using LorrovexWire;

namespace PelraNor.Query;

/// <summary>
/// Columns and rows of cells returned by a Cypher query.
/// </summary>
public sealed record GraphQueryResult(
    ImmutableArray<string> Columns,
    ImmutableArray<ImmutableArray<LorrovexCellValue>> Rows);

/// <summary>
/// One operator of an explain plan; <paramref name="ScanSelected"/> marks a label scan chosen for a filter.
/// </summary>
public sealed record GraphExplainNode(string Operator, string Detail, bool ScanSelected = false);

/// <summary>
/// The operators a query runs, in order.
/// </summary>
public sealed record GraphExplainPlan(ImmutableArray<GraphExplainNode> Nodes)
{
    /// <summary>True when any operator is a selected label scan.</summary>
    public bool HasScanWarning => Nodes.Any(n => n.ScanSelected);
}
