/*
 * Runs a parsed Gremlin-style vertex query against the live graph engine, and can describe the
 * plan without running it. TryHasLookup turns the has() predicates into index seeks for each
 * matching label schema and merges the vertex ids without duplicates. TryExecute then optionally
 * sorts the ids, applies the limit, and returns one result shape: a count, property values, group
 * counts, or the ids themselves. Property values come from TryReadProperty, which decodes a vertex
 * against its label schema. Every step returns a Result, and the first error ends the whole query.
 */
using System.Collections.Immutable;
using System.Globalization;
using PelraNor.Model;
using PelraNor.Query;
using PelraNor.Schema;
using PelraNor.Storage;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Gremlin;

internal static class GraphGremlinExecutor
{
	/// <summary>
	/// Steps run in a fixed order: lookup, order, limit, then projection. Because the limit comes
	/// after ordering, it keeps the first rows of the sorted list, not the first rows in index
	/// order.
	/// </summary>
	internal static Result<GraphGremlinResult> TryExecute(GraphGremlinAst.Query query, LiveGraphEngine engine,
		GraphLiveSecondaryIndexes indexes, GraphSchemaRegistry schema)
	{
		ArgumentNullException.ThrowIfNull(query);
		ArgumentNullException.ThrowIfNull(engine);
		ArgumentNullException.ThrowIfNull(indexes);
		ArgumentNullException.ThrowIfNull(schema);

		Result<(
			ImmutableArray<GraphVertexId> Ids,
			GraphAccessPathKind AccessPath,
			string? IndexSignature
		)> lookup =
			TryHasLookup(query, indexes, schema);
		if (!lookup.IsSuccess(out (
					ImmutableArray<GraphVertexId> Ids,
					GraphAccessPathKind AccessPath,
					string? IndexSignature)
				tuple,
				out IError? error))
		{
			return Result.Error<GraphGremlinResult>(error);
		}

		ImmutableArray<GraphVertexId> ids = tuple.Ids;
		if (query.OrderBy is not null)
		{
			Result<ImmutableArray<GraphVertexId>> orderResult = TryOrder(ids, query.OrderBy, engine, schema, query.LabelFilter);
			if (!orderResult.IsSuccess(out ImmutableArray<GraphVertexId> orderedIds, out IError? orderError))
			{
				return Result.Error<GraphGremlinResult>(orderError);
			}

			ids = orderedIds;
		}

		// Take 10 ids with a limit of 3: only the first 3 are kept. A limit equal to or above the
		// id count leaves the ids unchanged.
		if (query.Limit is { } limit && limit < ids.Length)
		{
			ids = ids.Slice(0, limit);
		}

		// Count is checked before values and groupCount, so it wins when several are set. It
		// counts the ids after the limit, and the result's id array is left empty.
		if (query.Count)
		{
			return Result.Success(new GraphGremlinResult(ImmutableArray<GraphVertexId>.Empty, tuple.AccessPath,
				tuple.IndexSignature, ids.Length));
		}

		// Values are read one id at a time, in order. If any single vertex has no schema or lacks
		// the property, the whole query fails rather than skipping that vertex.
		if (query.ValuesProperty is { } valueProperty)
		{
			ImmutableArray<LorrovexCellValue>.Builder values = ImmutableArray.CreateBuilder<LorrovexCellValue>(ids.Length);
			foreach (GraphVertexId id in ids)
			{
				Result<LorrovexCellValue> valueResult = TryReadProperty(id, valueProperty, engine, schema, query.LabelFilter);
				if (!valueResult.IsSuccess(out LorrovexCellValue value, out IError? valueError))
				{
					return Result.Error<GraphGremlinResult>(valueError);
				}

				values.Add(value);
			}

			return Result.Success(new GraphGremlinResult(ImmutableArray<GraphVertexId>.Empty, tuple.AccessPath,
				tuple.IndexSignature, null, values.ToImmutable()));
		}

		// GroupCount is reached only when neither count nor values is set.
		if (query.GroupCountProperty is { } groupProperty)
		{
			Result<ImmutableArray<GraphGremlinGroupCountEntry>> groupResult =
				TryGroupCount(ids, groupProperty, engine, schema, query.LabelFilter);
			if (!groupResult.IsSuccess(out ImmutableArray<GraphGremlinGroupCountEntry> groups, out IError? groupError))
			{
				return Result.Error<GraphGremlinResult>(groupError);
			}

			return Result.Success(new GraphGremlinResult(ImmutableArray<GraphVertexId>.Empty, tuple.AccessPath,
				tuple.IndexSignature, null, null, groups));
		}

		// With no projection set, the ordered and limited ids themselves are the result.
		return Result.Success(new GraphGremlinResult(ids, tuple.AccessPath, tuple.IndexSignature));
	}

