/*
 * Answers equality lookups on a label's vertices by keeping, for each schema index, an immutable
 * map from the index's leading-field value to a sorted set of vertex ids. WithVertex adds the new
 * id under each index of the vertex's label, and With rebinds the same maps to a new engine and
 * schema after writes that add no keys. TrySeek takes candidates from the first usable index, or
 * from a scan of the label, and Matching then checks every binding against the cells decoded from
 * the engine. Because scans and decoding read the engine held here, an instance must be paired
 * with the engine committed alongside it.
 */
using System.Collections.Immutable;
using LorrovexWire;
using PelraNor.Model;
using PelraNor.Schema;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>
/// The vertices a seek found, and how it found them.
/// </summary>
internal sealed class GraphVertexSeekResult(
    ImmutableArray<GraphVertexId> vertexIds,
    GraphAccessPathKind accessPath,
    string? indexSignature)
{
    internal ImmutableArray<GraphVertexId> VertexIds { get; } = vertexIds;

    internal GraphAccessPathKind AccessPath { get; } = accessPath;

    /// <summary>
    /// Null for a label scan; for an index seek, the Signature string of the index used.
    /// </summary>
    internal string? IndexSignature { get; } = indexSignature;
}

/// <summary>
/// The secondary indexes of the labels' schemas, each a map from its leading field's value to vertex ids.
/// Immutable: every added vertex returns new indexes, bound to the engine that holds the vertex.
/// </summary>
internal sealed class GraphLiveSecondaryIndexes
{
    /// <summary>
    /// Bound to an empty engine and an empty schema; the first write replaces them.
    /// </summary>
    internal static GraphLiveSecondaryIndexes Empty { get; } = new(
        LiveGraphEngine.Empty,
        GraphSchemaRegistry.Empty,
        ImmutableDictionary<string, ImmutableDictionary<LorrovexCellValue, ImmutableSortedSet<ulong>>>.Empty);

    private readonly LiveGraphEngine _engine;
    private readonly GraphSchemaRegistry _schema;
    /// <summary>
    /// The outer key is an index Signature, the inner key a leading-field cell, and the value holds
    /// vertex ids; for example "Person(name)" maps "Ann" to {1}.
    /// </summary>
    private readonly ImmutableDictionary<string, ImmutableDictionary<LorrovexCellValue, ImmutableSortedSet<ulong>>> _entries;

    private GraphLiveSecondaryIndexes(
        LiveGraphEngine engine,
        GraphSchemaRegistry schema,
        ImmutableDictionary<string, ImmutableDictionary<LorrovexCellValue, ImmutableSortedSet<ulong>>> entries)
    {
        _engine = engine;
        _schema = schema;
        _entries = entries;
    }

    /// <summary>
    /// Keeps the entries unchanged, since defining a label or adding an edge adds no keys.
    /// </summary>
    internal GraphLiveSecondaryIndexes With(LiveGraphEngine engine, GraphSchemaRegistry schema) => new(engine, schema, _entries);

    internal GraphLiveSecondaryIndexes WithVertex(
        LiveGraphEngine engine,
        GraphLabelPropertySchema labelSchema,
        ulong id,
        ImmutableArray<LorrovexCellValue> cells)
    {
        var entries = _entries;
        foreach (GraphIndexDescriptor index in labelSchema.Indexes)
        {
            string signature = Signature(labelSchema, index);
            // Only the leading field is keyed, so the other fields of a composite index are
            // checked later, in Matching.
            LorrovexCellValue key = cells[index.Fields[0].FieldOrdinal];
            if (!entries.TryGetValue(signature, out var keys))
            {
                keys = ImmutableDictionary<LorrovexCellValue, ImmutableSortedSet<ulong>>.Empty;
            }

            // A second vertex with the same key joins the existing set, so Ann as id 1 and another
            // Ann as id 3 give {1, 3}.
            entries = entries.SetItem(signature, keys.SetItem(key, keys.TryGetValue(key, out var ids) ? ids.Add(id) : [id]));
        }

        // The new instance keeps this instance's schema; only With takes a new registry.
        return new(engine, _schema, entries);
    }

    /// <summary>
    /// Finds the label's vertices that match every binding of <paramref name="spec"/>: from the first index whose
    /// leading field the spec binds, else by scanning the label.
    /// </summary>
    internal Result<GraphVertexSeekResult> TrySeek(string label, GraphIndexSeekSpec spec)
    {
        if (!_schema.TryGetLabelSchema(label, out GraphLabelPropertySchema? labelSchema) || labelSchema is null)
        {
            return Result.Error<GraphVertexSeekResult>(GraphErrors.Query($"No property schema for label '{label}'."));
        }

        // Indexes are tried in definition order, and a binding only selects an index when it names
        // that index's leading field.
        foreach (GraphIndexDescriptor index in labelSchema.Indexes)
        {
            foreach (GraphIndexEqualityBinding binding in spec.EqualityPrefix)
            {
                if (binding.FieldIndex != index.Fields[0].FieldOrdinal)
                {
                    continue;
                }

                string signature = Signature(labelSchema, index);
                // A key that is absent gives an empty candidate set and an empty IndexSeek result,
                // with no fallback to a scan.
                ImmutableSortedSet<ulong> candidates =
                    _entries.TryGetValue(signature, out var keys) && keys.TryGetValue(binding.Value, out var ids)
                        ? ids
                        : ImmutableSortedSet<ulong>.Empty;
                return Result.Success(new GraphVertexSeekResult(
                    Matching(candidates, labelSchema, spec), GraphAccessPathKind.IndexSeek, signature));
            }
        }

        // A label's id is its position in the engine catalog's label list.
        uint labelId = (uint)_engine.ToCatalog().Labels.IndexOf(label);
        List<ulong> scanned = [];
        // The scan visits every vertex in ascending id order, so its cost grows with the whole
        // graph rather than with the label.
        _engine.ForEachVertex((id, labelIds, _) =>
        {
            if (labelIds.Contains(labelId))
            {
                scanned.Add(id);
            }
        });

        return Result.Success(new GraphVertexSeekResult(
            Matching(scanned, labelSchema, spec), GraphAccessPathKind.LabelScan, null));
    }

    private ImmutableArray<GraphVertexId> Matching(
        IEnumerable<ulong> candidates,
        GraphLabelPropertySchema labelSchema,
        GraphIndexSeekSpec spec)
    {
        ImmutableArray<GraphVertexId>.Builder matched = ImmutableArray.CreateBuilder<GraphVertexId>();
        foreach (ulong id in candidates)
        {
            // Every binding is checked again, including the one the seek used; an id whose decode
            // fails, or a binding past the cell count, drops that id.
            if (_engine.TryDecodeVertexProperties(id, labelSchema.PropertyType).IsSuccess(out var cells, out _)
                && spec.EqualityPrefix.All(b => b.FieldIndex < cells.Length && cells[b.FieldIndex].Equals(b.Value)))
            {
                matched.Add(new GraphVertexId(id));
            }
        }

        return matched.ToImmutable();
    }

    /// <summary>
    /// Joins the label name and the index's field names, for example Person(name). The result is
    /// both the key in _entries and the string reported to callers.
    /// </summary>
    private static string Signature(GraphLabelPropertySchema labelSchema, GraphIndexDescriptor index) =>
        $"{labelSchema.LabelName}({string.Join(", ", index.Fields.Select(f => labelSchema.PropertyType.Fields[f.FieldOrdinal].NameUtf8))})";
}
