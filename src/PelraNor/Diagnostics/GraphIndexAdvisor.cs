/*
 * Suggests secondary indexes for queries whose explain plan carries a scan warning. The Cypher and
 * Gremlin paths each parse the query and obtain an explain plan. They then map the filtered
 * property names to field ordinals on a label schema and pass those ordinals to
 * TryBuildSuggestion. That method drops fields whose wire type cannot key a secondary index, and
 * drops any ordinal sequence an existing index already covers. The slow-query-log path replays
 * each distinct logged query through the language-specific paths, from the last entry to the
 * first, and merges the suggestions by label and property list.
 */
namespace PelraNor.Diagnostics;

using System.Collections.Immutable;
using System.Text;
using PelraNor;
using PelraNor.Model;
using PelraNor.Query;
using PelraNor.Schema;
using PelraNor.Storage;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;
using CypherAst = PelraNor.Query.GraphCypherAst;
using GremlinAst = PelraNor.Gremlin.GraphGremlinAst;

/// <summary>
/// Post-planner advisor: analyzes EXPLAIN output for LabelScan warnings
/// and suggests secondary indexes for equality-filtered properties.
/// </summary>
internal static class GraphIndexAdvisor
{
    /// <summary>
    /// Analyzes a Cypher query for potential IndexSeek conversion opportunities.
    /// </summary>
    internal static Result<GraphIndexSuggestionResult> TrySuggestFromCypher(
        string cypher,
        GraphCatalog catalog,
        GraphSchemaRegistry schema,
        GraphLiveSecondaryIndexes indexes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cypher);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(indexes);

        // A parse failure returns the parser's error unchanged, so its code decides whether
        // TrySuggestFromSlowQueryLog skips this entry or aborts.
        Result<CypherAst.Query> parseResult = PelraNor.Query.GraphCypherParser.TryParse(cypher);
        if (!parseResult.IsSuccess(out CypherAst.Query? query, out IError? error))
        {
            return Result.Error<GraphIndexSuggestionResult>(error);
        }

        // The plan is built from the same catalog, schema and live indexes that the suggestion is
        // later checked against.
        Result<GraphPhysicalPlan> planResult = PelraNor.Query.GraphCypherPlanner.TryPlan(
            query,
            catalog,
            schema,
            indexes);
        if (!planResult.IsSuccess(out GraphPhysicalPlan? plan, out IError? planError))
        {
            return Result.Error<GraphIndexSuggestionResult>(planError);
        }

        GraphExplainPlan explain = plan.Explain;

        // No LabelScan warning → no suggestions
        if (!explain.HasScanWarning || query.Where.Length == 0 || query.Start.Label is null)
        {
            return Result.Success<GraphIndexSuggestionResult>(
                new GraphIndexSuggestionResult(explain, []));
        }

        // Look up the label schema
        if (!schema.TryGetLabelSchema(query.Start.Label, out GraphLabelPropertySchema? labelSchema) || labelSchema is null)
        {
            return Result.Success<GraphIndexSuggestionResult>(
                new GraphIndexSuggestionResult(explain, []));
        }

        // Resolve field ordinals for the WHERE-filtered properties
        Result<ImmutableArray<ushort>> ordinalsResult = TryResolvePropertyOrdinals(
            query.Where.Where(w => w.Op == CypherAst.CompareOp.Eq).Select(w => w.Property).Distinct(),
            labelSchema,
            "MGR_CYPHER");
        // Only equality predicates feed the ordinals, and Distinct collapses repeated names, so
        // `n.x = 1 AND n.x = 2` yields one ordinal. Ordinals follow WHERE order, which is the
        // order HasEquivalentIndex compares. With no equality predicates the list is empty and
        // TryBuildSuggestion returns null. An unknown property fails with MGR_CYPHER, which the
        // slow-log path skips.
        if (!ordinalsResult.IsSuccess(out ImmutableArray<ushort> fieldOrdinals, out IError? ordinalError))
        {
            return Result.Error<GraphIndexSuggestionResult>(ordinalError);
        }

        // The Cypher path yields at most one suggestion, for the start label only.
        GraphIndexSuggestion? suggestion = TryBuildSuggestion(labelSchema, fieldOrdinals);

        ImmutableArray<GraphIndexSuggestion> suggestions = suggestion is not null
            ? [suggestion]
            : [];

