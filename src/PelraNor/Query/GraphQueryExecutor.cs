/*
 * Runs a graph query plan in three stages. The seed stage builds the first rows from an index seek
 * or a full vertex scan, filtered by label and WHERE predicates. Each expand operator then walks
 * outgoing edges depth-first, in plan order. The project stage turns the rows into named columns
 * and applies grouping, aggregates, HAVING, ORDER BY, SKIP and LIMIT. Rows are QueryRow objects: a
 * map of variable names to vertex ids, plus a cursor vertex where the next expand starts. Failures
 * after the argument checks come back as Result errors, and execution stops at the first one.
 */
namespace PelraNor.Query;

using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor;
using PelraNor.Schema;
using PelraNor.Storage;
using LorrovexWire;

/// <summary>Executes Graph Cypher physical plans: seed, expand, then project.</summary>
internal static class GraphQueryExecutor
{
    /// <summary>
    /// Null arguments throw; every later failure is returned as an error result. Rows flow from the
    /// seed through each expand into projection. Only the last expand is capped, because capping an
    /// earlier one could drop rows whose later expansions are needed to fill the limit.
    /// </summary>
    internal static Result<GraphQueryResult> TryExecute(
        GraphPhysicalPlan plan,
        LiveGraphEngine engine,
        GraphLiveSecondaryIndexes indexes,
        GraphSchemaRegistry schema)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(indexes);
        ArgumentNullException.ThrowIfNull(schema);

        // Seed rows each start with the cursor set to a candidate vertex and at most one variable
        // bound.
        var seeded = SeedOps.TrySeed(plan.Seed, engine, indexes, schema);
        if (!seeded.IsSuccess(out var rows, out var error))
        {
            return Result.Error<GraphQueryResult>(error);
        }

        // The cap is computed once from ORDER BY, aggregates, SKIP and LIMIT; null means every row
        // must be produced.
        var expandCap = ResolveExpandCap(plan);
        for (var i = 0; i < plan.Expands.Length; i++)
        {
            // With three expands, indices 0 and 1 get no limit and index 2 gets the cap, so a cap
            // of 15 bounds only the final row count.
            var limit = i == plan.Expands.Length - 1 ? expandCap : null;
            var expanded = ExpandOps.TryExpand(rows, plan.Expands[i], engine, limit);
            if (!expanded.IsSuccess(out rows, out error))
            {
                return Result.Error<GraphQueryResult>(error);
            }

            if (limit.HasValue && rows.Count >= limit.Value)
            {
                break;
            }
        }

