/*
 * Runs SPARQL text against one RdfQuadStore and passes the optional service client on to the
 * executor. Each entry point takes the same steps in order: it throws on null or blank text,
 * parses, checks that the parsed query has the expected form, and then hands the typed AST to the
 * matching GraphSparqlExecutor method. Parse failures are returned unchanged. A well-formed query
 * of the wrong form, such as an ASK passed to TryExecuteSelect, becomes a Sparql error and is
 * never executed.
 */
using System;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor;
using PelraNor.Rdf;

namespace PelraNor.Rdf;

/// <summary>
/// Stateful SPARQL executor for one embedded store session.
/// </summary>
internal sealed class GraphSparqlSession
{
    private readonly RdfQuadStore _store;
    /// <summary>
    /// Null when no client is given; it is passed unchanged to every executor call.
    /// </summary>
    private readonly ISparqlServiceClient? _serviceClient;

    public GraphSparqlSession(RdfQuadStore store, ISparqlServiceClient? serviceClient = null)
    {
        _store = store;
        _serviceClient = serviceClient;
    }

    internal Result<GraphSparqlSelectResult> TryExecuteSelect(string sparql)
    {
        // Null, empty or whitespace-only text throws ArgumentException instead of returning an
        // error Result, so callers must check it first.
        ArgumentException.ThrowIfNullOrWhiteSpace(sparql);

        var parse = GraphSparqlParser.TryParse(sparql);
        if (!parse.IsSuccess(out var query, out var err)) return Result.Error<GraphSparqlSelectResult>(err!);
        if (query is not GraphSparqlAst.SelectQuery select)
        {
            return Result.Error<GraphSparqlSelectResult>(GraphErrors.Sparql("Expected a SELECT query."));
        }
        return GraphSparqlExecutor.TrySelect(select, _store, _serviceClient);
    }

    internal Result<bool> TryAsk(string sparql)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sparql);

        var parse = GraphSparqlParser.TryParse(sparql);
        if (!parse.IsSuccess(out var query, out var err)) return Result.Error<bool>(err!);
        if (query is not GraphSparqlAst.AskQuery ask)
        {
            return Result.Error<bool>(GraphErrors.Sparql("Expected an ASK query."));
        }
        return GraphSparqlExecutor.TryAsk(ask, _store, _serviceClient);
    }

    internal Result<GraphSparqlConstructResult> TryConstruct(string sparql)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sparql);

        var parse = GraphSparqlParser.TryParse(sparql);
        if (!parse.IsSuccess(out var query, out var err)) return Result.Error<GraphSparqlConstructResult>(err!);
        if (query is not GraphSparqlAst.ConstructQuery construct)
        {
            return Result.Error<GraphSparqlConstructResult>(GraphErrors.Sparql("Expected a CONSTRUCT query."));
        }
        return GraphSparqlExecutor.TryConstruct(construct, _store, _serviceClient);
    }
}
