/*
 * Turns a parsed Cypher query into a physical plan. It first resolves the start label against the
 * catalog and checks the WHERE predicates against that label's property schema. It then offers the
 * equality predicates to the live secondary indexes for a seek, and turns each hop into an expand
 * operator. Alongside, it builds explain nodes in a fixed order: seek or scan, filter, expands,
 * aggregation, HAVING, ORDER BY, SKIP and LIMIT. Any resolution failure returns an error result
 * instead of a plan, and null arguments throw.
 */
using System.Collections.Immutable;
using PelraNor;
using PelraNor.Model;
using PelraNor.Schema;
using PelraNor.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Query;

internal static class GraphCypherPlanner
{
    internal static Result<GraphPhysicalPlan> TryPlan(
        GraphCypherAst.Query query,
        GraphCatalog catalog,
        GraphSchemaRegistry schema,
        GraphLiveSecondaryIndexes indexes)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(indexes);

        // A label resolves to its position in catalog.Labels. An absent label gives (null, null)
        // rather than an error, and an unknown name gives an error.
        Result<(uint? labelId, string? labelName)> startResolved =
            TryResolveOptionalLabel(query.Start.Label, catalog);
        if (!startResolved.IsSuccess(out (uint? labelId, string? labelName) start, out IError? startErr))
            return Result.Error<GraphPhysicalPlan>(startErr!);

        // These defaults describe a label scan with no seek prefix and no index signature. Only a
        // confirmed index seek changes them.
        ImmutableArray<GraphIndexEqualityBinding> seekPrefix = ImmutableArray<GraphIndexEqualityBinding>.Empty;
        bool seekActive = false;
        string? seekSignature = null;
        bool scanSelected = true;

        if (query.Where.Length > 0)
        {
            // Predicates may only filter the start node, so an anonymous start node cannot carry a
            // WHERE.
            if (query.Start.Variable is null)
                return Result.Error<GraphPhysicalPlan>(GraphErrors.Cypher(
                    "WHERE must reference the MATCH start variable in this Cypher subset."));
            foreach (GraphCypherAst.WherePredicate pred in query.Where)
            {
                if (!string.Equals(pred.Variable, query.Start.Variable, StringComparison.Ordinal))
                    return Result.Error<GraphPhysicalPlan>(GraphErrors.Cypher(
                        "WHERE must reference the MATCH start variable in this Cypher subset."));
            }

            // Property names are looked up in a label's schema, so a WHERE on an unlabeled start
            // node cannot be resolved and is rejected.
            if (start.labelName is null)
                return Result.Error<GraphPhysicalPlan>(GraphErrors.Cypher(
                    "WHERE requires a labeled start node when filtering properties."));

            if (!schema.TryGetLabelSchema(start.labelName, out GraphLabelPropertySchema? labelSchema)
                || labelSchema is null)
                return Result.Error<GraphPhysicalPlan>(GraphErrors.Cypher(
                    $"No property schema for label '{start.labelName}'."));

            // Only Eq predicates become bindings. For example, WHERE n.a = 1 AND n.b > 2 yields a
            // single binding, for field a.
            Result<List<(ushort FieldIndex, LorrovexWire.LorrovexCellValue Value)>> bindings =
                TryResolveEqualityPredicates(query.Where, labelSchema);
            if (!bindings.IsSuccess(out List<(ushort FieldIndex, LorrovexWire.LorrovexCellValue Value)> eqs,
                    out IError? bindErr))
                return Result.Error<GraphPhysicalPlan>(bindErr!);

            // Resolves every predicate again, including <, >, <> and the rest, so that unknown
            // properties or literals that don't fit the field type are rejected before any plan is
            // built.
            Result validated = TryValidateWherePredicates(query.Where, labelSchema);
            if (validated.IsError(out IError? validateErr))
                return Result.Error<GraphPhysicalPlan>(validateErr!);

            if (eqs.Count > 0)
            {
                // seekPrefix is kept from the spec even when the seek is not taken, so the seed
                // operator carries the prefix whatever seekActive says.
                GraphIndexSeekSpec spec =
                    GraphCompositeIndexSeek.BuildSpec(labelSchema, eqs);
                seekPrefix = spec.EqualityPrefix;
                // A failed seek, or a seek whose access path is not IndexSeek, is not an error
                // here. The plan simply stays on the label scan with a filter.
                Result<GraphVertexSeekResult> seekResult = indexes.TrySeek(start.labelName, spec);
                if (seekResult.IsSuccess(out GraphVertexSeekResult? seek, out IError? seekReadErr)
                    && seek!.AccessPath is GraphAccessPathKind.IndexSeek)
                {
                    seekActive = true;
                    seekSignature = seek.IndexSignature;
                    scanSelected = false;
                }
            }
        }else if (start.labelName is null)
        {
            scanSelected = true;
        }

