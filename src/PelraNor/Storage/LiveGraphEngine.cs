/*
 * Holds a property graph as immutable collections: vertices sorted by id, out-edge lists keyed by
 * source vertex, and a catalog whose list positions serve as label and edge-type ids. Each With
 * method returns a new engine that reuses the collections it did not change, so readers holding an
 * older engine keep a fixed view. TryDecodeVertexProperties lines up a vertex's stored cells with
 * whatever descriptor the caller passes, and ForEachVertex and GetOutEdgesView serve scans and
 * traversals.
 */
using System.Collections.Immutable;
using LorrovexWire;
using PelraNor.Schema;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>
/// An immutable in-memory property graph: vertices with labels and property cells, and typed out-edges.
/// Every write returns a new engine, so a committed engine never changes under its readers.
/// </summary>
internal sealed class LiveGraphEngine
{
    internal static LiveGraphEngine Empty { get; } = new(
        new GraphCatalog(ImmutableArray<string>.Empty, ImmutableArray<string>.Empty),
        ImmutableSortedDictionary<ulong, Vertex>.Empty,
        ImmutableDictionary<ulong, ImmutableList<(ulong To, uint EdgeTypeId)>>.Empty);

    private readonly GraphCatalog _catalog;
    private readonly ImmutableSortedDictionary<ulong, Vertex> _vertices;
    private readonly ImmutableDictionary<ulong, ImmutableList<(ulong To, uint EdgeTypeId)>> _outEdges;

    private LiveGraphEngine(
        GraphCatalog catalog,
        ImmutableSortedDictionary<ulong, Vertex> vertices,
        ImmutableDictionary<ulong, ImmutableList<(ulong To, uint EdgeTypeId)>> outEdges)
    {
        _catalog = catalog;
        _vertices = vertices;
        _outEdges = outEdges;
    }

    internal IReadOnlyList<string> Labels => _catalog.Labels;

    internal GraphCatalog ToCatalog() => _catalog;

    internal bool ContainsVertex(ulong id) => _vertices.ContainsKey(id);

    /// <summary>
    /// labelId is the label's index in the catalog's Labels list.
    /// </summary>
    internal bool VertexHasLabel(ulong id, uint labelId) =>
        _vertices.TryGetValue(id, out Vertex? vertex) && vertex.LabelIds.Contains(labelId);

    /// <summary>Reads a vertex's cells in <paramref name="descriptor"/>'s field order; a field it was not written with reads as null.</summary>
    internal Result<ImmutableArray<LorrovexCellValue>> TryDecodeVertexProperties(ulong id, LorrovexRecordDescriptor descriptor)
    {
        if (!_vertices.TryGetValue(id, out Vertex? vertex))
        {
            return Result.Error<ImmutableArray<LorrovexCellValue>>(GraphErrors.Query($"Unknown vertex {id}."));
        }

        ImmutableArray<LorrovexCellValue>.Builder cells = ImmutableArray.CreateBuilder<LorrovexCellValue>(descriptor.Fields.Length);
        foreach (LorrovexFieldDescriptor field in descriptor.Fields)
        {
            // A requested field is found in the vertex's own descriptor by equality; if the vertex
            // has no such field, the cell reads as a null of that field's wire type. For example,
            // a vertex stored with (name) and read as (name, age) gives name followed by a null
            // age.
            int ordinal = vertex.Type.Fields.IndexOf(field);
            cells.Add(ordinal < 0 ? LorrovexCellValue.NullOf(field.WireType) : vertex.Cells[ordinal]);
        }

        // MoveToImmutable needs the count to equal the builder's capacity, and that holds because
        // exactly one cell is added per field.
        return Result.Success(cells.MoveToImmutable());
    }

    internal void ForEachVertex(Action<ulong, ImmutableArray<uint>, ImmutableArray<LorrovexCellValue>> visitor)
    {
        foreach (KeyValuePair<ulong, Vertex> pair in _vertices)
        {
            visitor(pair.Key, pair.Value.LabelIds, pair.Value.Cells);
        }
    }

    /// <summary>
    /// An unknown id, or a vertex with no out-edges, gives an empty list rather than an error.
    /// </summary>
    internal IReadOnlyList<(ulong To, uint EdgeTypeId)> GetOutEdgesView(ulong id) =>
        _outEdges.TryGetValue(id, out ImmutableList<(ulong To, uint EdgeTypeId)>? edges)
            ? edges
            : ImmutableList<(ulong To, uint EdgeTypeId)>.Empty;

    /// <summary>
    /// If the label is already present, the same engine is returned, so a label keeps its original
    /// id.
    /// </summary>
    internal LiveGraphEngine WithLabel(string label) =>
        _catalog.Labels.Contains(label)
            ? this
            : new(_catalog with { Labels = _catalog.Labels.Add(label) }, _vertices, _outEdges);

    internal LiveGraphEngine WithVertex(string label, LorrovexRecordDescriptor type, ImmutableArray<LorrovexCellValue> cells, out ulong id)
    {
        LiveGraphEngine engine = WithLabel(label);
        // Ids run 1, 2, 3 in insertion order, and this class has no removal, so count plus one is
        // never already in use.
        id = (ulong)_vertices.Count + 1;
        // The label id is read from the engine returned by WithLabel, whose catalog already holds
        // the label, so IndexOf finds it.
        Vertex vertex = new([(uint)engine._catalog.Labels.IndexOf(label)], type, cells);
        return new(engine._catalog, _vertices.Add(id, vertex), _outEdges);
    }

    internal LiveGraphEngine WithEdge(ulong from, ulong to, string edgeType)
    {
        GraphCatalog catalog = _catalog.EdgeTypes.Contains(edgeType)
            ? _catalog
            : _catalog with { EdgeTypes = _catalog.EdgeTypes.Add(edgeType) };
        (ulong To, uint EdgeTypeId) edge = (to, (uint)catalog.EdgeTypes.IndexOf(edgeType));
        // The edge is appended to the source's list, so adding the same edge twice keeps both
        // copies; only outgoing edges are stored.
        return new(catalog, _vertices, _outEdges.SetItem(from, _outEdges.TryGetValue(from, out var edges) ? edges.Add(edge) : [edge]));
    }

    /// <summary>
    /// Type is the descriptor the cells were written with, which TryDecodeVertexProperties uses to
    /// find each requested field.
    /// </summary>
    private sealed record Vertex(ImmutableArray<uint> LabelIds, LorrovexRecordDescriptor Type, ImmutableArray<LorrovexCellValue> Cells);
}