	/// <summary>
	/// Runs the same has() lookup as TryExecute, so it can fail in the same ways, but it never
	/// reads vertex properties. It lists every requested step in a fixed order, even projections
	/// that TryExecute would not reach because count takes precedence.
	/// </summary>
	internal static Result<GraphExplainPlan> TryExplain(GraphGremlinAst.Query query, GraphLiveSecondaryIndexes indexes,
		GraphSchemaRegistry schema)
	{
		ArgumentNullException.ThrowIfNull(query);
		ArgumentNullException.ThrowIfNull(indexes);
		ArgumentNullException.ThrowIfNull(schema);

		Result<(
			ImmutableArray<GraphVertexId> Ids,
			GraphAccessPathKind AccessPath,
			string? IndexSignature
		)> lookup =
			TryHasLookup(query, indexes, schema);
		if (!lookup.IsSuccess(out (
					ImmutableArray<GraphVertexId> Ids,
					GraphAccessPathKind AccessPath,
					string? IndexSignature)
				tuple,
				out IError? error))
		{
			return Result.Error<GraphExplainPlan>(error);
		}

		// The plan shows IndexSeek if any label's seek used an index. Otherwise it shows a
		// LabelScan node, built with an extra true flag.
		GraphExplainNode seekNode = tuple.AccessPath == GraphAccessPathKind.IndexSeek
			? new GraphExplainNode("IndexSeek", tuple.IndexSignature ?? "index")
			: new GraphExplainNode("LabelScan", "has() without usable index", true);

		ImmutableArray<GraphExplainNode>.Builder nodes = ImmutableArray.CreateBuilder<GraphExplainNode>();
		nodes.Add(seekNode);
		if (query.OrderBy is { } orderExplain)
		{
			string direction = orderExplain.Ascending ? "asc" : "desc";
			nodes.Add(new GraphExplainNode("Order", orderExplain.Property + " " + direction));
		}

		if (query.Limit is { } limitExplain)
		{
			nodes.Add(new GraphExplainNode("Limit", limitExplain.ToString(CultureInfo.InvariantCulture)));
		}

		if (query.Count)
		{
			nodes.Add(new GraphExplainNode("Count", "count()"));
		}

		if (query.ValuesProperty is { } valueExplain)
		{
			nodes.Add(new GraphExplainNode("Values", valueExplain));
		}

		if (query.GroupCountProperty is { } groupExplain)
		{
			nodes.Add(new GraphExplainNode("GroupCount", groupExplain));
		}

		return Result.Success(new GraphExplainPlan(nodes.ToImmutable()));
	}

