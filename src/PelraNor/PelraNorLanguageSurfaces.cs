using PelraNor.Diagnostics;
using PelraNor.Gremlin;
using PelraNor.Query;
using PelraNor.Rdf;
using PelraNor.Storage;
using Robotico.Result;
using System;
using System.Diagnostics;
using System.Threading;

namespace PelraNor;

/// <summary>
/// Committed-read language surfaces for read-only snapshot views.
/// </summary>
public static class GraphReadSnapshotLanguageExtensions
{
    #region methods

    /// <summary>
    /// Executes one read-only Cypher query against a compatible committed view.
    /// </summary>
    public static Result<GraphQueryResult> TryExecuteCypher(
        this GraphReadSnapshot view,
        string cypher,
        CancellationToken cancellationToken = default)
    {
        // The view is checked here so a null receiver raises ArgumentNullException rather than a
        // NullReferenceException. The cypher text is passed through unchecked.
        ArgumentNullException.ThrowIfNull(view);

        // A new session is built inside the callback for each call, so no session state carries
        // over between queries on the same view.
        return view.WithCommittedReadForLanguages(
            () => new GraphQuerySession(view.Engine, view.SecondaryIndexes, view.SchemaRegistry, view.Catalog).TryExecuteCypher(cypher),
            cancellationToken);
    }

    /// <summary>
    /// Builds one read-only explain plan from a compatible committed view.
    /// </summary>
    public static Result<GraphExplainPlan> TryExplainCypher(
        this GraphReadSnapshot view,
        string cypher,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(view);

        return view.WithCommittedReadForLanguages(
            () => new GraphQuerySession(view.Engine, view.SecondaryIndexes, view.SchemaRegistry, view.Catalog).TryExplainCypher(cypher),
            cancellationToken);
    }

    /// <summary>
    /// Suggests property indexes from Cypher text against a compatible committed view.
    /// </summary>
    public static Result<GraphIndexSuggestionResult> TrySuggestIndexesFromCypher(
        this GraphReadSnapshot view,
        string cypher,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(view);

        return view.WithCommittedReadForLanguages(
            () => GraphIndexAdvisor.TrySuggestFromCypher(cypher, view.Catalog, view.SchemaRegistry, view.SecondaryIndexes),
            cancellationToken);
    }

    /// <summary>
    /// Executes one read-only Gremlin traversal against a compatible committed view.
    /// </summary>
    public static Result<GraphGremlinResult> TryExecuteGremlin(
        this GraphReadSnapshot view,
        string gremlin,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(view);

        // Gremlin sessions take no catalog, unlike the Cypher session built from the same view.
        return view.WithCommittedReadForLanguages(
            () => new GraphGremlinSession(view.Engine, view.SecondaryIndexes, view.SchemaRegistry).TryExecute(gremlin),
            cancellationToken);
    }

    /// <summary>
    /// Builds one read-only explain plan from Gremlin text against a compatible committed view.
    /// </summary>
    public static Result<GraphExplainPlan> TryExplainGremlin(
        this GraphReadSnapshot view,
        string gremlin,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(view);

        return view.WithCommittedReadForLanguages(
            () => new GraphGremlinSession(view.Engine, view.SecondaryIndexes, view.SchemaRegistry).TryExplain(gremlin),
            cancellationToken);
    }

    /// <summary>
    /// Suggests property indexes from Gremlin text against a compatible committed view.
    /// </summary>
    public static Result<GraphIndexSuggestionResult> TrySuggestIndexesFromGremlin(
        this GraphReadSnapshot view,
        string gremlin,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(view);

        // The Gremlin advisor takes only schema and secondary indexes; the catalog is not passed.
        return view.WithCommittedReadForLanguages(
            () => GraphIndexAdvisor.TrySuggestFromGremlin(gremlin, view.SchemaRegistry, view.SecondaryIndexes),
            cancellationToken);
    }