        ImmutableArray<GraphExplainNode>.Builder explainNodes = 
            ImmutableArray.CreateBuilder<GraphExplainNode>();

        // The explain output starts with exactly one access node. It is IndexSeek when a seek was
        // confirmed, and otherwise LabelScan, followed by a Filter node when WHERE is present. An
        // unlabeled start prints as label=*.
        if (seekActive)
        {
            explainNodes.Add(new GraphExplainNode(
                "IndexSeek",
                $"label={start.labelName} {seekSignature}"));
        }
        else if (query.Where.Length > 0)
        {
            explainNodes.Add(new GraphExplainNode(
                "LabelScan",
                $"label={start.labelName ?? "*"} + Filter",
                ScanSelected: true));
            // The summary shows each predicate's variable, property and operator but not its
            // literal, e.g. "n.age >= AND n.name =".
            string predicateSummary = string.Join(
                " AND ",
                query.Where.Select(w => $"{w.Variable}.{w.Property} {FormatOp(w.Op)}"));
            explainNodes.Add(new GraphExplainNode("Filter", predicateSummary));
        }
        else
        {
            explainNodes.Add(new GraphExplainNode(
                "LabelScan",
                $"label={start.labelName ?? "*"}",
                ScanSelected: scanSelected));
        }

        ImmutableArray<GraphExpandOperator>.Builder expands =
            ImmutableArray.CreateBuilder<GraphExpandOperator>();
        // Hops are planned in query order, and the first hop that fails aborts the whole plan.
        // Each hop adds an Expand node such as type=KNOWS hops=1..3, with * for an untyped edge.
        foreach (GraphCypherAst.Hop hop in query.Hops)
        {
            Result<GraphExpandOperator> expandResult = TryPlanExpand(hop, catalog);
            if (!expandResult.IsSuccess(out GraphExpandOperator? expand, out IError? expandErr))
                return Result.Error<GraphPhysicalPlan>(expandErr!);
            expands.Add(expand!);
            string typeLabel = expand!.EdgeTypeName ?? "*";
            explainNodes.Add(new GraphExplainNode(
                "Expand",
                $"type={typeLabel} hops={expand.MinHops}..{expand.MaxHops}"));
        }

        // Any non-aggregate return item counts as a grouping column, which selects GroupAggregate
        // over Aggregate. The detail is each distinct aggregate kind name, upper-cased and
        // comma-joined.
        if (query.ReturnItems.Any(i => i is GraphCypherAst.ReturnAggregate))
        {
            bool hasGroupColumns = query.ReturnItems.Any(i => i is not GraphCypherAst.ReturnAggregate);
            string detail = string.Join(
                ',',
                query.ReturnItems.OfType<GraphCypherAst.ReturnAggregate>()
                    .Select(a => a.Kind.ToString().ToUpperInvariant())
                    .Distinct(StringComparer.Ordinal));
            explainNodes.Add(new GraphExplainNode(
                hasGroupColumns ? "GroupAggregate" : "Aggregate",
                detail));
        }

        // IsDefaultOrEmpty also covers a default ImmutableArray, which Length or Select would
        // throw on.
        if (!query.Having.IsDefaultOrEmpty)
        {
            // A key with no property prints as the bare variable, and otherwise as
            // variable.property.
            string havingSummary = string.Join(
                " AND ",
                query.Having.Select(h =>
                    $"{(h.Property is null ? h.Variable : $"{h.Variable}.{h.Property}")} {FormatOp(h.Op)}"));
            explainNodes.Add(new GraphExplainNode("Having", havingSummary));
        }

