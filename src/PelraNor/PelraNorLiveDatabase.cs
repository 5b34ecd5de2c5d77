using System.Collections.Immutable;
using LorrovexWire;
using PelraNor.Diagnostics;
using PelraNor.Model;
using PelraNor.Rdf;
using PelraNor.Schema;
using PelraNor.Storage;
using Robotico.Result;

namespace PelraNor;

/// <summary>
/// Options for creating a live database.
/// </summary>
public sealed class PelraNorLiveOptions
{
    /// <summary>The client that SPARQL SERVICE patterns use for remote endpoints; none leaves them unconfigured.</summary>
    public ISparqlServiceClient? SparqlServiceClient { get; init; }

    /// <summary>A Cypher or Gremlin query that takes at least this long is recorded in the slow-query log.</summary>
    public TimeSpan SlowQueryThreshold { get; init; } = TimeSpan.FromMilliseconds(100);
}

/// <summary>
/// The committed state that one read sees.
/// </summary>
internal sealed record GraphCommittedRoot(
    LiveGraphEngine Engine,
    GraphLiveSecondaryIndexes Secondary,
    GraphSchemaRegistry Schema,
    GraphCatalog Catalog,
    RdfQuadStore Rdf);

/// <summary>
/// The parts of a live database that its surfaces share.
/// </summary>
internal sealed class PelraNorLivePeers
{
    internal LiveGraphEngine Engine { get; set; } = LiveGraphEngine.Empty;

    internal PelraNorLiveIndexes Indexes { get; } = new();

    internal ReaderWriterLockSlim Gate { get; } = new();

    internal GraphSlowQueryLog SlowQueries { get; } = new();

    internal ISparqlServiceClient? SparqlServiceClient { get; init; }
}

/// <summary>
/// The indexes of a live database.
/// </summary>
internal sealed class PelraNorLiveIndexes
{
    internal GraphLiveSecondaryIndexes Secondary { get; set; } = GraphLiveSecondaryIndexes.Empty;
}

/// <summary>
/// An embedded, in-memory graph database with an RDF quad store. Writes take the write lock and commit
/// a new immutable root; reads and snapshots see the root committed when they start.
/// </summary>
public sealed class PelraNorLiveDatabase : IDisposable
{
    private readonly TimeSpan _slowQueryThreshold;
    private RdfQuadStore _rdf = RdfQuadStore.Empty;

    private PelraNorLiveDatabase(PelraNorLiveOptions options)
    {
        _slowQueryThreshold = options.SlowQueryThreshold;
        Peers = new PelraNorLivePeers { SparqlServiceClient = options.SparqlServiceClient };
    }

    /// <summary>True once the database is disposed.</summary>
    public bool IsDisposed { get; private set; }

    internal GraphSchemaRegistry Schema { get; private set; } = GraphSchemaRegistry.Empty;

    internal PelraNorLivePeers Peers { get; }

    /// <summary>Creates an empty in-memory database.</summary>
    public static PelraNorLiveDatabase CreateInMemory(PelraNorLiveOptions? options = null) => new(options ?? new PelraNorLiveOptions());

    /// <summary>Defines a label's property fields and secondary indexes.</summary>
    public Result TryDefineLabel(GraphLabelPropertySchema labelSchema)
    {
        ArgumentNullException.ThrowIfNull(labelSchema);

        return Write(() =>
        {
            if (Schema.TryGetLabelSchema(labelSchema.LabelName, out _))
            {
                return Result.Error(GraphErrors.Query($"Label '{labelSchema.LabelName}' is already defined."));
            }

            if (labelSchema.Indexes.Any(i => i.Fields.IsDefaultOrEmpty
                    || i.Fields.Any(f => f.FieldOrdinal >= labelSchema.PropertyType.Fields.Length)))
            {
                return Result.Error(GraphErrors.Query($"An index of label '{labelSchema.LabelName}' names no field of it."));
            }

            Schema = Schema.With(labelSchema);
            Peers.Engine = Peers.Engine.WithLabel(labelSchema.LabelName);
            Peers.Indexes.Secondary = Peers.Indexes.Secondary.With(Peers.Engine, Schema);
            return Result.Success();
        });
    }