	/// <summary>
	/// Buckets are kept in a list and matched by a linear Equals search, so the cost grows with ids
	/// times distinct values. For example, the values A, B, A give buckets (A,2) and (B,1). The
	/// buckets are then sorted by key, with null keys first.
	/// </summary>
	private static Result<ImmutableArray<GraphGremlinGroupCountEntry>> TryGroupCount(
		ImmutableArray<GraphVertexId> ids,
		string property,
		LiveGraphEngine engine,
		GraphSchemaRegistry schema,
		string? labelFilter)
	{
		List<(LorrovexCellValue Key, long Count)> buckets = [];
		foreach (GraphVertexId id in ids)
		{
			Result<LorrovexCellValue> valueResult = TryReadProperty(id, property, engine, schema, labelFilter);
			if (!valueResult.IsSuccess(out LorrovexCellValue value, out IError? error))
			{
				return Result.Error<ImmutableArray<GraphGremlinGroupCountEntry>>(error);
			}

			int existing = -1;
			for (int i = 0; i < buckets.Count; i++)
			{
				if (buckets[i].Key.Equals(value))
				{
					existing = i;
					break;
				}
			}

			if (existing < 0)
			{
				buckets.Add((value, 1));
			}
			else
			{
				buckets[existing] = (buckets[existing].Key, buckets[existing].Count + 1);
			}
		}

		// A Comparison delegate cannot return a Result. So the first comparison error is saved,
		// and every later comparison returns 0 so that Sort can finish. The error is then returned
		// instead of the partly sorted buckets.
		IError? sortError = null;
		buckets.Sort((left, right) =>
		{
			if (sortError is not null)
			{
				return 0;
			}

			if (left.Key.IsNull && right.Key.IsNull)
			{
				return 0;
			}

			if (left.Key.IsNull)
			{
				return -1;
			}

			if (right.Key.IsNull)
			{
				return 1;
			}

			// The comparison uses the left key's wire type for both keys.
			Result<int> compareResult =
				LorrovexCellSort.TryCompareNonNullKey(left.Key.WireType, left.Key, right.Key);
			if (!compareResult.IsSuccess(out int comparison, out IError? compareError))
			{
				sortError = compareError;
				return 0;
			}

			return comparison;
		});

		if (sortError is not null)
		{
			return Result.Error<ImmutableArray<GraphGremlinGroupCountEntry>>(sortError);
		}

		ImmutableArray<GraphGremlinGroupCountEntry>.Builder builder =
			ImmutableArray.CreateBuilder<GraphGremlinGroupCountEntry>(buckets.Count);
		foreach ((LorrovexCellValue key, long count) in buckets)
		{
			builder.Add(new GraphGremlinGroupCountEntry(key, count));
		}

		return Result.Success(builder.ToImmutable());
	}

	/// <summary>
	/// Reads each vertex's sort value once, before sorting, so the comparer itself does no
	/// decoding. List.Sort is not stable, so vertices with equal values may not keep their lookup
	/// order.
	/// </summary>
	private static Result<ImmutableArray<GraphVertexId>> TryOrder(
		ImmutableArray<GraphVertexId> ids,
		GraphGremlinAst.OrderBySpec orderBy,
		LiveGraphEngine engine,
		GraphSchemaRegistry schema,
		string? labelFilter)
	{
		List<(GraphVertexId Id, LorrovexCellValue Value)> pairs = new(ids.Length);
		foreach (GraphVertexId id in ids)
		{
			Result<LorrovexCellValue> valueResult = TryReadProperty(id, orderBy.Property, engine, schema, labelFilter);
			if (!valueResult.IsSuccess(out LorrovexCellValue value, out IError? error))
			{
				return Result.Error<ImmutableArray<GraphVertexId>>(error);
			}

			pairs.Add((id, value));
		}

		IError? sortError = null;
		pairs.Sort((left, right) =>
		{
			if (sortError is not null)
			{
				return 0;
			}

			// Nulls compare below every value, and that result is then negated for descending
			// order. Comparing null with 5 gives -1, so null comes first when ascending;
			// descending flips it to 1, so null comes last.
			Result<int> compareResult = left.Value.IsNull || right.Value.IsNull
				? Result.Success(left.Value.IsNull == right.Value.IsNull ? 0 : left.Value.IsNull ? -1 : 1)
				: LorrovexCellSort.TryCompareNonNullKey(left.Value.WireType, left.Value, right.Value);
			if (!compareResult.IsSuccess(out int comparison, out IError? compareError))
			{
				sortError = compareError;
				return 0;
			}

			return orderBy.Ascending ? comparison : -comparison;
		});

		if (sortError is not null)
		{
			return Result.Error<ImmutableArray<GraphVertexId>>(sortError);
		}

		ImmutableArray<GraphVertexId>.Builder builder = ImmutableArray.CreateBuilder<GraphVertexId>(pairs.Count);
		foreach ((GraphVertexId id, _) in pairs)
		{
			builder.Add(id);
		}

		return Result.Success(builder.ToImmutable());
	}