        if (!query.OrderBy.IsDefaultOrEmpty)
        {
            string orderSummary = string.Join(
                ", ",
                query.OrderBy.Select(o =>
                {
                    string key = o.Property is null ? o.Variable : $"{o.Variable}.{o.Property}";
                    // Ascending keys print bare, and descending ones get a " DESC" suffix.
                    return o.Ascending ? key : $"{key} DESC";
                }));
            explainNodes.Add(new GraphExplainNode("OrderBy", orderSummary));
        }

        // Invariant culture keeps the explain text identical across locales.
        if (query.Skip is { } skip)
            explainNodes.Add(new GraphExplainNode("Skip", skip.ToString(
                System.Globalization.CultureInfo.InvariantCulture)));
        if (query.Limit is { } limit)
            explainNodes.Add(new GraphExplainNode("Limit", limit.ToString(
                System.Globalization.CultureInfo.InvariantCulture)));

        GraphExplainPlan explain = new(explainNodes.ToImmutable());
        // The seed receives the full WHERE list, non-equality predicates included, next to the
        // seek prefix and signature. When seekActive is false, the signature is null.
        GraphSeedOperator seed = new(
            query.Start.Variable,
            start.labelName,
            start.labelId,
            query.Where,
            seekPrefix,
            seekActive,
            seekSignature);

