/*
 * Turns Cypher text into a physical plan by parsing it and then planning against the catalog,
 * schema and secondary indexes. It then either runs that plan on the live engine or returns the
 * plan's explain form. Both entry points share one plan-building path, so parse and plan failures
 * come back as the same failed Result. The four collaborators are set once in the constructor and
 * kept for the session's life.
 */
using PelraNor.Model;
using PelraNor.Schema;
using PelraNor.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Query;

internal sealed class GraphQuerySession
{
    private readonly LiveGraphEngine engine;
    private readonly GraphLiveSecondaryIndexes indexes;
    private readonly GraphSchemaRegistry schema;
    private readonly GraphCatalog catalog;

    public GraphQuerySession(
        LiveGraphEngine engine,
        GraphLiveSecondaryIndexes indexes,
        GraphSchemaRegistry schema,
        GraphCatalog catalog)
    {
        this.engine = engine;
        this.indexes = indexes;
        this.schema = schema;
        this.catalog = catalog;
    }

    internal Result<GraphQueryResult> TryExecuteCypher(string cypher)
    {
        Result<GraphPhysicalPlan> planResult = TryBuildPlan(cypher);
        if (!planResult.IsSuccess(out GraphPhysicalPlan plan, out IError error))
        {
            return Result.Error<GraphQueryResult>(error);
        }

        return GraphQueryExecutor.TryExecute(plan, engine, indexes, schema);
    }

    internal Result<GraphExplainPlan> TryExplainCypher(string cypher)
    {
        Result<GraphPhysicalPlan> planResult = TryBuildPlan(cypher);
        if (!planResult.IsSuccess(out GraphPhysicalPlan plan, out IError error))
        {
            return Result.Error<GraphExplainPlan>(error);
        }

        // Returns the plan's Explain value without running anything on the engine.
        return Result.Success(plan.Explain);
    }

    private Result<GraphPhysicalPlan> TryBuildPlan(string cypher)
    {
        // Null, empty or whitespace text throws here instead of producing an error Result, unlike
        // parse and plan failures.
        ArgumentException.ThrowIfNullOrWhiteSpace(cypher);

        Result<GraphCypherAst.Query> parseResult = GraphCypherParser.TryParse(cypher);
        if (!parseResult.IsSuccess(out GraphCypherAst.Query ast, out IError error))
        {
            return Result.Error<GraphPhysicalPlan>(error);
        }

        return GraphCypherPlanner.TryPlan(ast, catalog, schema, indexes);
    }
}