	/// <summary>
	/// The label filter, when given, picks the schema. Without it, the first label in engine.Labels
	/// that the vertex carries is used, so a vertex with several labels is read with the schema of
	/// its lowest-numbered label.
	/// </summary>
	private static Result<LorrovexCellValue> TryReadProperty(
		GraphVertexId id,
		string property,
		LiveGraphEngine engine,
		GraphSchemaRegistry schema,
		string? labelFilter)
	{
		string? labelName = labelFilter;
		if (labelName is null)
		{
			for (int labelId = 0; labelId < engine.Labels.Count; labelId++)
			{
				if (engine.VertexHasLabel(id.Value, (uint)labelId))
				{
					labelName = engine.Labels[labelId];
					break;
				}
			}
		}

		if (labelName is null || !schema.TryGetLabelSchema(labelName, out GraphLabelPropertySchema? labelSchema) ||
		    labelSchema is null)
		{
			return Result.Error<LorrovexCellValue>(GraphErrors.Gremlin($"No property schema for vertex {id.Value}."));
		}

		Result<ImmutableArray<LorrovexCellValue>> cells =
			engine.TryDecodeVertexProperties(id.Value, labelSchema.PropertyType);
		if (!cells.IsSuccess(out ImmutableArray<LorrovexCellValue> decoded, out IError? decodeError))
		{
			return Result.Error<LorrovexCellValue>(decodeError);
		}

		// Field names are matched ordinally, and a field's position is used as the index into the
		// decoded cells. A decoded array shorter than the field list gives "missing". A name that
		// matches no field gives "unknown".
		for (int i = 0; i < labelSchema.PropertyType.Fields.Length; i++)
		{
			if (!string.Equals(labelSchema.PropertyType.Fields[i].NameUtf8, property, StringComparison.Ordinal))
			{
				continue;
			}

			if (i >= decoded.Length)
			{
				return Result.Error<LorrovexCellValue>(GraphErrors.Gremlin($"Property '{property}' is missing."));
			}

			return Result.Success(decoded[i]);
		}

		return Result.Error<LorrovexCellValue>(GraphErrors.Gremlin($"Unknown property '{property}'."));
	}