        // Return items, HAVING, ORDER BY, SKIP and LIMIT pass through unchanged. Only the start
        // node and the hops are resolved.
        return Result.Success(new GraphPhysicalPlan(
            seed,
            expands.ToImmutable(),
            query.ReturnItems,
            query.Having,
            query.OrderBy,
            query.Skip,
            query.Limit,
            explain));
    }

    /// <summary>
    /// Resolves the hop's optional edge type and end label. A null name stays null, while an
    /// unknown name fails. MinHops and MaxHops are copied without any check.
    /// </summary>
    private static Result<GraphExpandOperator> TryPlanExpand(
        GraphCypherAst.Hop hop,
        GraphCatalog catalog)
    {
        Result<(uint? id, string? name)> typeResolved =
            TryResolveOptionalEdgeType(hop.EdgeType, catalog);
        if (!typeResolved.IsSuccess(out (uint? id, string? name) edgeType, out IError? typeErr))
            return Result.Error<GraphExpandOperator>(typeErr!);

        Result<(uint? labelId, string? labelName)> endResolved =
            TryResolveOptionalLabel(hop.End.Label, catalog);
        if (!endResolved.IsSuccess(out (uint? labelId, string? labelName) endLabel,
                out IError? endErr))
            return Result.Error<GraphExpandOperator>(endErr!);

        return Result.Success(new GraphExpandOperator(
            edgeType.name,
            edgeType.id,
            hop.MinHops,
            hop.MaxHops,
            hop.End.Variable,
            endLabel.labelName,
            endLabel.labelId));
    }

    /// <summary>
    /// Skips non-Eq predicates and stops at the first equality that fails to resolve, returning
    /// that error.
    /// </summary>
    private static Result<List<(ushort FieldIndex, LorrovexWire.LorrovexCellValue Value)>>
        TryResolveEqualityPredicates(
            ImmutableArray<GraphCypherAst.WherePredicate> where,
            GraphLabelPropertySchema labelSchema)
    {
        List<(ushort, LorrovexWire.LorrovexCellValue)> bindings = new();
        foreach (GraphCypherAst.WherePredicate pred in where)
        {
            if (pred.Op != GraphCypherAst.CompareOp.Eq)
                continue;

            Result<(ushort FieldIndex, LorrovexWire.LorrovexCellValue Value)> predicate =
                TryResolvePredicate(pred, labelSchema);
            if (!predicate.IsSuccess(out (ushort FieldIndex, LorrovexWire.LorrovexCellValue Value) eq,
                    out IError? bindErr))
                return Result.Error<List<(ushort, LorrovexWire.LorrovexCellValue)>>(bindErr!);

            bindings.Add(eq);
        }

        return Result.Success(bindings);
    }

    /// <summary>
    /// Succeeds only if every predicate names a field of the label and its literal converts to that
    /// field's wire type.
    /// </summary>
    private static Result TryValidateWherePredicates(
        ImmutableArray<GraphCypherAst.WherePredicate> where,
        GraphLabelPropertySchema labelSchema)
    {
        foreach (GraphCypherAst.WherePredicate pred in where)
        {
            Result<(ushort, LorrovexWire.LorrovexCellValue)> resolved =
                TryResolvePredicate(pred, labelSchema);
            if (!resolved.IsSuccess(out _, out IError? err))
                return Result.Error(err!);
        }

        return Result.Success();
    }

    /// <summary>
    /// Searches the label's fields linearly by ordinal name, so the field's position in the schema
    /// becomes its index. The literal is converted to that field's wire type, and a conversion
    /// error is returned as is.
    /// </summary>
    private static Result<(ushort FieldIndex, LorrovexWire.LorrovexCellValue Value)>
        TryResolvePredicate(
            GraphCypherAst.WherePredicate pred,
            GraphLabelPropertySchema labelSchema)
    {
        for (int i = 0; i < labelSchema.PropertyType.Fields.Length; i++)
        {
            LorrovexWire.LorrovexFieldDescriptor field = labelSchema.PropertyType.Fields[i];
            if (!string.Equals(field.NameUtf8, pred.Property, StringComparison.Ordinal))
                continue;

            Result<LorrovexWire.LorrovexCellValue> cell =
                GraphCypherLiteralCodec.TryToCell(pred.Value, field.WireType);
            if (!cell.IsSuccess(out LorrovexWire.LorrovexCellValue value, out IError? literalErr))
                return Result.Error<(ushort, LorrovexWire.LorrovexCellValue)>(literalErr!);

            return Result.Success(((ushort)i, value));
        }

        return Result.Error<(ushort, LorrovexWire.LorrovexCellValue)>(GraphErrors.Cypher(
            $"Unknown property '{pred.Property}' on label '{labelSchema.LabelName}'."));
    }

    /// <summary>
    /// Unknown operators print as "?" rather than throwing.
    /// </summary>
    private static string FormatOp(GraphCypherAst.CompareOp op) =>
        op switch
        {
            GraphCypherAst.CompareOp.Eq => "=",
            GraphCypherAst.CompareOp.Ne => "<>",
            GraphCypherAst.CompareOp.Lt => "<",
            GraphCypherAst.CompareOp.Lte => "<=",
            GraphCypherAst.CompareOp.Gt => ">",
            GraphCypherAst.CompareOp.Gte => ">=",
            _ => "?",
        };

    /// <summary>
    /// A linear, case-sensitive search where the first match wins, so a duplicated name resolves to
    /// its lowest index.
    /// </summary>
    private static Result<(uint? labelId, string? labelName)> TryResolveOptionalLabel(
        string? labelName,
        GraphCatalog catalog)
    {
        if (labelName is null)
            return Result.Success<(uint?, string?)>((null, null));

        for (int i = 0; i < catalog.Labels.Length; i++)
        {
            if (string.Equals(catalog.Labels[i], labelName, StringComparison.Ordinal))
                return Result.Success(((uint?)i, labelName));
        }

        return Result.Error<(uint?, string?)>(GraphErrors.Cypher($"Unknown label '{labelName}'."));
    }

    /// <summary>
    /// Follows the same rules as label resolution, with the id being the position in
    /// catalog.EdgeTypes.
    /// </summary>
    private static Result<(uint? edgeId, string? edgeName)> TryResolveOptionalEdgeType(
        string? edgeType,
        GraphCatalog catalog)
    {
        if (edgeType is null)
            return Result.Success<(uint?, string?)>((null, null));

        for (int i = 0; i < catalog.EdgeTypes.Length; i++)
        {
            if (string.Equals(catalog.EdgeTypes[i], edgeType, StringComparison.Ordinal))
                return Result.Success(((uint?)i, edgeType));
        }

        return Result.Error<(uint?, string?)>(GraphErrors.Cypher(
            $"Unknown edge type '{edgeType}'."));
    }
}
