/*
 * Builds every query-layer error as one private record carrying a short code and a message, with
 * one factory per error family that all go through Of. Callers see only the IError interface, so
 * they can tell families apart by the Code value alone.
 */
using Robotico.Result.Errors;

namespace PelraNor;

/// <summary>
/// Builds the coded errors that the language layer returns.
/// </summary>
internal static class GraphErrors
{
    internal static IError Cypher(string message) => Of("MGR_CYPHER", message);

    internal static IError Gremlin(string message) => Of("MGR_GREMLIN", message);

    internal static IError Query(string message) => Of("MGR_QUERY", message);

    internal static IError Sparql(string message) => Of("MGR_SPARQL", message);

    internal static IError SparqlFed(string message) => Of("MGR_SPARQL_FED", message);

    internal static IError Diag(string message) => Of("MGR_DIAG", message);

    /// <summary>
    /// Each named factory above passes its own fixed code here, and a caller may also pass any
    /// other code directly.
    /// </summary>
    internal static IError Of(string code, string message) => new GraphError(code, message);

    /// <summary>
    /// As a positional record, two errors with the same code and message compare equal.
    /// </summary>
    private sealed record GraphError(string Code, string Message) : IError;
}