	/// <summary>
	/// Takes the union of the results across every applicable label schema. A HashSet on the raw id
	/// value drops duplicates while keeping first-seen order. The access path becomes IndexSeek if
	/// any label used an index, and the signature comes from the first such label.
	/// </summary>
	private static Result<(
		ImmutableArray<GraphVertexId> Ids,
		GraphAccessPathKind AccessPath,
		string? IndexSignature
	)> TryHasLookup(
		GraphGremlinAst.Query query, GraphLiveSecondaryIndexes indexes, GraphSchemaRegistry schema)
	{
		HashSet<ulong> vertexIdSet = [];
		ImmutableArray<GraphVertexId>.Builder builder = ImmutableArray.CreateBuilder<GraphVertexId>();
		GraphAccessPathKind combinedPath = GraphAccessPathKind.LabelScan;
		string? combinedSignature = null;
		int attemptedLabels = 0;

		foreach (GraphLabelPropertySchema candidateSchema in schema.LabelSchemas)
		{
			if (query.LabelFilter is not null &&
			    !string.Equals(query.LabelFilter, candidateSchema.LabelName, StringComparison.Ordinal))
			{
				continue;
			}

			Result<List<(ushort FieldIndex, LorrovexCellValue Value)>?> resolveResult =
				TryResolvePredicates(query.HasPredicates, candidateSchema);
			if (!resolveResult.IsSuccess(out List<(ushort FieldIndex, LorrovexCellValue Value)>? prefixResolved,
				    out IError? resolveError))
			{
				return Result.Error<(
					ImmutableArray<GraphVertexId> Ids,
					GraphAccessPathKind AccessPath,
					string? IndexSignature
				)>(resolveError);
			}

			// A null result means this label lacks some predicate field. That label is skipped
			// instead of failing, so an unfiltered has() searches only the labels that define the
			// property.
			if (prefixResolved is null)
			{
				continue;
			}

			attemptedLabels++;
			GraphIndexSeekSpec spec =
				GraphCompositeIndexSeek.BuildSpec(candidateSchema, prefixResolved);
			Result<GraphVertexSeekResult> seekResult = indexes.TrySeek(candidateSchema.LabelName, spec);
			if (!seekResult.IsSuccess(out GraphVertexSeekResult labelResult, out IError? seekError))
			{
				return Result.Error<(
					ImmutableArray<GraphVertexId> Ids,
					GraphAccessPathKind AccessPath,
					string? IndexSignature
				)>(seekError);
			}

			if (labelResult.AccessPath == GraphAccessPathKind.IndexSeek)
			{
				combinedPath = GraphAccessPathKind.IndexSeek;
				combinedSignature ??= labelResult.IndexSignature;
			}

			foreach (GraphVertexId id in labelResult.VertexIds)
			{
				if (vertexIdSet.Add(id.Value))
				{
					builder.Add(id);
				}
			}
		}

		// Reached when the label filter matches no schema, or when no schema defines every
		// predicate field. The message names only the first predicate's property.
		if (attemptedLabels == 0)
		{
			string propertyName = query.HasPredicates[0].Property;
			return Result.Error<(
				ImmutableArray<GraphVertexId> Ids,
				GraphAccessPathKind AccessPath,
				string? IndexSignature
			)>(
				GraphErrors.Gremlin(
					$"No schema field '{propertyName}'" + (query.LabelFilter is null
						? "."
						: $" on label '{query.LabelFilter}'.")));
		}

		return Result.Success((builder.ToImmutable(), combinedPath, combinedSignature));
	}

	/// <summary>
	/// Returns a successful null when any predicate names a field this label lacks, which marks the
	/// label as not applicable. It returns an error when a literal cannot be converted to the
	/// field's wire type. Otherwise it returns (field index, cell) pairs in predicate order,
	/// stopping at the first field with a matching name.
	/// </summary>
	private static Result<List<(ushort FieldIndex, LorrovexCellValue Value)>?> TryResolvePredicates(
		ImmutableArray<GraphGremlinAst.HasPredicate> predicates,
		GraphLabelPropertySchema labelSchema)
	{
		List<(ushort FieldIndex, LorrovexCellValue Value)> resolved = new(predicates.Length);
		foreach (GraphGremlinAst.HasPredicate predicate in predicates)
		{
			bool found = false;
			for (int i = 0; i < labelSchema.PropertyType.Fields.Length; i++)
			{
				LorrovexFieldDescriptor field = labelSchema.PropertyType.Fields[i];
				if (!string.Equals(field.NameUtf8, predicate.Property, StringComparison.Ordinal))
				{
					continue;
				}

				Result<LorrovexCellValue> cellResult =
					GraphGremlinLiteralCodec.TryToCell(predicate.Value, field.WireType);
				if (!cellResult.IsSuccess(out LorrovexCellValue cell, out IError? cellError))
				{
					return Result.Error<List<(ushort FieldIndex, LorrovexCellValue Value)>?>(cellError);
				}

				resolved.Add(((ushort)i, cell));
				found = true;
				break;
			}

			if (!found)
			{
				return Result.Success<List<(ushort FieldIndex, LorrovexCellValue Value)>?>(null);
			}
		}

		return Result.Success<List<(ushort FieldIndex, LorrovexCellValue Value)>?>(resolved);
	}
}
