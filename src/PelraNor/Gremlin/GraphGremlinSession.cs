/*
 * Binds a Gremlin parser and executor to the engine, secondary indexes and schema given to the
 * primary constructor. Both methods parse the text first and return the parser's error unchanged
 * when parsing fails. TryExecute then runs the traversal against the engine, while TryExplain asks
 * the executor only for a plan and does not use the engine.
 */
namespace PelraNor.Gremlin;

using PelraNor;
using PelraNor.Model;
using PelraNor.Query;
using PelraNor.Schema;
using PelraNor.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// Executes bounded Gremlin traversals over an immutable snapshot.
/// </summary>
internal sealed class GraphGremlinSession(
    LiveGraphEngine engine,
    GraphLiveSecondaryIndexes indexes,
    GraphSchemaRegistry schema)
{
    internal Result<GraphGremlinResult> TryExecute(string gremlin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gremlin);

        Result<GraphGremlinAst.Query> parseResult = GraphGremlinParser.TryParse(gremlin);
        if (!parseResult.IsSuccess(out GraphGremlinAst.Query? query, out IError? error))
        {
            return Result.Error<GraphGremlinResult>(error);
        }

        return GraphGremlinExecutor.TryExecute(query, engine, indexes, schema);
    }

    internal Result<GraphExplainPlan> TryExplain(string gremlin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gremlin);

        Result<GraphGremlinAst.Query> parseResult = GraphGremlinParser.TryParse(gremlin);
        if (!parseResult.IsSuccess(out GraphGremlinAst.Query? query, out IError? error))
        {
            return Result.Error<GraphExplainPlan>(error);
        }

        return GraphGremlinExecutor.TryExplain(query, indexes, schema);
    }
}