    /// <summary>
    /// Executes one read-only SPARQL SELECT against a compatible committed view.
    /// </summary>
    public static Result<GraphSparqlSelectResult> TryExecuteSparql(
        this GraphReadSnapshot view,
        string sparql,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(view);

        // Each SPARQL form opens its own session over the view's RDF store and service client.
        return view.WithCommittedReadForLanguages(
            () => new GraphSparqlSession(view.RdfStore, view.SparqlServiceClient).TryExecuteSelect(sparql),
            cancellationToken);
    }

    /// <summary>
    /// Executes one read-only SPARQL ASK against a compatible committed view.
    /// </summary>
    public static Result<bool> TryAskSparql(
        this GraphReadSnapshot view,
        string sparql,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(view);

        return view.WithCommittedReadForLanguages(
            () => new GraphSparqlSession(view.RdfStore, view.SparqlServiceClient).TryAsk(sparql),
            cancellationToken);
    }

    /// <summary>
    /// Executes one read-only SPARQL CONSTRUCT against a compatible committed view.
    /// </summary>
    public static Result<GraphSparqlConstructResult> TryConstructSparql(
        this GraphReadSnapshot view,
        string sparql,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(view);

        return view.WithCommittedReadForLanguages(
            () => new GraphSparqlSession(view.RdfStore, view.SparqlServiceClient).TryConstruct(sparql),
            cancellationToken);
    }

    #endregion
}

/// <summary>
/// Live-database language surfaces backed by the current attached committed root.
/// </summary>
public static class PelraNorLiveDatabaseLanguageExtensions
{
    #region methods

    /// <summary>
    /// Executes one Cypher query against the current attached committed root.
    /// </summary>
    public static Result<GraphQueryResult> TryExecuteCypher(
        this PelraNorLiveDatabase db,
        string cypher,
        CancellationToken cancellationToken = default)
    {
        // The Cypher and Gremlin execute paths are the only ones here that are timed and offered
        // to the slow-query log; explain and suggest calls are not.
        ArgumentNullException.ThrowIfNull(db);

        // The stopwatch wraps the whole WithCommittedRoot call, so the elapsed time covers that
        // call as well as query execution.
        Stopwatch stopwatch = Stopwatch.StartNew();
        Result<GraphQueryResult> result = db.WithCommittedRoot(
            (root, _) => new GraphQuerySession(root.Engine, root.Secondary, root.Schema, root.Catalog).TryExecuteCypher(cypher),
            cancellationToken);
        stopwatch.Stop();

        // Only successful results reach TryRecordSlowQuery; a failed result is returned without
        // being logged.
        if (result.IsSuccess())
        {
            // The raw query text is passed along, so later suggestions from the log work from the
            // text exactly as submitted.
            db.TryRecordSlowQuery(GraphQueryLanguage.Cypher, cypher, stopwatch.Elapsed);
        }

        return result;
    }

    /// <summary>
    /// Builds an explain plan for one Cypher query against the current attached committed root.
    /// </summary>
    public static Result<GraphExplainPlan> TryExplainCypher(
        this PelraNorLiveDatabase db,
        string cypher,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        return db.WithCommittedRoot(
            (root, _) => new GraphQuerySession(root.Engine, root.Secondary, root.Schema, root.Catalog).TryExplainCypher(cypher),
            cancellationToken);
    }

    /// <summary>
    /// Suggests property indexes from Cypher text against the attached committed live root.
    /// </summary>
    public static Result<GraphIndexSuggestionResult> TrySuggestIndexesFromCypher(
        this PelraNorLiveDatabase db,
        string cypher,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        return db.WithCommittedRoot(
            (root, _) => GraphIndexAdvisor.TrySuggestFromCypher(cypher, root.Catalog, root.Schema, root.Secondary),
            cancellationToken);
    }