        // Projection applies SKIP and LIMIT itself, so the expand cap only bounds work and never
        // replaces paging. With SKIP 10 LIMIT 5 and a cap of 15, projection drops the first 10 of
        // the 15 rows and returns 5.
        return ProjectOps.TryProject(rows, plan.ReturnItems, plan.Having, plan.OrderBy, plan.Skip, plan.Limit, engine, schema);
    }

    /// <summary>
    /// Returns how many rows the last expand must produce so that paging still sees the right rows.
    /// It returns null when ORDER BY is present, because any row could sort first. It also returns
    /// null when an aggregate is returned, because aggregates need every row, and when there is no
    /// LIMIT.
    /// </summary>
    private static int? ResolveExpandCap(GraphPhysicalPlan plan)
    {
        if (!plan.OrderBy.IsDefaultOrEmpty && plan.OrderBy.Length > 0)
        {
            return null;
        }

        foreach (var returnItem in plan.ReturnItems)
        {
            if (returnItem is GraphCypherAst.ReturnAggregate)
            {
                return null;
            }
        }

        var limit = plan.Limit;
        if (!limit.HasValue)
        {
            return null;
        }

        // A missing SKIP counts as zero, so LIMIT 5 alone caps at 5.
        var skip = plan.Skip ?? 0;
        // The sum is taken in long so that large values cannot wrap. SKIP 10 LIMIT 5 gives 15,
        // while SKIP int.MaxValue LIMIT 5 is clamped to int.MaxValue.
        var needed = (long)skip + limit.Value;
        return needed > int.MaxValue ? int.MaxValue : (int)needed;
    }

    /// <summary>
    /// Helpers for aggregate projection: comparing group keys, evaluating HAVING, picking ORDER BY
    /// keys from projected cells, and computing COUNT and numeric aggregates.
    /// </summary>
    private static class AggregateOps
    {
        /// <summary>
        /// Compares two cell arrays element by element with the cells' own Equals. A length
        /// mismatch is unequal, and two empty arrays are equal. TryBuildGroups uses this to find a
        /// row's bucket.
        /// </summary>
        internal static bool CellsEqual(ImmutableArray<LorrovexCellValue> left, ImmutableArray<LorrovexCellValue> right)
        {
            if (left.Length != right.Length)
            {
                return false;
            }

            for (var i = 0; i < left.Length; i++)
            {
                if (!left[i].Equals(right[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// After aggregation the order keys come from the already projected cells, not from
        /// vertices, so each ORDER BY item must name a RETURN item. Keys are returned in ORDER BY
        /// order. For example, with RETURN n.city, an aggregate aliased c, and ORDER BY c, the
        /// single key is projectedRow[1].
        /// </summary>
        internal static Result<ImmutableArray<LorrovexCellValue>> TryProjectAggregateOrderKeys(
            ImmutableArray<LorrovexCellValue> projectedRow,
            ImmutableArray<GraphCypherAst.ReturnItem> returnItems,
            ImmutableArray<GraphCypherAst.OrderByItem> orderBy)
        {
            // Without ORDER BY the keys are empty, and TrySortProjected is never called with them.
            if (orderBy.IsDefaultOrEmpty || orderBy.Length == 0)
            {
                return Result.Success(ImmutableArray<LorrovexCellValue>.Empty);
            }

            var keys = ImmutableArray.CreateBuilder<LorrovexCellValue>(orderBy.Length);
            foreach (var order in orderBy)
            {
                var projectedIndex = -1;
                // The first RETURN item that matches wins, so a name used both as a variable and
                // as an alias resolves to whichever comes first.
                for (var i = 0; i < returnItems.Length; i++)
                {
                    if (MatchesOrderItem(returnItems[i], order))
                    {
                        projectedIndex = i;
                        break;
                    }
                }

                if (projectedIndex < 0)
                {
                    return Result.Error<ImmutableArray<LorrovexCellValue>>(
                        GraphErrors.Query("ORDER BY after aggregate RETURN must reference a RETURN item (group key or aggregate alias)."));
                }

                // This relies on projectedRow holding one cell per RETURN item, in RETURN order.
                // Both aggregate paths build rows that way.
                keys.Add(projectedRow[projectedIndex]);
            }

            return Result.Success(keys.ToImmutable());
        }

        /// <summary>
        /// Predicates are ANDed: the first one that fails rejects the row, and an empty HAVING
        /// keeps it. Each predicate must name a RETURN item and compares that projected cell with a
        /// literal.
        /// </summary>
        internal static Result<bool> TryEvaluateHaving(
            ImmutableArray<LorrovexCellValue> projectedRow,
            ImmutableArray<GraphCypherAst.ReturnItem> returnItems,
            ImmutableArray<GraphCypherAst.HavingPredicate> having)
        {
            if (having.IsDefaultOrEmpty || having.Length == 0)
            {
                return Result.Success(true);
            }

            foreach (var predicate in having)
            {
                var projectedIndex = -1;
                for (var i = 0; i < returnItems.Length; i++)
                {
                    if (MatchesReturnRef(returnItems[i], predicate.Variable, predicate.Property))
                    {
                        projectedIndex = i;
                        break;
                    }
                }

                if (projectedIndex < 0)
                {
                    return Result.Error<bool>(GraphErrors.Query("HAVING must reference a RETURN item (group key or aggregate alias)."));
                }

                var actual = projectedRow[projectedIndex];
                // A null cell fails every predicate, Ne included. So an aggregate over no numeric
                // values, which yields a null Double, drops its group.
                if (actual.IsNull)
                {
                    return Result.Success(false);
                }

                // The literal is converted to the actual cell's wire type. The same literal
                // therefore becomes an Int64 against a COUNT result and a Double against a numeric
                // aggregate.
                var literalResult = GraphCypherLiteralCodec.TryToCell(predicate.Value, actual.WireType);
                if (!literalResult.IsSuccess(out var literal, out var error))
                {
                    return Result.Error<bool>(error);
                }

                // Uses the same comparison as WHERE filtering in SeedOps.
                var compareResult = SeedOps.TryCompareCell(actual, literal, predicate.Op);
                if (!compareResult.IsSuccess(out var matched, out error))
                {
                    return Result.Error<bool>(error);
                }

                if (!matched)
                {
                    return Result.Success(false);
                }
            }

            return Result.Success(true);
        }

        /// <summary>
        /// COUNT yields an Int64 cell. Every other kind goes through the numeric path and yields a
        /// Double, or a null Double when no values are found.
        /// </summary>
        internal static Result<LorrovexCellValue> TryAggregate(
            List<QueryRow> rows,
            GraphCypherAst.ReturnAggregate aggregate,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            if (aggregate.Kind == GraphCypherAst.AggregateKind.Count)
            {
                var countResult = TryCount(rows, aggregate, engine, schema);
                if (!countResult.IsSuccess(out var count, out var error))
                {
                    return Result.Error<LorrovexCellValue>(error);
                }

                return Result.Success(LorrovexCellValue.Int64(count));
            }

            return TryNumericAggregate(rows, aggregate, engine, schema);
        }

        private static bool MatchesOrderItem(GraphCypherAst.ReturnItem returnItem, GraphCypherAst.OrderByItem order)
        {
            return MatchesReturnRef(returnItem, order.Variable, order.Property);
        }

        /// <summary>
        /// A reference without a property matches a RETURN variable of that name or an aggregate
        /// with that alias. A reference with a property matches only a RETURN property with the
        /// same variable and property. All comparisons are ordinal and case-sensitive.
        /// </summary>
        private static bool MatchesReturnRef(
            GraphCypherAst.ReturnItem returnItem,
            string variable,
            string? property)
        {
            return returnItem switch
            {
                GraphCypherAst.ReturnVariable v => property is null && string.Equals(v.Variable, variable, StringComparison.Ordinal),
                GraphCypherAst.ReturnProperty p => property is not null
                    && string.Equals(p.Variable, variable, StringComparison.Ordinal)
                    && string.Equals(p.Property, property, StringComparison.Ordinal),
                GraphCypherAst.ReturnAggregate a => property is null && string.Equals(a.Alias, variable, StringComparison.Ordinal),
                _ => false,
            };
        }

        /// <summary>
        /// Reads var.prop from each row and folds the values as doubles. A row is skipped silently
        /// when the property cannot be read or is null. A non-numeric value fails the whole query.
        /// For example, values 2, null and 4 give Sum 6, Min 2, Max 4 and Avg 3.
        /// </summary>
        private static Result<LorrovexCellValue> TryNumericAggregate(
            List<QueryRow> rows,
            GraphCypherAst.ReturnAggregate aggregate,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            // Only COUNT may omit the variable or property; numeric kinds need both.
            if (aggregate.Variable is null || aggregate.Property is null)
            {
                return Result.Error<LorrovexCellValue>(GraphErrors.Query("Numeric aggregate requires var.prop."));
            }

            var values = new List<double>();
            foreach (var row in rows)
            {
                // The read error is discarded, so unbound variables, vertices without a schema and
                // unknown properties count as absent rather than as failures.
                var propertyResult = ProjectOps.TryReadProperty(row, new GraphCypherAst.ReturnProperty(aggregate.Variable, aggregate.Property), engine, schema);
                if (!propertyResult.IsSuccess(out var cell, out _))
                {
                    continue;
                }

                if (cell.IsNull)
                {
                    continue;
                }

                var numeric = TryAsDouble(cell);
                if (!numeric.IsSuccess(out var value, out var error))
                {
                    return Result.Error<LorrovexCellValue>(error);
                }

                values.Add(value);
            }

            // With no numeric values the result is a typed null, not zero, so SUM over an empty
            // group is null.
            if (values.Count == 0)
            {
                return Result.Success(LorrovexCellValue.NullOf(LorrovexWireType.Double));
            }

            return aggregate.Kind switch
            {
                GraphCypherAst.AggregateKind.Sum => Result.Success(LorrovexCellValue.Double(values.Sum())),
                GraphCypherAst.AggregateKind.Min => Result.Success(LorrovexCellValue.Double(values.Min())),
                GraphCypherAst.AggregateKind.Max => Result.Success(LorrovexCellValue.Double(values.Max())),
                GraphCypherAst.AggregateKind.Avg => Result.Success(LorrovexCellValue.Double(values.Average())),
                _ => Result.Error<LorrovexCellValue>(GraphErrors.Query("Unsupported aggregate kind.")),
            };
        }

        /// <summary>
        /// With no variable this counts every row, including rows that bind nothing. With only a
        /// variable it counts rows where that variable is bound. With var.prop it counts rows whose
        /// property reads successfully and is not null.
        /// </summary>
        private static Result<long> TryCount(
            List<QueryRow> rows,
            GraphCypherAst.ReturnAggregate count,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            if (count.Variable is null)
            {
                return Result.Success((long)rows.Count);
            }

            long n = 0;
            foreach (var row in rows)
            {
                // Rows from a seed without a bound variable have no entry here and are not
                // counted.
                if (!row.Named.TryGetValue(count.Variable, out _))
                {
                    continue;
                }

                if (count.Property is null)
                {
                    n++;
                    continue;
                }

                var propertyResult = ProjectOps.TryReadProperty(row, new GraphCypherAst.ReturnProperty(count.Variable, count.Property),
                    engine, schema);
                // Read failures are treated as missing values, not errors.
                if (propertyResult.IsSuccess(out var cell, out _) && !cell.IsNull)
                {
                    n++;
                }
            }

            return Result.Success(n);
        }

        /// <summary>
        /// Widens every numeric wire type to double. Large Int64, UInt64 and Decimal values can
        /// lose precision in the conversion. Any non-numeric wire type is a query error.
        /// </summary>
        private static Result<double> TryAsDouble(LorrovexCellValue cell)
        {
            return cell.WireType switch
            {
                LorrovexWireType.Byte => Result.Success((double)cell.GetByte()),
                LorrovexWireType.SByte => Result.Success((double)cell.GetSByte()),
                LorrovexWireType.Int16 => Result.Success((double)cell.GetInt16()),
                LorrovexWireType.UInt16 => Result.Success((double)cell.GetUInt16()),
                LorrovexWireType.Int32 => Result.Success((double)cell.GetInt32()),
                LorrovexWireType.UInt32 => Result.Success((double)cell.GetUInt32()),
                LorrovexWireType.Int64 => Result.Success((double)cell.GetInt64()),
                LorrovexWireType.UInt64 => Result.Success((double)cell.GetUInt64()),
                LorrovexWireType.Single => Result.Success((double)cell.GetSingle()),
                LorrovexWireType.Double => Result.Success(cell.GetDouble()),
                LorrovexWireType.Decimal => Result.Success((double)cell.GetDecimal()),
                _ => Result.Error<double>(GraphErrors.Query($"Aggregate cannot coerce wire type {cell.WireType} to number.")),
            };
        }
    }

    /// <summary>
    /// The projection path taken when RETURN contains at least one aggregate. Non-aggregate RETURN
    /// items become grouping keys.
    /// </summary>
    private static class AggregateProjectOps
    {
        /// <summary>
        /// With no group keys, all input rows feed one global result row. Otherwise rows are
        /// bucketed by the values of the group keys.
        /// </summary>
        public static Result<GraphQueryResult> TryProjectAggregates(
            List<QueryRow> rows,
            ImmutableArray<GraphCypherAst.ReturnItem> returnItems,
            ImmutableArray<GraphCypherAst.HavingPredicate> having,
            ImmutableArray<GraphCypherAst.OrderByItem> orderBy,
            int? skip,
            int? limit,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            var shapeResult = TryParseReturnShape(returnItems);
            if (!shapeResult.IsSuccess(out var shape, out var error))
            {
                return Result.Error<GraphQueryResult>(error);
            }

            if (shape.GroupKeys.Length == 0)
            {
                return TryProjectGlobalAggregates(rows, shape.Columns, returnItems, having, orderBy, skip, limit, engine, schema);
            }

            return TryProjectGroupedAggregates(rows, shape.Columns, shape.GroupKeys, returnItems, having, orderBy, skip, limit,
                engine, schema);
        }

        /// <summary>
        /// Column names follow RETURN order: the alias for aggregates, the name for variables, and
        /// "var.prop" for properties. Group keys keep RETURN order, which TryProjectGroupRow relies
        /// on when it consumes them one by one.
        /// </summary>
        private static Result<(ImmutableArray<string> Columns, ImmutableArray<GraphCypherAst.ReturnItem> GroupKeys)> TryParseReturnShape(
            ImmutableArray<GraphCypherAst.ReturnItem> returnItems)
        {
            var columns = ImmutableArray.CreateBuilder<string>(returnItems.Length);
            var groupKeys = ImmutableArray.CreateBuilder<GraphCypherAst.ReturnItem>();
            foreach (var item in returnItems)
            {
                switch (item)
                {
                    case GraphCypherAst.ReturnAggregate aggregate:
                        columns.Add(aggregate.Alias);
                        break;
                    case GraphCypherAst.ReturnVariable variable:
                        columns.Add(variable.Variable);
                        groupKeys.Add(variable);
                        break;
                    case GraphCypherAst.ReturnProperty property:
                        columns.Add(property.Variable + "." + property.Property);
                        groupKeys.Add(property);
                        break;
                    default:
                        return Result.Error<(ImmutableArray<string>, ImmutableArray<GraphCypherAst.ReturnItem>)>(
                            GraphErrors.Query("Unsupported RETURN item in aggregate projection."));
                }
            }

            return Result.Success((columns.ToImmutable(), groupKeys.ToImmutable()));
        }

        /// <summary>
        /// Produces at most one row. Here every RETURN item is an aggregate, because any variable
        /// or property would have made this a grouped query, so the cells line up with returnItems
        /// by index. Even zero input rows yield a row, such as a count of 0, unless HAVING or
        /// paging removes it.
        /// </summary>
        private static Result<GraphQueryResult> TryProjectGlobalAggregates(
            List<QueryRow> rows,
            ImmutableArray<string> columns,
            ImmutableArray<GraphCypherAst.ReturnItem> returnItems,
            ImmutableArray<GraphCypherAst.HavingPredicate> having,
            ImmutableArray<GraphCypherAst.OrderByItem> orderBy,
            int? skip,
            int? limit,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            var values = ImmutableArray.CreateBuilder<LorrovexCellValue>(returnItems.Length);
            foreach (var item in returnItems)
            {
                if (item is not GraphCypherAst.ReturnAggregate aggregate)
                {
                    continue;
                }

                var aggResult = AggregateOps.TryAggregate(rows, aggregate, engine, schema);
                if (!aggResult.IsSuccess(out var cell, out var aggError))
                {
                    return Result.Error<GraphQueryResult>(aggError);
                }

                values.Add(cell);
            }

            var projected = values.ToImmutable();
            // HAVING runs before paging, so a rejected row gives an empty result whatever SKIP and
            // LIMIT are.
            var havingResult = AggregateOps.TryEvaluateHaving(projected, returnItems, having);
            if (!havingResult.IsSuccess(out var keep, out var error))
            {
                return Result.Error<GraphQueryResult>(error);
            }

            if (!keep)
            {
                return Result.Success(new GraphQueryResult(columns, ImmutableArray<ImmutableArray<LorrovexCellValue>>.Empty));
            }

            // ORDER BY items are checked against RETURN items here too, so a bad reference fails
            // the same way as in the grouped path.
            var orderKeysResult = AggregateOps.TryProjectAggregateOrderKeys(projected, returnItems, orderBy);
            if (!orderKeysResult.IsSuccess(out var orderKeys, out error))
            {
                return Result.Error<GraphQueryResult>(error);
            }

            // The single row disappears under any positive SKIP or under LIMIT 0. For example,
            // SKIP 1 returns only the column names.
            if ((skip ?? 0) > 0 || (limit.HasValue && limit.Value == 0))
            {
                return Result.Success(new GraphQueryResult(columns, ImmutableArray<ImmutableArray<LorrovexCellValue>>.Empty));
            }

            return Result.Success(new GraphQueryResult(columns, [projected]));
        }

        /// <summary>
        /// Buckets the rows and projects one candidate row per bucket, dropping buckets that HAVING
        /// rejects. Candidates are then sorted and paged. Before sorting, groups keep the order in
        /// which their keys first appeared.
        /// </summary>
        private static Result<GraphQueryResult> TryProjectGroupedAggregates(
            List<QueryRow> rows,
            ImmutableArray<string> columns,
            ImmutableArray<GraphCypherAst.ReturnItem> groupKeys,
            ImmutableArray<GraphCypherAst.ReturnItem> returnItems,
            ImmutableArray<GraphCypherAst.HavingPredicate> having,
            ImmutableArray<GraphCypherAst.OrderByItem> orderBy,
            int? skip,
            int? limit,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            var groupsResult = TryBuildGroups(rows, groupKeys, engine, schema);
            if (!groupsResult.IsSuccess(out var groups, out var error))
            {
                return Result.Error<GraphQueryResult>(error);
            }

            var candidates = new List<(ImmutableArray<LorrovexCellValue> Row, ImmutableArray<LorrovexCellValue> OrderKeys)>();
            foreach (var bucket in groups)
            {
                var projectedResult = TryProjectGroupRow(bucket, returnItems, having, orderBy, engine, schema);
                if (!projectedResult.IsSuccess(out var projected, out error))
                {
                    return Result.Error<GraphQueryResult>(error);
                }

                // An empty value means HAVING rejected the group; errors were already returned
                // above.
                if (projected.HasValue)
                {
                    candidates.Add((projected.Value.Row, projected.Value.OrderKeys));
                }
            }

            return TryFinishPaged(candidates, columns, orderBy, skip, limit);
        }

        /// <summary>
        /// Computes each row's key cells with TryProjectRow: vertex ids for variables and decoded
        /// values for properties. The row goes into the first group with equal cells, or a new
        /// group is created. Lookup is a linear scan of the groups, so cost grows with rows times
        /// groups. For example, cities A, B, A give [A: rows 1 and 3] and [B: row 2].
        /// </summary>
        private static Result<List<(ImmutableArray<LorrovexCellValue> GroupKey, List<QueryRow> Rows)>> TryBuildGroups(
            List<QueryRow> rows,
            ImmutableArray<GraphCypherAst.ReturnItem> groupKeys,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            var groups = new List<(ImmutableArray<LorrovexCellValue> GroupKey, List<QueryRow> Rows)>();
            foreach (var row in rows)
            {
                var keyResult = ProjectOps.TryProjectRow(row, groupKeys, engine, schema);
                // Any failure to read a key, such as an unbound variable or an unknown property,
                // aborts the whole query rather than skipping the row.
                if (!keyResult.IsSuccess(out var groupKey, out var error))
                {
                    return Result.Error<List<(ImmutableArray<LorrovexCellValue>, List<QueryRow>)>>(error);
                }

                var existingIndex = -1;
                for (var i = 0; i < groups.Count; i++)
                {
                    if (AggregateOps.CellsEqual(groups[i].GroupKey, groupKey))
                    {
                        existingIndex = i;
                        break;
                    }
                }

                if (existingIndex < 0)
                {
                    groups.Add((groupKey, [row]));
                }
                else
                {
                    // The indexer returns a copy of the tuple, but Rows is a reference to the list
                    // stored in the group, so this Add updates the group in place.
                    groups[existingIndex].Rows.Add(row);
                }
            }

            return Result.Success(groups);
        }

        /// <summary>
        /// Builds cells in RETURN order. Aggregates are computed over the bucket's rows, and each
        /// non-aggregate item takes the next group key cell. For example, RETURN n.city, an
        /// aggregate s, n.kind has group key [city, kind] and gives the cells [city, s, kind]. The
        /// result is null when HAVING rejects the group.
        /// </summary>
        private static Result<(ImmutableArray<LorrovexCellValue> Row, ImmutableArray<LorrovexCellValue> OrderKeys)?> TryProjectGroupRow(
            (ImmutableArray<LorrovexCellValue> GroupKey, List<QueryRow> Rows) bucket,
            ImmutableArray<GraphCypherAst.ReturnItem> returnItems,
            ImmutableArray<GraphCypherAst.HavingPredicate> having,
            ImmutableArray<GraphCypherAst.OrderByItem> orderBy,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            var values = ImmutableArray.CreateBuilder<LorrovexCellValue>(returnItems.Length);
            var groupKeyIndex = 0;
            foreach (var item in returnItems)
            {
                if (item is GraphCypherAst.ReturnAggregate aggregate)
                {
                    var aggResult = AggregateOps.TryAggregate(bucket.Rows, aggregate, engine, schema);
                    if (!aggResult.IsSuccess(out var cell, out var aggError))
                    {
                        return Result.Error<(ImmutableArray<LorrovexCellValue>, ImmutableArray<LorrovexCellValue>)?>(aggError);
                    }

                    values.Add(cell);
                }
                else
                {
                    // This works because TryParseReturnShape collected the group keys in the same
                    // RETURN order in which they are consumed here.
                    values.Add(bucket.GroupKey[groupKeyIndex++]);
                }
            }

            var projected = values.ToImmutable();
            var havingResult = AggregateOps.TryEvaluateHaving(projected, returnItems, having);
            if (!havingResult.IsSuccess(out var keep, out var error))
            {
                return Result.Error<(ImmutableArray<LorrovexCellValue>, ImmutableArray<LorrovexCellValue>)?>(error);
            }

            if (!keep)
            {
                // A successful null tells the caller the group was filtered out, which keeps it
                // apart from an error.
                return Result.Success<(ImmutableArray<LorrovexCellValue>, ImmutableArray<LorrovexCellValue>)?>(null);
            }

            var orderKeysResult = AggregateOps.TryProjectAggregateOrderKeys(projected, returnItems, orderBy);
            if (!orderKeysResult.IsSuccess(out var orderKeys, out error))
            {
                return Result.Error<(ImmutableArray<LorrovexCellValue>, ImmutableArray<LorrovexCellValue>)?>(error);
            }

            return Result.Success<(ImmutableArray<LorrovexCellValue>, ImmutableArray<LorrovexCellValue>)?>((projected, orderKeys));
        }

        /// <summary>
        /// Sorts by the precomputed order keys when ORDER BY is present, skips, then takes up to
        /// LIMIT rows. For example, 10 rows with SKIP 8 LIMIT 5 return rows 8 and 9. LIMIT 0
        /// returns nothing.
        /// </summary>
        private static Result<GraphQueryResult> TryFinishPaged(
            List<(ImmutableArray<LorrovexCellValue> Row, ImmutableArray<LorrovexCellValue> OrderKeys)> projected,
            ImmutableArray<string> columns,
            ImmutableArray<GraphCypherAst.OrderByItem> orderBy,
            int? skip,
            int? limit)
        {
            if (!orderBy.IsDefaultOrEmpty && orderBy.Length > 0)
            {
                var sortResult = ProjectOps.TrySortProjected(projected, orderBy);
                if (!sortResult.IsSuccess(out projected, out var sortError))
                {
                    return Result.Error<GraphQueryResult>(sortError);
                }
            }

            var skipCount = skip ?? 0;
            // A SKIP past the end is clamped, giving an empty result instead of an out-of-range
            // start.
            if (skipCount > projected.Count)
            {
                skipCount = projected.Count;
            }

            var output = ImmutableArray.CreateBuilder<ImmutableArray<LorrovexCellValue>>();
            var emitted = 0;
            for (var i = skipCount; i < projected.Count; i++)
            {
                if (limit.HasValue && emitted >= limit.Value)
                {
                    break;
                }

                output.Add(projected[i].Row);
                emitted++;
            }

            return Result.Success(new GraphQueryResult(columns, output.ToImmutable()));
        }
    }

    /// <summary>
    /// One row of intermediate results. Named maps variable names to vertex ids for projection and
    /// ordering. Cursor is the vertex the next expand starts from, which may differ from every
    /// bound vertex.
    /// </summary>
    private sealed class QueryRow(Dictionary<string, ulong> named, ulong cursor)
    {
        internal Dictionary<string, ulong> Named { get; } = named;
        internal ulong Cursor { get; } = cursor;
    }

    /// <summary>
    /// Variable-length traversal along outgoing edges, with optional edge-type and end-label
    /// filters and an optional row cap.
    /// </summary>
    private static class ExpandOps
    {
        /// <summary>
        /// Each input row can yield zero or many rows. Output follows input order, and within a row
        /// it follows depth-first order. Once maxRows rows exist, no further input rows are
        /// expanded. This method never returns an error.
        /// </summary>
        public static Result<List<QueryRow>> TryExpand(
            List<QueryRow> rows,
            GraphExpandOperator expand,
            LiveGraphEngine engine,
            int? maxRows)
        {
            var produced = new List<QueryRow>();
            foreach (var row in rows)
            {
                if (maxRows.HasValue && produced.Count >= maxRows.Value)
                {
                    break;
                }

                // The recursion checks maxRows before every emit, so the output never exceeds
                // maxRows.
                ExpandRowDfs(row, expand, engine, produced, maxRows);
            }

            return Result.Success(produced);
        }

        /// <summary>
        /// The path buffer lives on the stack and starts with the row's cursor. It holds the start
        /// vertex plus one vertex per hop, so writes stay in range only while MaxHops is five or
        /// less.
        /// </summary>
        private static void ExpandRowDfs(QueryRow row, GraphExpandOperator expand, LiveGraphEngine engine, List<QueryRow> sink,
            int? maxRows)
        {
            const int stackPathCapacity = 6;
            Span<ulong> path = stackalloc ulong[stackPathCapacity];
            path[0] = row.Cursor;
            ExpandDfsRecursive(row, expand, engine, sink, maxRows, path, pathLength: 1, depth: 0);
        }

        /// <summary>
        /// Here depth counts hops taken, and path[0..pathLength) is the current path. A reached
        /// vertex is emitted when depth is between MinHops and MaxHops and it passes the end-label
        /// filter. Vertices already on the path are skipped, so paths have no cycles, but the same
        /// end vertex can still be emitted once per distinct path.
        /// </summary>
        private static void ExpandDfsRecursive(
            QueryRow row,
            GraphExpandOperator expand,
            LiveGraphEngine engine,
            List<QueryRow> sink,
            int? maxRows,
            Span<ulong> path,
            int pathLength,
            int depth)
        {
            if (maxRows.HasValue && sink.Count >= maxRows.Value)
            {
                return;
            }

            // At MaxHops no further edges are followed.
            if (depth >= expand.MaxHops)
            {
                return;
            }

            var current = path[pathLength - 1];
            // Each outgoing edge gives its target vertex and edge type id.
            foreach (var (edgeTo, edgeTypeId) in engine.GetOutEdgesView(current))
            {
                if (maxRows.HasValue && sink.Count >= maxRows.Value)
                {
                    return;
                }

                // An edge-type filter, when present, skips edges of other types entirely: they are
                // neither emitted nor followed.
                if (expand.EdgeTypeId.HasValue && edgeTypeId != expand.EdgeTypeId.Value)
                {
                    continue;
                }

                // Skipping vertices already on the path stops cycles. With edges a->b, b->a, the
                // walk from a never returns to a.
                if (PathContains(path, pathLength, edgeTo))
                {
                    continue;
                }

                var nextDepth = depth + 1;
                // The slot at pathLength is overwritten by each sibling edge, so nothing needs
                // undoing after the recursive call returns.
                path[pathLength] = edgeTo;
                var nextPathLength = pathLength + 1;

                // Below MinHops nothing is emitted, but the walk still descends further. For
                // example, with MinHops 2 only vertices two or more hops away are output.
                if (nextDepth >= expand.MinHops)
                {
                    // A vertex without the end label is not emitted but is still walked through,
                    // so labelled vertices beyond it can be reached.
                    if (expand.EndLabelId.HasValue && !engine.VertexHasLabel(edgeTo, expand.EndLabelId.Value))
                    {
                        if (nextDepth < expand.MaxHops)
                        {
                            ExpandDfsRecursive(row, expand, engine, sink, maxRows, path, nextPathLength, nextDepth);
                        }

                        // This continue skips the recursion at the bottom of the loop, so a vertex
                        // that failed the label check is not descended into twice.
                        continue;
                    }

                    // Each emitted row gets its own copy of the bindings so sibling rows never
                    // share or overwrite each other's maps.
                    var named = new Dictionary<string, ulong>(row.Named, StringComparer.Ordinal);
                    if (expand.BindEndVariable is not null)
                    {
                        // Binding the end variable replaces any existing binding with the same
                        // name.
                        named[expand.BindEndVariable] = edgeTo;
                    }

                    // The new row's cursor is the reached vertex, so a following expand continues
                    // from there.
                    sink.Add(new QueryRow(named, edgeTo));
                }

                if (nextDepth < expand.MaxHops)
                {
                    ExpandDfsRecursive(row, expand, engine, sink, maxRows, path, nextPathLength, nextDepth);
                }
            }
        }

        /// <summary>
        /// Linear scan over at most six entries.
        /// </summary>
        private static bool PathContains(Span<ulong> path, int pathLength, ulong vertexId)
        {
            for (var i = 0; i < pathLength; i++)
            {
                if (path[i] == vertexId)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Non-aggregate projection plus the shared helpers for reading properties and sorting
    /// projected rows.
    /// </summary>
    private static class ProjectOps
    {
        /// <summary>
        /// Routes to the aggregate path when any RETURN item is an aggregate. Otherwise each row is
        /// projected to cells along with its order keys, then sorted, skipped and limited. Here
        /// ORDER BY reads values straight from the row, so it may use bindings that RETURN does not
        /// include.
        /// </summary>
        public static Result<GraphQueryResult> TryProject(
            List<QueryRow> rows,
            ImmutableArray<GraphCypherAst.ReturnItem> returnItems,
            ImmutableArray<GraphCypherAst.HavingPredicate> having,
            ImmutableArray<GraphCypherAst.OrderByItem> orderBy,
            int? skip,
            int? limit,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            var hasAggregate = false;
            foreach (var returnItem in returnItems)
            {
                if (returnItem is GraphCypherAst.ReturnAggregate)
                {
                    hasAggregate = true;
                    break;
                }
            }

            if (hasAggregate)
            {
                return AggregateProjectOps.TryProjectAggregates(rows, returnItems, having, orderBy, skip, limit, engine, schema);
            }

            // HAVING without an aggregate is rejected rather than silently ignored.
            if (!having.IsDefaultOrEmpty && having.Length > 0)
            {
                return Result.Error<GraphQueryResult>(GraphErrors.Query("HAVING requires an aggregate RETURN."));
            }

            var columns = ImmutableArray.CreateBuilder<string>(returnItems.Length);
            foreach (var item in returnItems)
            {
                // Non-variable, non-property items get a "?" column name, though TryProjectRow
                // then fails on them.
                columns.Add(item switch
                {
                    GraphCypherAst.ReturnVariable v => v.Variable,
                    GraphCypherAst.ReturnProperty p => p.Variable + "." + p.Property,
                    _ => "?",
                });
            }

            var projected = new List<(ImmutableArray<LorrovexCellValue> Row, ImmutableArray<LorrovexCellValue> OrderKeys)>();
            foreach (var row in rows)
            {
                var projection = TryProjectRow(row, returnItems, engine, schema);
                if (!projection.IsSuccess(out var values, out var error))
                {
                    return Result.Error<GraphQueryResult>(error);
                }

                // Order keys are read from the row itself, not from the projected cells, so
                // sorting by an unreturned property works here.
                var keysResult = TryProjectOrderKeys(row, orderBy, engine, schema);
                if (!keysResult.IsSuccess(out var orderKeys, out error))
                {
                    return Result.Error<GraphQueryResult>(error);
                }

                projected.Add((values, orderKeys));
            }

            if (!orderBy.IsDefaultOrEmpty && orderBy.Length > 0)
            {
                var sortResult = TrySortProjected(projected, orderBy);
                if (!sortResult.IsSuccess(out projected, out var sortError))
                {
                    return Result.Error<GraphQueryResult>(sortError);
                }
            }

            // Paging here mirrors TryFinishPaged: SKIP is clamped to the row count, then at most
            // LIMIT rows are taken.
            var skipCount = skip ?? 0;
            if (skipCount > projected.Count)
            {
                skipCount = projected.Count;
            }

            var output = ImmutableArray.CreateBuilder<ImmutableArray<LorrovexCellValue>>();
            var emitted = 0;
            for (var i = skipCount; i < projected.Count; i++)
            {
                if (limit.HasValue && emitted >= limit.Value)
                {
                    break;
                }

                output.Add(projected[i].Row);
                emitted++;
            }

            return Result.Success(new GraphQueryResult(columns.ToImmutable(), output.ToImmutable()));
        }

        /// <summary>
        /// Produces one cell per RETURN item: a UInt64 vertex id for a variable and the decoded
        /// value for a property. The first failing item fails the whole row. The aggregate path
        /// also uses this for group keys.
        /// </summary>
        public static Result<ImmutableArray<LorrovexCellValue>> TryProjectRow(
            QueryRow row,
            ImmutableArray<GraphCypherAst.ReturnItem> returnItems,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            var values = ImmutableArray.CreateBuilder<LorrovexCellValue>(returnItems.Length);
            foreach (var item in returnItems)
            {
                switch (item)
                {
                    case GraphCypherAst.ReturnVariable v:
                        if (!row.Named.TryGetValue(v.Variable, out var id))
                        {
                            return Result.Error<ImmutableArray<LorrovexCellValue>>(GraphErrors.Query($"Unbound variable '{v.Variable}'."));
                        }

                        values.Add(LorrovexCellValue.UInt64(id));
                        break;
                    case GraphCypherAst.ReturnProperty p:
                        var propertyResult = TryReadProperty(row, p, engine, schema);
                        if (!propertyResult.IsSuccess(out var cell, out var error))
                        {
                            return Result.Error<ImmutableArray<LorrovexCellValue>>(error);
                        }

                        values.Add(cell);
                        break;
                    default:
                        return Result.Error<ImmutableArray<LorrovexCellValue>>(GraphErrors.Query("Unsupported RETURN item."));
                }
            }

            return Result.Success(values.ToImmutable());
        }

        /// <summary>
        /// Looks up the bound vertex, picks its lowest-numbered label, and decodes all its
        /// properties with that label's schema. It then returns the field whose name matches. On a
        /// vertex with several labels only the first label's schema is consulted. Every call
        /// decodes the vertex's properties again.
        /// </summary>
        public static Result<LorrovexCellValue> TryReadProperty(
            QueryRow row,
            GraphCypherAst.ReturnProperty property,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            if (!row.Named.TryGetValue(property.Variable, out var id))
            {
                return Result.Error<LorrovexCellValue>(GraphErrors.Query($"Unbound variable '{property.Variable}'."));
            }

            // Resolve label schema via vertex label ids already encoded in engine.
            string? labelName = null;
            // Label ids are positions in engine.Labels, so scanning upward finds the lowest id the
            // vertex carries.
            for (var i = 0; i < engine.Labels.Count; i++)
            {
                if (engine.VertexHasLabel(id, (uint)i))
                {
                    labelName = engine.Labels[i];
                    break;
                }
            }

            if (labelName is null || !schema.TryGetLabelSchema(labelName, out var labelSchema) || labelSchema is null)
            {
                return Result.Error<LorrovexCellValue>(GraphErrors.Query($"No property schema for vertex {id}."));
            }

            var propertiesResult = engine.TryDecodeVertexProperties(id, labelSchema.PropertyType);
            if (!propertiesResult.IsSuccess(out var properties, out var error))
            {
                return Result.Error<LorrovexCellValue>(error);
            }

            // Decoded properties are in schema field order, so the field position is also the
            // value's index.
            for (var i = 0; i < labelSchema.PropertyType.Fields.Length; i++)
            {
                if (string.Equals(labelSchema.PropertyType.Fields[i].NameUtf8, property.Property, StringComparison.Ordinal))
                {
                    // A decoded array shorter than the schema counts as a missing property, not an
                    // unknown one.
                    if (i >= properties.Length)
                    {
                        return Result.Error<LorrovexCellValue>(GraphErrors.Query($"Property '{property.Property}' is missing."));
                    }

                    return Result.Success(properties[i]);
                }
            }

            return Result.Error<LorrovexCellValue>(GraphErrors.Query($"Unknown property '{property.Property}'."));
        }

        /// <summary>
        /// Builds one key per ORDER BY item: the vertex id when no property is given, otherwise the
        /// property value. Unbound variables and read failures are errors.
        /// </summary>
        private static Result<ImmutableArray<LorrovexCellValue>> TryProjectOrderKeys(
            QueryRow row,
            ImmutableArray<GraphCypherAst.OrderByItem> orderBy,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            if (orderBy.IsDefaultOrEmpty || orderBy.Length == 0)
            {
                return Result.Success(ImmutableArray<LorrovexCellValue>.Empty);
            }

            var keys = ImmutableArray.CreateBuilder<LorrovexCellValue>(orderBy.Length);
            foreach (var order in orderBy)
            {
                if (order.Property is null)
                {
                    if (!row.Named.TryGetValue(order.Variable, out var id))
                    {
                        return Result.Error<ImmutableArray<LorrovexCellValue>>(GraphErrors.Query($"Unbound ORDER BY variable '{order.Variable}'."));
                    }

                    keys.Add(LorrovexCellValue.UInt64(id));
                    continue;
                }

                var propertyResult = TryReadProperty(row, new GraphCypherAst.ReturnProperty(order.Variable, order.Property), engine, schema);
                if (!propertyResult.IsSuccess(out var cell, out var error))
                {
                    return Result.Error<ImmutableArray<LorrovexCellValue>>(error);
                }

                keys.Add(cell);
            }

            return Result.Success(keys.ToImmutable());
        }

        /// <summary>
        /// Sorts a copy and leaves the caller's list untouched. Keys are compared in ORDER BY order
        /// and the first nonzero result decides. A comparison can only return an int, so the first
        /// error is stored, later comparisons return 0, and the error is reported after the sort.
        /// List.Sort is not stable, so rows with equal keys may change order.
        /// </summary>
        public static Result<List<(ImmutableArray<LorrovexCellValue> Row, ImmutableArray<LorrovexCellValue> OrderKeys)>> TrySortProjected(
            List<(ImmutableArray<LorrovexCellValue> Row, ImmutableArray<LorrovexCellValue> OrderKeys)> rows,
            ImmutableArray<GraphCypherAst.OrderByItem> orderBy)
        {
            var items = rows.ToList();
            IError? sortError = null;
            items.Sort((left, right) =>
            {
                if (sortError is not null)
                {
                    return 0;
                }

                for (var i = 0; i < orderBy.Length; i++)
                {
                    var a = left.OrderKeys[i];
                    var b = right.OrderKeys[i];
                    // Nulls compare below non-nulls and equal to each other. Ascending keys [null,
                    // 3, 1] sort as null, 1, 3, and descending gives 3, 1, null.
                    var compare = a.IsNull || b.IsNull
                        ? Result.Success(a.IsNull == b.IsNull ? 0 : a.IsNull ? -1 : 1)
                        : LorrovexCellSort.TryCompareNonNullKey(a.WireType, ref a, ref b);
                    if (!compare.IsSuccess(out var sign, out var error))
                    {
                        sortError = error;
                        return 0;
                    }

                    if (sign == 0)
                    {
                        continue;
                    }

                    // Descending order flips the sign: ascending 3 vs 1 gives a positive value,
                    // descending gives a negative one.
                    return orderBy[i].Ascending ? sign : -sign;
                }

                return 0;
            });

            if (sortError is not null)
            {
                return Result.Error<List<(ImmutableArray<LorrovexCellValue>, ImmutableArray<LorrovexCellValue>)>>(sortError);
            }

            return Result.Success(items);
        }
    }

    /// <summary>
    /// Builds the first rows of a query from vertex candidates.
    /// </summary>
    private static class SeedOps
    {
        /// <summary>
        /// Uses an index seek when the plan asks for one and has a label name and WHERE bindings.
        /// Otherwise it scans every vertex, keeping those with the seed label, or all vertices when
        /// no label id is set. WHERE predicates are then applied when a label name is present. Each
        /// surviving vertex becomes a row whose cursor is that vertex.
        /// </summary>
        public static Result<List<QueryRow>> TrySeed(
            GraphSeedOperator seed,
            LiveGraphEngine engine,
            GraphLiveSecondaryIndexes indexes,
            GraphSchemaRegistry schema)
        {
            var candidates = new List<ulong>();
            if (seed.UseIndexSeek && seed.LabelName is not null && !seed.WhereBindings.IsDefaultOrEmpty && seed.WhereBindings.Length > 0)
            {
                var indexSpec = new GraphIndexSeekSpec(seed.WhereBindings);
                var seekResult = indexes.TrySeek(seed.LabelName, indexSpec);
                if (!seekResult.IsSuccess(out var seek, out var seekError))
                {
                    return Result.Error<List<QueryRow>>(seekError);
                }

                // Seek results are unwrapped to raw ulong vertex ids.
                foreach (var id in seek.VertexIds)
                {
                    candidates.Add(id.Value);
                }
            }
            else
            {
                // The scan callback also receives the vertex's label ids, so label filtering needs
                // no separate lookup.
                engine.ForEachVertex((vertexId, labelIds, _) =>
                {
                    if (seed.LabelId.HasValue && !labelIds.Contains(seed.LabelId.Value))
                    {
                        return;
                    }

                    candidates.Add(vertexId);
                });
            }

            // This filter runs after an index seek as well, so index bindings and WHERE predicates
            // both narrow the candidates. Without a label name the WHERE predicates are not
            // applied, because the schema is found by label name.
            if (!seed.Where.IsDefaultOrEmpty && seed.Where.Length > 0 && seed.LabelName is not null)
            {
                var filtered = TryFilterByWhere(candidates, seed.LabelName, seed.Where, engine, schema);
                if (!filtered.IsSuccess(out var narrowed, out var filterError))
                {
                    return Result.Error<List<QueryRow>>(filterError);
                }

                candidates = narrowed;
            }

            var rows = new List<QueryRow>(candidates.Count);
            foreach (var id in candidates)
            {
                var named = new Dictionary<string, ulong>(StringComparer.Ordinal);
                // A seed without a bind variable leaves the map empty; only the cursor carries the
                // vertex.
                if (seed.BindVariable is not null)
                {
                    named[seed.BindVariable] = id;
                }

                rows.Add(new QueryRow(named, id));
            }

            return Result.Success(rows);
        }

        /// <summary>
        /// Resolves each predicate once to a field index and a typed literal, then decodes each
        /// candidate and ANDs the predicates. A candidate is dropped, without failing the query,
        /// when its properties fail to decode, the field is absent from the decoded array, or the
        /// comparison errors. Candidate order is preserved.
        /// </summary>
        private static Result<List<ulong>> TryFilterByWhere(
            List<ulong> candidates,
            string labelName,
            ImmutableArray<GraphCypherAst.WherePredicate> where,
            LiveGraphEngine engine,
            GraphSchemaRegistry schema)
        {
            if (!schema.TryGetLabelSchema(labelName, out var labelSchema) || labelSchema is null)
            {
                return Result.Error<List<ulong>>(GraphErrors.Query($"No property schema for label '{labelName}'."));
            }

            var resolvedWheres = TryResolveWhereCells(where, labelSchema);
            if (!resolvedWheres.IsSuccess(out var resolved, out var error))
            {
                return Result.Error<List<ulong>>(error);
            }

            var kept = new List<ulong>();
            foreach (var id in candidates)
            {
                var propertiesResult = engine.TryDecodeVertexProperties(id, labelSchema.PropertyType);
                if (!propertiesResult.IsSuccess(out var properties, out error))
                {
                    // Decode failures drop the vertex silently; the error variable is simply
                    // reused.
                    continue;
                }

                var matched = true;
                foreach (var (fieldIndex, op, expected) in resolved)
                {
                    if (fieldIndex >= properties.Length)
                    {
                        matched = false;
                        break;
                    }

                    var compareResult = TryCompareCell(properties[fieldIndex], expected, op);
                    // A comparison error counts as no match, unlike HAVING, where the same error
                    // fails the query.
                    if (!compareResult.IsSuccess(out var ok, out error) || !ok)
                    {
                        matched = false;
                        break;
                    }
                }

                if (matched)
                {
                    kept.Add(id);
                }
            }

            return Result.Success(kept);
        }

        /// <summary>
        /// Maps each predicate to the first schema field with the same ordinal name. The literal is
        /// converted to that field's wire type so the later comparison sees matching types. An
        /// unknown property or an unconvertible literal fails the query.
        /// </summary>
        private static Result<List<(ushort FieldIndex, GraphCypherAst.CompareOp Op, LorrovexCellValue Cell)>> TryResolveWhereCells(
            ImmutableArray<GraphCypherAst.WherePredicate> where,
            GraphLabelPropertySchema labelSchema)
        {
            var resolved = new List<(ushort FieldIndex, GraphCypherAst.CompareOp Op, LorrovexCellValue Cell)>(where.Length);
            foreach (var predicate in where)
            {
                var found = false;
                for (var i = 0; i < labelSchema.PropertyType.Fields.Length; i++)
                {
                    var field = labelSchema.PropertyType.Fields[i];
                    if (!string.Equals(field.NameUtf8, predicate.Property, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var cellResult = GraphCypherLiteralCodec.TryToCell(predicate.Value, field.WireType);
                    if (!cellResult.IsSuccess(out var expected, out var error))
                    {
                        return Result.Error<List<(ushort, GraphCypherAst.CompareOp, LorrovexCellValue)>>(error);
                    }

                    // The field index is stored as ushort, so schemas are assumed to have at most
                    // 65535 fields.
                    resolved.Add(((ushort)i, predicate.Op, expected));
                    found = true;
                    break;
                }

                if (!found)
                {
                    return Result.Error<List<(ushort, GraphCypherAst.CompareOp, LorrovexCellValue)>>(
                        GraphErrors.Query($"Unknown property '{predicate.Property}' on label '{labelSchema.LabelName}'."));
                }
            }

            return Result.Success(resolved);
        }

        /// <summary>
        /// Eq and Ne use the cells' Equals. Ordering operators use the sign from
        /// TryCompareNonNullKey, keyed by the left cell's wire type, where a negative sign means
        /// left is less. For example, Lt with left 3 and right 5 returns true.
        /// </summary>
        internal static Result<bool> TryCompareCell(
            LorrovexCellValue left,
            LorrovexCellValue right,
            GraphCypherAst.CompareOp op)
        {
            if (op == GraphCypherAst.CompareOp.Eq)
            {
                return Result.Success(left.Equals(right));
            }

            if (op == GraphCypherAst.CompareOp.Ne)
            {
                return Result.Success(!left.Equals(right));
            }

            var compareResult = LorrovexCellSort.TryCompareNonNullKey(left.WireType, ref left, ref right);
            if (!compareResult.IsSuccess(out var sign, out var error))
            {
                return Result.Error<bool>(error);
            }

            return op switch
            {
                GraphCypherAst.CompareOp.Lt => Result.Success(sign < 0),
                GraphCypherAst.CompareOp.Lte => Result.Success(sign <= 0),
                GraphCypherAst.CompareOp.Gt => Result.Success(sign > 0),
                GraphCypherAst.CompareOp.Gte => Result.Success(sign >= 0),
                _ => Result.Error<bool>(GraphErrors.Query("Unsupported comparison operator.")),
            };
        }
    }
}
