using System.Collections.Immutable;
using LorrovexWire;

namespace PelraNor.Schema;

/// <summary>
/// How a query reached its vertices.
/// </summary>
public enum GraphAccessPathKind
{
    LabelScan,
    IndexSeek,
}

/// <summary>
/// Sort direction of one field of a secondary index.
/// </summary>
public enum GraphIndexSortDirection
{
    Ascending,
    Descending,
}

/// <summary>
/// One field of a secondary index, by its ordinal in the label's property type.
/// </summary>
public readonly record struct GraphIndexSortField(ushort FieldOrdinal, GraphIndexSortDirection Direction);

/// <summary>
/// A secondary index on a label: its fields, leading field first.
/// </summary>
public sealed record GraphIndexDescriptor(bool IsUnique, ImmutableArray<GraphIndexSortField> Fields);

/// <summary>
/// A label's property fields and its secondary indexes.
/// </summary>
public sealed record GraphLabelPropertySchema(
    string LabelName,
    LorrovexRecordDescriptor PropertyType,
    ImmutableArray<GraphIndexDescriptor> Indexes);

/// <summary>
/// Label and edge type names; an id is the name's index.
/// </summary>
internal sealed record GraphCatalog(ImmutableArray<string> Labels, ImmutableArray<string> EdgeTypes);

/// <summary>
/// One equality on a property field.
/// </summary>
internal readonly record struct GraphIndexEqualityBinding(ushort FieldIndex, LorrovexCellValue Value);

/// <summary>
/// The equalities a seek binds, in field order.
/// </summary>
internal sealed record GraphIndexSeekSpec(ImmutableArray<GraphIndexEqualityBinding> EqualityPrefix);

/// <summary>
/// Builds seek specs from resolved equalities.
/// </summary>
internal static class GraphCompositeIndexSeek
{
    internal static GraphIndexSeekSpec BuildSpec(
        GraphLabelPropertySchema labelSchema,
        IEnumerable<(ushort FieldIndex, LorrovexCellValue Value)> equalities)
    {
        ArgumentNullException.ThrowIfNull(labelSchema);

        return new GraphIndexSeekSpec(
        [
            .. equalities
                .OrderBy(e => e.FieldIndex)
                .Select(e => new GraphIndexEqualityBinding(e.FieldIndex, e.Value)),
        ]);
    }
}

/// <summary>
/// The label property schemas of a database, in definition order.
/// </summary>
internal sealed class GraphSchemaRegistry
{
    internal static GraphSchemaRegistry Empty { get; } = new(ImmutableArray<GraphLabelPropertySchema>.Empty);

    private GraphSchemaRegistry(ImmutableArray<GraphLabelPropertySchema> labelSchemas) => LabelSchemas = labelSchemas;

    internal ImmutableArray<GraphLabelPropertySchema> LabelSchemas { get; }

    internal bool TryGetLabelSchema(string labelName, out GraphLabelPropertySchema? labelSchema)
    {
        labelSchema = LabelSchemas.FirstOrDefault(s => string.Equals(s.LabelName, labelName, StringComparison.Ordinal));
        return labelSchema is not null;
    }

    internal GraphSchemaRegistry With(GraphLabelPropertySchema labelSchema) => new(LabelSchemas.Add(labelSchema));
}
