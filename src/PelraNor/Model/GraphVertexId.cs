namespace PelraNor.Model;

/// <summary>
/// Identifies one vertex of a live graph.
/// </summary>
public readonly record struct GraphVertexId(ulong Value);