    /// <summary>
    /// Executes one read-only Gremlin traversal against the current attached committed root.
    /// </summary>
    public static Result<GraphGremlinResult> TryExecuteGremlin(
        this PelraNorLiveDatabase db,
        string gremlin,
        CancellationToken cancellationToken = default)
    {
        // Timing and logging here mirror the Cypher execute path, tagged with the Gremlin
        // language.
        ArgumentNullException.ThrowIfNull(db);

        Stopwatch stopwatch = Stopwatch.StartNew();
        Result<GraphGremlinResult> result = db.WithCommittedRoot(
            (root, _) => new GraphGremlinSession(root.Engine, root.Secondary, root.Schema).TryExecute(gremlin),
            cancellationToken);
        stopwatch.Stop();

        if (result.IsSuccess())
        {
            db.TryRecordSlowQuery(GraphQueryLanguage.Gremlin, gremlin, stopwatch.Elapsed);
        }

        return result;
    }

    /// <summary>
    /// Builds an explain plan from one Gremlin text expression against the current attached committed root.
    /// </summary>
    public static Result<GraphExplainPlan> TryExplainGremlin(
        this PelraNorLiveDatabase db,
        string gremlin,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        return db.WithCommittedRoot(
            (root, _) => new GraphGremlinSession(root.Engine, root.Secondary, root.Schema).TryExplain(gremlin),
            cancellationToken);
    }

    /// <summary>
    /// Suggests property indexes from Gremlin text against the attached committed live root.
    /// </summary>
    public static Result<GraphIndexSuggestionResult> TrySuggestIndexesFromGremlin(
        this PelraNorLiveDatabase db,
        string gremlin,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        return db.WithCommittedRoot(
            (root, _) => GraphIndexAdvisor.TrySuggestFromGremlin(gremlin, root.Schema, root.Secondary),
            cancellationToken);
    }

    /// <summary>
    /// Executes one SPARQL SELECT against the current attached committed root.
    /// </summary>
    public static Result<GraphSparqlSelectResult> TryExecuteSparql(
        this PelraNorLiveDatabase db,
        string sparql,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        // The SPARQL service client comes from the live database's peers, not from the committed
        // root the callback receives.
        return db.WithCommittedRoot(
            (root, _) => new GraphSparqlSession(root.Rdf, db.Peers.SparqlServiceClient).TryExecuteSelect(sparql),
            cancellationToken);
    }

    /// <summary>
    /// Executes one SPARQL ASK against the current attached committed root.
    /// </summary>
    public static Result<bool> TryAskSparql(
        this PelraNorLiveDatabase db,
        string sparql,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        return db.WithCommittedRoot(
            (root, _) => new GraphSparqlSession(root.Rdf, db.Peers.SparqlServiceClient).TryAsk(sparql),
            cancellationToken);
    }

    /// <summary>
    /// Executes one SPARQL CONSTRUCT against the current attached committed root.
    /// </summary>
    public static Result<GraphSparqlConstructResult> TryConstructSparql(
        this PelraNorLiveDatabase db,
        string sparql,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        return db.WithCommittedRoot(
            (root, _) => new GraphSparqlSession(root.Rdf, db.Peers.SparqlServiceClient).TryConstruct(sparql),
            cancellationToken);
    }

    /// <summary>
    /// Suggests property indexes from recent slow-query log entries (Cypher/Gremlin).
    /// </summary>
    public static Result<GraphIndexSuggestionResult> TrySuggestIndexesFromSlowQueryLog(this PelraNorLiveDatabase db)
    {
        // This method does not go through WithCommittedRoot, so disposal is checked here before
        // any peer is touched.
        ArgumentNullException.ThrowIfNull(db);
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);

        // The log is read before the gate is taken, so entries recorded after this point are not
        // considered.
        var entries = db.Peers.SlowQueries.Snapshot();

        // The catalog, schema and secondary indexes are all read under one read lock, so the
        // advisor sees them from the same moment. This path takes no cancellation token.
        db.Peers.Gate.EnterReadLock();
        try
        {
            return GraphIndexAdvisor.TrySuggestFromSlowQueryLog(
                entries,
                db.Peers.Engine.ToCatalog(),
                db.Schema,
                db.Peers.Indexes.Secondary);
        }
        finally
        {
            // Releasing in finally keeps the gate balanced even if the advisor throws.
            db.Peers.Gate.ExitReadLock();
        }
    }

    #endregion
}