    /// <summary>Adds a vertex with a defined label and its property cells in the label's field order.</summary>
    public Result<GraphVertexId> TryAddVertex(string label, params ImmutableArray<LorrovexCellValue> properties)
    {
        ArgumentNullException.ThrowIfNull(label);

        GraphVertexId added = default;
        Result written = Write(() =>
        {
            if (!Schema.TryGetLabelSchema(label, out GraphLabelPropertySchema? labelSchema) || labelSchema is null)
            {
                return Result.Error(GraphErrors.Query($"Unknown label '{label}'."));
            }

            ImmutableArray<LorrovexFieldDescriptor> fields = labelSchema.PropertyType.Fields;
            if (properties.Length != fields.Length
                || fields.Where((field, i) => properties[i].WireType != field.WireType).Any())
            {
                return Result.Error(GraphErrors.Query($"Properties do not match the fields of label '{label}'."));
            }

            Peers.Engine = Peers.Engine.WithVertex(label, labelSchema.PropertyType, properties, out ulong id);
            Peers.Indexes.Secondary = Peers.Indexes.Secondary.WithVertex(Peers.Engine, labelSchema, id, properties);
            added = new GraphVertexId(id);
            return Result.Success();
        });

        return written.IsError(out var error) ? Result.Error<GraphVertexId>(error) : Result.Success(added);
    }

    /// <summary>Adds an edge of <paramref name="edgeType"/> from one vertex to another.</summary>
    public Result TryAddEdge(GraphVertexId from, GraphVertexId to, string edgeType)
    {
        ArgumentNullException.ThrowIfNull(edgeType);

        return Write(() =>
        {
            if (!Peers.Engine.ContainsVertex(from.Value) || !Peers.Engine.ContainsVertex(to.Value))
            {
                return Result.Error(GraphErrors.Query("An edge must join two existing vertices."));
            }

            Peers.Engine = Peers.Engine.WithEdge(from.Value, to.Value, edgeType);
            Peers.Indexes.Secondary = Peers.Indexes.Secondary.With(Peers.Engine, Schema);
            return Result.Success();
        });
    }

    /// <summary>Adds an RDF quad; adding one that is present changes nothing.</summary>
    public Result TryAddQuad(RdfQuad quad)
    {
        ArgumentNullException.ThrowIfNull(quad);

        return Write(() =>
        {
            _rdf = _rdf.With(quad);
            return Result.Success();
        });
    }

    /// <summary>Takes a read snapshot of the state committed now; later writes do not show in it.</summary>
    public GraphReadSnapshot OpenReadSnapshot() =>
        WithCommittedRoot((root, _) => new GraphReadSnapshot(root, Peers.SparqlServiceClient), CancellationToken.None);

    internal TResult WithCommittedRoot<TResult>(
        Func<GraphCommittedRoot, CancellationToken, TResult> read,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        cancellationToken.ThrowIfCancellationRequested();

        Peers.Gate.EnterReadLock();
        try
        {
            return read(new GraphCommittedRoot(Peers.Engine, Peers.Indexes.Secondary, Schema, Peers.Engine.ToCatalog(), _rdf), cancellationToken);
        }
        finally
        {
            Peers.Gate.ExitReadLock();
        }
    }

    internal bool TryRecordSlowQuery(GraphQueryLanguage language, string queryText, TimeSpan elapsed)
    {
        if (elapsed < _slowQueryThreshold)
        {
            return false;
        }

        Peers.SlowQueries.Record(new GraphSlowQueryEntry(language, queryText, elapsed));
        return true;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        Peers.Gate.Dispose();
    }

    private Result Write(Func<Result> change)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);

        Peers.Gate.EnterWriteLock();
        try
        {
            return change();
        }
        finally
        {
            Peers.Gate.ExitWriteLock();
        }
    }
}

/// <summary>
/// A read-only view of a live database's state as committed when the snapshot was taken.
/// </summary>
public sealed class GraphReadSnapshot
{
    private readonly GraphCommittedRoot _root;

    internal GraphReadSnapshot(GraphCommittedRoot root, ISparqlServiceClient? sparqlServiceClient)
    {
        _root = root;
        SparqlServiceClient = sparqlServiceClient;
    }

    internal LiveGraphEngine Engine => _root.Engine;

    internal GraphLiveSecondaryIndexes SecondaryIndexes => _root.Secondary;

    internal GraphSchemaRegistry SchemaRegistry => _root.Schema;

    internal GraphCatalog Catalog => _root.Catalog;

    internal RdfQuadStore RdfStore => _root.Rdf;

    internal ISparqlServiceClient? SparqlServiceClient { get; }

    internal TResult WithCommittedReadForLanguages<TResult>(Func<TResult> read, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return read();
    }
}