        return Result.Success<GraphIndexSuggestionResult>(
            new GraphIndexSuggestionResult(explain, suggestions));
    }

    /// <summary>
    /// Analyzes a Gremlin query for potential IndexSeek conversion opportunities.
    /// </summary>
    internal static Result<GraphIndexSuggestionResult> TrySuggestFromGremlin(
        string gremlin,
        GraphSchemaRegistry schema,
        GraphLiveSecondaryIndexes indexes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gremlin);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(indexes);

        Result<GremlinAst.Query> parseResult = PelraNor.Gremlin.GraphGremlinParser.TryParse(gremlin);
        if (!parseResult.IsSuccess(out GremlinAst.Query? query, out IError? error))
        {
            return Result.Error<GraphIndexSuggestionResult>(error);
        }

        // Gremlin needs no catalog here: the executor produces the explain plan directly from the
        // query, indexes and schema.
        Result<GraphExplainPlan> explainResult = PelraNor.Gremlin.GraphGremlinExecutor.TryExplain(
            query,
            indexes,
            schema);
        if (!explainResult.IsSuccess(out GraphExplainPlan? explain, out IError? explainError))
        {
            return Result.Error<GraphIndexSuggestionResult>(explainError);
        }

        // No LabelScan warning → no suggestions
        if (!explain.HasScanWarning || query.HasPredicates.Length == 0)
        {
            return Result.Success<GraphIndexSuggestionResult>(
                new GraphIndexSuggestionResult(explain, []));
        }

        // For Gremlin, the label is optional. We need to find labels that have matching properties.
        ImmutableArray<string> propertyNames = [.. query.HasPredicates.Select(p => p.Property)];

        // Unlike the Cypher path, names come from every has-predicate with no operator filter and
        // no deduplication, so a property named twice appears twice in the ordinal list.
        ImmutableArray<GraphIndexSuggestion>.Builder suggestionsBuilder = ImmutableArray.CreateBuilder<GraphIndexSuggestion>();

        // Every registered label schema is a candidate; a LabelFilter narrows this to the label
        // whose name matches ordinally.
        foreach (GraphLabelPropertySchema labelSchema in schema.LabelSchemas)
        {
            // If specific label filter, skip others
            if (query.LabelFilter is not null && !string.Equals(query.LabelFilter, labelSchema.LabelName, StringComparison.Ordinal)) continue;

            // This uses the same ordinal name match as TryResolvePropertyOrdinals, so a label
            // missing a property is skipped here instead of producing an MGR_GREMLIN error below.
            if (!AllPropertiesExist(propertyNames, labelSchema)) continue;

            Result<ImmutableArray<ushort>> ordinalsResult = TryResolvePropertyOrdinals(
                propertyNames,
                labelSchema,
                "MGR_GREMLIN");
            if (!ordinalsResult.IsSuccess(out ImmutableArray<ushort> fieldOrdinals, out IError? ordinalError))
            {
                return Result.Error<GraphIndexSuggestionResult>(ordinalError);
            }

            GraphIndexSuggestion? suggestion = TryBuildSuggestion(labelSchema, fieldOrdinals);

            if (suggestion is not null)
            {
                suggestionsBuilder.Add(suggestion);
            }
        }

        // For Gremlin, if we have multiple suggestions for the same property set across different labels,
        // and no specific label was requested, it's ambiguous.
        if (query.LabelFilter is null && suggestionsBuilder.Count > 1)
        {
            return Result.Success<GraphIndexSuggestionResult>(
                new GraphIndexSuggestionResult(explain, []));
        }

        return Result.Success<GraphIndexSuggestionResult>(
            new GraphIndexSuggestionResult(explain, suggestionsBuilder.ToImmutable()));
    }

    internal static Result<GraphIndexSuggestionResult> TrySuggestFromSlowQueryLog(
        ImmutableArray<GraphSlowQueryEntry> entries,
        GraphCatalog catalog,
        GraphSchemaRegistry schema,
        GraphLiveSecondaryIndexes indexes)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(indexes);

        // A default or empty log succeeds with an empty plan and no suggestions.
        if (entries.IsDefaultOrEmpty)
        {
            return Result.Success<GraphIndexSuggestionResult>(
                new GraphIndexSuggestionResult(new GraphExplainPlan([]), []));
        }

        // The key combines the numeric language and the query text with a unit separator. The same
        // text is therefore analyzed once per language, and exact repeats only once.
        HashSet<string> seenQueries = new(StringComparer.Ordinal);
        ImmutableArray<GraphIndexSuggestion>.Builder combinedSuggestions = ImmutableArray.CreateBuilder<GraphIndexSuggestion>();
        HashSet<string> seenSuggestions = new(StringComparer.Ordinal);
        GraphExplainPlan? firstPlan = null;

        // Walking backwards means the later occurrence of a repeated query is the one analyzed,
        // and the merged suggestions follow reverse log order.
        for (int i = entries.Length - 1; i >= 0; i--)
        {
            GraphSlowQueryEntry entry = entries[i];
            string key = ((int)entry.Language).ToString(System.Globalization.CultureInfo.InvariantCulture) + '\x1F' + entry.QueryText;
            if (!seenQueries.Add(key)) continue;

            // Any other language yields a GraphErrors.Diag error, which ends the call unless its
            // code is one of the two skipped codes below.
            Result<GraphIndexSuggestionResult> result = entry.Language switch
            {
                GraphQueryLanguage.Cypher => TrySuggestFromCypher(entry.QueryText, catalog, schema, indexes),
                GraphQueryLanguage.Gremlin => TrySuggestFromGremlin(entry.QueryText, schema, indexes),
                _ => Result.Error<GraphIndexSuggestionResult>(GraphErrors.Diag($"Unsupported query language '{entry.Language}'."))
            };

            if (!result.IsSuccess(out GraphIndexSuggestionResult? suggestionResult, out IError? error))
            {
                // Errors coded MGR_CYPHER or MGR_GREMLIN skip only this entry, for example an
                // unknown property from TryResolvePropertyOrdinals. Any other error returns
                // immediately and discards the suggestions gathered so far.
                if (error.Code is "MGR_CYPHER" or "MGR_GREMLIN")
                {
                    continue;
                }
                return Result.Error<GraphIndexSuggestionResult>(error);
            }

            // The reported plan is that of the first query to succeed in the backward walk.
            firstPlan ??= suggestionResult!.Plan;

            foreach (GraphIndexSuggestion suggestion in suggestionResult!.Suggestions)
            {
                // For example, label Person with properties name and age keys as
                // `Person␟name␟age`. Order is significant, so (age, name) counts as a distinct
                // suggestion, and only the first descriptor seen for a key is kept.
                string suggestionKey = suggestion.LabelName + '\x1F' + string.Join('\x1F', suggestion.PropertyNames);
                if (seenSuggestions.Add(suggestionKey))
                {
                    combinedSuggestions.Add(suggestion);
                }
            }
        }

        // If every entry was skipped, an empty plan stands in for the result's plan.
        GraphExplainPlan finalPlan = firstPlan ?? new GraphExplainPlan([]);
        return Result.Success<GraphIndexSuggestionResult>(
            new GraphIndexSuggestionResult(finalPlan, combinedSuggestions.ToImmutable()));
    }

    /// <summary>
    /// Returns null for an empty ordinal list, for any field whose type cannot key an index, or
    /// when an existing index already covers the same ordinal sequence.
    /// </summary>
    private static GraphIndexSuggestion? TryBuildSuggestion(
        GraphLabelPropertySchema labelSchema,
        ImmutableArray<ushort> fieldOrdinals)
    {
        if (fieldOrdinals.IsDefaultOrEmpty) return null;

        // Proposed fields MUST support secondary index keys.
        foreach (ushort field in fieldOrdinals)
        {
            // A wire type missing from LorrovexWireTypeCatalog is treated as unsupported, and one
            // such field drops the whole suggestion rather than yielding a partial index.
            if (!LorrovexWireTypeCatalog.TryGet(labelSchema.PropertyType.Fields[field].WireType, out LorrovexWireTypeInfo info) || !info.SupportsSecondaryIndexKeys) return null;
        }

        // Skip if a matching index already exists
        if (HasEquivalentIndex(labelSchema, fieldOrdinals)) return null;

        // Each proposed index is non-unique and ascending on every field, in the order the
        // ordinals arrived.
        ImmutableArray<GraphIndexSortField>.Builder sortFields = ImmutableArray.CreateBuilder<GraphIndexSortField>(fieldOrdinals.Length);
        ImmutableArray<string>.Builder propertyNamesBuilder = ImmutableArray.CreateBuilder<string>(fieldOrdinals.Length);
        foreach (ushort ordinal in fieldOrdinals)
        {
            sortFields.Add(new GraphIndexSortField(ordinal, GraphIndexSortDirection.Ascending));
            propertyNamesBuilder.Add(labelSchema.PropertyType.Fields[ordinal].NameUtf8);
        }

        ImmutableArray<string> propertyNames = propertyNamesBuilder.ToImmutable();
        GraphIndexDescriptor descriptor = new(IsUnique: false, sortFields.ToImmutable());
        string reason = BuildReason(propertyNames);

        return new GraphIndexSuggestion(
            labelSchema.LabelName,
            propertyNames,
            descriptor,
            reason);
    }

    /// <summary>
    /// Requires at least one name; TryBuildSuggestion guarantees this by returning null on empty
    /// ordinals. For ["name", "age"] the result is "EXPLAIN LabelScan: add secondary index on name,
    /// age to enable IndexSeek."
    /// </summary>
    private static string BuildReason(ImmutableArray<string> propertyNames)
    {
        StringBuilder builder = new();
        builder.Append("EXPLAIN LabelScan: add secondary index on ");
        builder.Append(propertyNames[0]);
        for (int i = 1; i < propertyNames.Length; i++)
        {
            builder.Append(", ");
            builder.Append(propertyNames[i]);
        }
        builder.Append(" to enable IndexSeek.");
        return builder.ToString();
    }

    /// <summary>
    /// Checks whether the label already has an index covering the same field ordinals.
    /// </summary>
    private static bool HasEquivalentIndex(
        GraphLabelPropertySchema labelSchema,
        ImmutableArray<ushort> fieldOrdinals)
    {
        // Matching is position by position on ordinals alone, ignoring sort direction and
        // uniqueness. An index on (age, name) does not match a request for (name, age), and the
        // length check means an index with extra trailing fields does not match either.
        foreach (GraphIndexDescriptor existingIndex in labelSchema.Indexes)
        {
            if (existingIndex.Fields.Length != fieldOrdinals.Length) continue;

            bool matches = true;
            for (int i = 0; i < fieldOrdinals.Length; i++)
            {
                if (existingIndex.Fields[i].FieldOrdinal != fieldOrdinals[i])
                {
                    matches = false;
                    break;
                }
            }

            if (matches) return true;
        }

        return false;
    }

    /// <summary>
    /// Checks whether all properties exist as wire fields in the label schema.
    /// </summary>
    private static bool AllPropertiesExist(ImmutableArray<string> propertyNames, GraphLabelPropertySchema labelSchema)
    {
        // An empty name list returns true.
        foreach (string propertyName in propertyNames)
        {
            bool found = false;
            foreach (LorrovexFieldDescriptor field in labelSchema.PropertyType.Fields)
            {
                if (string.Equals(field.NameUtf8, propertyName, StringComparison.Ordinal))
                {
                    found = true;
                    break;
                }
            }

            if (!found) return false;
        }

        return true;
    }

    /// <summary>
    /// Each name is matched by linear scan and the first field with that exact name wins. Ordinals
    /// keep input order, and errorCode is chosen by the caller so TrySuggestFromSlowQueryLog can
    /// recognize and skip these failures.
    /// </summary>
    private static Result<ImmutableArray<ushort>> TryResolvePropertyOrdinals(
        IEnumerable<string> propertyNames,
        GraphLabelPropertySchema labelSchema,
        string errorCode)
    {
        ImmutableArray<ushort>.Builder builder = ImmutableArray.CreateBuilder<ushort>();

        foreach (string propertyName in propertyNames)
        {
            bool found = false;
            for (int ordinal = 0; ordinal < labelSchema.PropertyType.Fields.Length; ordinal++)
            {
                if (string.Equals(labelSchema.PropertyType.Fields[ordinal].NameUtf8, propertyName, StringComparison.Ordinal))
                {
                    builder.Add((ushort)ordinal);
                    found = true;
                    break;
                }
            }

            // Resolution stops at the first unknown name, so no partial list is returned.
            if (!found)
            {
                return Result.Error<ImmutableArray<ushort>>(
                    GraphErrors.Of(errorCode, $"Unknown property '{propertyName}' on label '{labelSchema.LabelName}'."));
            }
        }

        return Result.Success<ImmutableArray<ushort>>(builder.ToImmutable());
    }
}
