/*
 * Evaluates parsed SPARQL SELECT, ASK and CONSTRUCT queries against an in-memory quad store by
 * nested-loop matching over lists of solution mappings, each a dictionary from variable name to
 * RdfTerm. Each entry point builds an EvalContext from the store, an optional remote service
 * client and the query's dataset, then hands the query's pattern list to TryEvaluateBgp, which
 * passes the current solution list through TryApplyGraphPattern one pattern at a time. Each
 * pattern kind maps that list to a new one; triple patterns scan the store filtered by IsVisible,
 * and property paths go through EvaluatePath. SELECT then optionally groups and aggregates,
 * orders, windows and projects rows onto a fixed header, while CONSTRUCT grounds its template into
 * deduplicated quads. Failures travel as Result errors, and the first one ends the whole
 * evaluation.
 */
namespace PelraNor.Rdf;

using Robotico.Result;
using Robotico.Result.Errors;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

/// <summary>
/// Holds no state of its own: everything a step needs travels in the EvalContext argument or the
/// solution lists. Binding dictionaries are treated as immutable once built, because the same
/// instance is often handed on unchanged into several result lists; every step that adds a variable
/// copies the dictionary first.
/// </summary>
internal static class GraphSparqlExecutor
{
    /// <summary>
    /// Runs a SELECT: evaluates the WHERE patterns, then takes either the grouped path in
    /// TrySelectAggregated or the plain path below, which orders, windows and projects. The result
    /// header lists the selected names in query order, and each row holds one cell per header name,
    /// in the same order.
    /// </summary>
    internal static Result<GraphSparqlSelectResult> TrySelect(
        GraphSparqlAst.SelectQuery query,
        RdfQuadStore store,
        ISparqlServiceClient? serviceClient = null)
    {
        // Missing arguments throw instead of returning a Result error, since they are caller
        // mistakes rather than query errors.
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(store);

        // ActiveGraph is left unset here, so triple matching starts under the default-graph rules
        // in IsVisible until a GRAPH pattern switches it.
        var context = new EvalContext(store, serviceClient, query.Dataset);
        var eval = TryEvaluateBgp(query.Patterns, context);
        // Any evaluation error is passed through unchanged; no partial rows are ever returned.
        if (!eval.IsSuccess(out var solutions, out var evalError))
        {
            return Result<GraphSparqlSelectResult>.Error(evalError!);
        }

        // A single aggregate item anywhere in the projection is enough to switch the whole query
        // to grouped evaluation.
        var hasAggregate = false;
        foreach (var item in query.Items)
        {
            if (item is GraphSparqlAst.SelectAggregate)
            {
                hasAggregate = true;
                break;
            }
        }

        // GROUP BY alone also routes to the grouped path, so a query such as SELECT ?x with GROUP
        // BY ?x returns one row per distinct ?x even though it has no aggregate.
        if (hasAggregate || query.GroupBy.Length > 0)
        {
            return TrySelectAggregated(query, solutions);
        }

        var headerBuilder = ImmutableArray.CreateBuilder<string>(query.Items.Length);
        foreach (var item in query.Items)
        {
            // On this path every item must be a plain variable; an aggregate here is reported as a
            // query error instead of being projected.
            if (item is not GraphSparqlAst.SelectVariable selectVar)
            {
                return Result<GraphSparqlSelectResult>.Error(
                    GraphErrors.Sparql("Unexpected aggregate in non-aggregate SELECT."));
            }

            headerBuilder.Add(selectVar.Name);
        }

        var header = headerBuilder.ToImmutable();
        // Ordering runs before the window, so OFFSET and LIMIT pick from the sorted sequence; with
        // 5 sorted rows, OFFSET 1 and LIMIT 2 return the second and third.
        var ordered = ApplyOrderBy(solutions, query.OrderBy);
        var windowed = ApplyOffsetLimit(ordered, query.Offset, query.Limit);
        // Rows are projected by header name, so a variable bound in the patterns but not selected
        // is dropped, and a selected variable with no binding in a solution becomes a null cell.
        var rowBuilder = ImmutableArray.CreateBuilder<ImmutableArray<RdfTerm?>>(windowed.Count);
        foreach (var binding in windowed)
        {
            var row = ImmutableArray.CreateBuilder<RdfTerm?>(header.Length);
            foreach (var name in header)
            {
                // TryGetValue leaves term null when the name is unbound, and that null is stored
                // as an unbound cell instead of failing the row.
                binding.TryGetValue(name, out var term);
                row.Add(term);
            }

            rowBuilder.Add(row.ToImmutable());
        }

        return Result<GraphSparqlSelectResult>.Success(new GraphSparqlSelectResult(header, rowBuilder.ToImmutable()));
    }

    /// <summary>
    /// Runs an ASK: the answer is true exactly when the patterns produce at least one solution.
    /// Ordering, limits and projection do not apply.
    /// </summary>
    internal static Result<bool> TryAsk(
        GraphSparqlAst.AskQuery query,
        RdfQuadStore store,
        ISparqlServiceClient? serviceClient = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(store);

        var context = new EvalContext(store, serviceClient, query.Dataset);
        var eval = TryEvaluateBgp(query.Patterns, context);
        if (!eval.IsSuccess(out var solutions, out var evalError))
        {
            return Result<bool>.Error(evalError!);
        }

        // Evaluation starts from one empty mapping, so an ASK whose pattern list is empty has one
        // solution and answers true.
        return Result<bool>.Success(solutions.Count > 0);
    }

    /// <summary>
    /// Runs a CONSTRUCT: for each solution, every template triple is grounded against its bindings,
    /// and each new quad is kept once, in first-seen order. The result carries no graph name on its
    /// quads because the three-argument RdfQuad constructor is used.
    /// </summary>
    internal static Result<GraphSparqlConstructResult> TryConstruct(
        GraphSparqlAst.ConstructQuery query,
        RdfQuadStore store,
        ISparqlServiceClient? serviceClient = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(store);

        var context = new EvalContext(store, serviceClient, query.Dataset);
        var eval = TryEvaluateBgp(query.Patterns, context);
        if (!eval.IsSuccess(out var solutions, out var evalError))
        {
            return Result<GraphSparqlConstructResult>.Error(evalError!);
        }

        // The list keeps output order while the set drops repeats by quad equality, so two
        // solutions grounding the same triple produce it once.
        var quads = new List<RdfQuad>();
        var seen = new HashSet<RdfQuad>();
        var produced = 0;
        foreach (var binding in solutions)
        {
            // The limit counts solutions, not quads: with a limit of 2 and a template of three
            // triples, at most six quads come out.
            if (query.Limit is { } cap && produced >= cap)
            {
                break;
            }

            // The counter is bumped before grounding, so the first solution is numbered 1;
            // TryGroundTerm appends this number to template blank-node labels.
            produced++;
            foreach (var pattern in query.Template)
            {
                // A template triple that cannot be grounded for this solution, through an unbound
                // variable, a literal subject or a non-IRI predicate, is skipped without error,
                // and the other template triples still produce quads.
                if (!TryGroundTemplateTriple(pattern, binding, produced, out var quad))
                {
                    continue;
                }

                if (quad is null)
                {
                    continue;
                }

                if (seen.Add(quad))
                {
                    quads.Add(quad);
                }
            }
        }

        return Result<GraphSparqlConstructResult>.Success(
            new GraphSparqlConstructResult(ImmutableCollectionsMarshal.AsImmutableArray(quads.ToArray())));
    }

    /// <summary>
    /// Groups solution rows, builds one output row per group from grouped variables and aggregates,
    /// then orders, windows and projects the rows the same way as the plain SELECT path. ORDER BY
    /// here sees the output rows, so it can refer to aggregate aliases.
    /// </summary>
    private static Result<GraphSparqlSelectResult> TrySelectAggregated(
        GraphSparqlAst.SelectQuery query,
        List<Dictionary<string, RdfTerm>> rows)
    {
        // Without GROUP BY, a plain variable next to an aggregate has no single value per group,
        // so the query is rejected.
        if (query.GroupBy.Length == 0)
        {
            foreach (var item in query.Items)
            {
                if (item is GraphSparqlAst.SelectVariable)
                {
                    return Result<GraphSparqlSelectResult>.Error(
                        GraphErrors.Sparql("Non-aggregate SELECT variables require GROUP BY when aggregates are used."));
                }
            }
        }

        var groups = new Dictionary<string, List<Dictionary<string, RdfTerm>>>(StringComparer.Ordinal);
        if (query.GroupBy.Length == 0)
        {
            // Without GROUP BY, all rows form one group under the empty key, even when there are
            // no rows; SELECT (COUNT(*) AS ?n) over zero matches therefore returns one row with n
            // equal to 0.
            groups[string.Empty] = rows;
        }
        else
        {
            foreach (var row in rows)
            {
                // A row whose GROUP BY variable is unbound fails the whole query, instead of
                // forming its own group.
                var key = BuildGroupKey(query.GroupBy, row, out var keyError);
                if (keyError is not null)
                {
                    return Result<GraphSparqlSelectResult>.Error(keyError);
                }

                // Rows with equal keys share one bucket, in arrival order, so aggregates like
                // SAMPLE and GROUP_CONCAT see rows in evaluation order.
                if (!groups.TryGetValue(key, out var bucket))
                {
                    bucket = new List<Dictionary<string, RdfTerm>>();
                    groups[key] = bucket;
                }

                bucket.Add(row);
            }
        }

        // Header names are the variable names and aggregate aliases, in select order; these are
        // also the keys written into each output row.
        var headerBuilder = ImmutableArray.CreateBuilder<string>(query.Items.Length);
        foreach (var item in query.Items)
        {
            headerBuilder.Add(
                item switch
                {
                    GraphSparqlAst.SelectVariable v => v.Name,
                    GraphSparqlAst.SelectAggregate a => a.Alias,
                    _ => throw new InvalidOperationException("Unknown select item."),
                });
        }
        var header = headerBuilder.ToImmutable();

        var resultRows = new List<Dictionary<string, RdfTerm>>();
        foreach (var group in groups)
        {
            // The group's first row supplies the values of plain variables. It is null only for
            // the single empty group that arises when there is no GROUP BY and no rows.
            var sample = group.Value.Count > 0 ? group.Value[0] : null;
            var outRow = new Dictionary<string, RdfTerm>(StringComparer.Ordinal);
            foreach (var item in query.Items)
            {
                switch (item)
                {
                    case GraphSparqlAst.SelectVariable variable:
                        // The selected variable's value is read from the group's first row, so it
                        // must be bound there; otherwise the query fails with an unbound-variable
                        // error.
                        if (sample is null || !sample.TryGetValue(variable.Name, out var key))
                        {
                            return Result<GraphSparqlSelectResult>.Error(
                                GraphErrors.Sparql($"Unbound GROUP BY variable '?{variable.Name}'."));
                        }

                        outRow[variable.Name] = key;
                        break;
                    case GraphSparqlAst.SelectAggregate aggregate:
                        // Each aggregate is computed over all rows of the group; the first
                        // aggregate error ends the query.
                        var aggResult = TryComputeAggregate(aggregate, group.Value);
                        if (!aggResult.IsSuccess(out var value, out var aggError))
                        {
                            return Result<GraphSparqlSelectResult>.Error(aggError!);
                        }

                        // A successful aggregate result always carries a term, hence the
                        // null-forgiving operator.
                        outRow[aggregate.Alias] = value!;
                        break;
                    default:
                        return Result<GraphSparqlSelectResult>.Error(
                            GraphErrors.Sparql("Unsupported SELECT item."));
                }
            }

            resultRows.Add(outRow);
        }

        // Ordering and windowing run on aggregated rows, so LIMIT 1 after ORDER BY DESC(?n) keeps
        // only the group with the largest aggregate.
        resultRows = ApplyOrderBy(resultRows, query.OrderBy);
        resultRows = ApplyOffsetLimit(resultRows, query.Offset, query.Limit);

        var aggRows = ImmutableArray.CreateBuilder<ImmutableArray<RdfTerm?>>(resultRows.Count);
        foreach (var binding in resultRows)
        {
            var row = ImmutableArray.CreateBuilder<RdfTerm?>(header.Length);
            foreach (var name in header)
            {
                binding.TryGetValue(name, out var term);
                row.Add(term);
            }

            aggRows.Add(row.ToImmutable());
        }

        return Result<GraphSparqlSelectResult>.Success(new GraphSparqlSelectResult(header, aggRows.ToImmutable()));
    }

    /// <summary>
    /// Sorts rows by the ORDER BY keys. With no keys or at most one row, the caller's list is
    /// returned as is; otherwise a sorted copy is returned and the input is left untouched.
    /// </summary>
    private static List<Dictionary<string, RdfTerm>> ApplyOrderBy(
        List<Dictionary<string, RdfTerm>> rows,
        ImmutableArray<GraphSparqlAst.OrderKey> orderBy)
    {
        if (orderBy.IsDefaultOrEmpty || rows.Count <= 1)
        {
            return rows;
        }

        // List.Sort is not stable, so rows that compare equal on every key may come out in any
        // relative order.
        var comparer = new Comparison<Dictionary<string, RdfTerm>>((left, right) => CompareSolutions(left, right, orderBy));
        var sorted = rows.ToList();
        sorted.Sort(comparer);
        return sorted;
    }

    /// <summary>
    /// Compares two rows key by key and returns the first non-zero result, negated for descending
    /// keys. An unbound value sorts before any bound value in ascending order and after it in
    /// descending order; for example, ascending on ?age puts a row without ?age ahead of one with
    /// age 30.
    /// </summary>
    private static int CompareSolutions(
        Dictionary<string, RdfTerm> left,
        Dictionary<string, RdfTerm> right,
        ImmutableArray<GraphSparqlAst.OrderKey> orderBy)
    {
        foreach (var key in orderBy)
        {
            var leftHas = left.TryGetValue(key.Variable, out var leftTerm);
            var rightHas = right.TryGetValue(key.Variable, out var rightTerm);
            // When both rows lack the key, they tie on it and the next key decides.
            if (!leftHas && !rightHas)
            {
                continue;
            }

            if (!leftHas)
            {
                return key.Ascending ? -1 : 1;
            }

            if (!rightHas)
            {
                return key.Ascending ? 1 : -1;
            }

            // Both terms are bound here, since both flags were checked above.
            var compare = CompareTermsForOrder(leftTerm!, rightTerm!);
            if (compare != 0)
            {
                return key.Ascending ? compare : -compare;
            }
        }

        return 0;
    }

    /// <summary>
    /// Derives a three-way order from CompareTerms. Equality is tested first, then numeric or
    /// lexical less-than and greater-than; if none holds, the ordinal order of the lexical forms
    /// decides. Numeric literals compare by value, so "9" sorts before "10" even though it is
    /// larger as text.
    /// </summary>
    private static int CompareTermsForOrder(RdfTerm left, RdfTerm right)
    {
        if (CompareTerms(left, right, "="))
        {
            return 0;
        }

        if (CompareTerms(left, right, "<"))
        {
            return -1;
        }

        if (CompareTerms(left, right, ">"))
        {
            return 1;
        }

        // This is reached when the lexical forms are equal but the terms are not equal, such as
        // the same text with different datatypes or language tags, and then gives 0.
        return string.CompareOrdinal(TermLexical(left), TermLexical(right));
    }

    /// <summary>
    /// Cuts the [offset, offset+limit) window out of the rows. A null or negative offset means 0, a
    /// null limit means all remaining rows, and a negative limit yields none. When the window
    /// covers all rows, the same list instance is returned.
    /// </summary>
    private static List<Dictionary<string, RdfTerm>> ApplyOffsetLimit(
        List<Dictionary<string, RdfTerm>> rows,
        int? offset,
        int? limit)
    {
        var start = offset ?? 0;
        if (start < 0)
        {
            start = 0;
        }

        // An offset at or past the end yields an empty list; for 3 rows with OFFSET 3, no rows
        // come out.
        if (start >= rows.Count)
        {
            return new List<Dictionary<string, RdfTerm>>();
        }

        var count = limit ?? (rows.Count - start);
        if (count < 0)
        {
            count = 0;
        }

        if (start == 0 && count >= rows.Count)
        {
            return rows;
        }

        // The count is capped at what remains: 5 rows with OFFSET 2 and LIMIT 10 give GetRange(2,
        // 3).
        return rows.GetRange(start, Math.Min(count, rows.Count - start));
    }

    /// <summary>
    /// Computes one aggregate over a group's rows and returns it as an RDF term. Only COUNT accepts
    /// a missing variable (COUNT(*)); the other kinds return an error without one. Values are
    /// collected once, honoring DISTINCT, before the switch.
    /// </summary>
    private static Result<RdfTerm> TryComputeAggregate(
        GraphSparqlAst.SelectAggregate aggregate,
        List<Dictionary<string, RdfTerm>> rows)
    {
        var values = CollectAggregateValues(rows, aggregate.Variable, aggregate.Distinct);
        switch (aggregate.Kind)
        {
            case GraphSparqlAst.AggregateKind.Count:
            {
                // COUNT(*) counts rows, duplicates included, while COUNT(?x) counts rows where ?x
                // is bound (distinct values if requested); for 3 rows with ?x bound in 2, it gives
                // 2.
                var count = aggregate.Variable is null ? rows.Count : values.Count;
                return Result<RdfTerm>.Success(
                    new RdfLiteral(
                        count.ToString(CultureInfo.InvariantCulture),
                        "http://www.w3.org/2001/XMLSchema#integer"));
            }

            case GraphSparqlAst.AggregateKind.Sum:
            case GraphSparqlAst.AggregateKind.Avg:
            {
                if (aggregate.Variable is null)
                {
                    return Result<RdfTerm>.Error(GraphErrors.Sparql("Aggregate requires a variable."));
                }

                // Terms whose lexical form does not parse as a number are skipped; they add
                // nothing to the sum or the count.
                double sum = 0;
                var numericCount = 0L;
                foreach (var term in values)
                {
                    if (TryAsNumber(term, out var number))
                    {
                        sum += number;
                        numericCount++;
                    }
                }

                if (aggregate.Kind == GraphSparqlAst.AggregateKind.Avg)
                {
                    // The average divides by the number of numeric values only and is 0 when there
                    // are none; for "1", "2" and "abc" the sum is 3, the count is 2 and the result
                    // is 1.5.
                    var avg = numericCount == 0 ? 0 : sum / numericCount;
                    return Result<RdfTerm>.Success(
                        new RdfLiteral(
                            avg.ToString("G17", CultureInfo.InvariantCulture),
                            "http://www.w3.org/2001/XMLSchema#double"));
                }

                // The sum is written with round-trip precision in invariant culture and typed with
                // the xsd:decimal IRI.
                return Result<RdfTerm>.Success(
                    new RdfLiteral(
                        sum.ToString("G17", CultureInfo.InvariantCulture),
                        "http://www.w3.org/2001/XMLSchema#decimal"));
            }

            case GraphSparqlAst.AggregateKind.Min:
            case GraphSparqlAst.AggregateKind.Max:
            {
                if (aggregate.Variable is null)
                {
                    return Result<RdfTerm>.Error(GraphErrors.Sparql("Aggregate requires a variable."));
                }

                // The first value seeds the result, and a later value replaces it only when
                // strictly smaller (MIN) or larger (MAX) under CompareTerms, so the earliest of
                // equal values wins. With no values, an empty xsd:string literal is returned.
                RdfTerm? best = null;
                foreach (var term in values)
                {
                    if (best is null)
                    {
                        best = term;
                        continue;
                    }

                    var better = aggregate.Kind == GraphSparqlAst.AggregateKind.Min
                        ? CompareTerms(term, best, "<")
                        : CompareTerms(term, best, ">");
                    if (better)
                    {
                        best = term;
                    }
                }

                return Result<RdfTerm>.Success(
                    best ?? new RdfLiteral(string.Empty, "http://www.w3.org/2001/XMLSchema#string"));
            }

            case GraphSparqlAst.AggregateKind.GroupConcat:
            {
                if (aggregate.Variable is null)
                {
                    return Result<RdfTerm>.Error(GraphErrors.Sparql("GROUP_CONCAT requires a variable."));
                }

                // Parts are lexical forms in row order; IRIs contribute their full IRI text and
                // literals drop their datatype and language.
                var parts = new List<string>(values.Count);
                foreach (var term in values)
                {
                    parts.Add(TermLexical(term));
                }

                return Result<RdfTerm>.Success(
                    new RdfLiteral(
                        string.Join(aggregate.Separator, parts),
                        "http://www.w3.org/2001/XMLSchema#string"));
            }

            case GraphSparqlAst.AggregateKind.Sample:
            {
                if (aggregate.Variable is null)
                {
                    return Result<RdfTerm>.Error(GraphErrors.Sparql("SAMPLE requires a variable."));
                }

                // SAMPLE takes the first collected value, or an empty xsd:string literal when no
                // row binds the variable.
                if (values.Count == 0)
                {
                    return Result<RdfTerm>.Success(
                        new RdfLiteral(string.Empty, "http://www.w3.org/2001/XMLSchema#string"));
                }

                return Result<RdfTerm>.Success(values[0]);
            }

            default:
                return Result<RdfTerm>.Error(GraphErrors.Sparql("Unsupported aggregate."));
        }
    }

    /// <summary>
    /// Gathers the variable's values from rows where it is bound, skipping the others. With
    /// distinct set, repeats are dropped by term equality and the first occurrence keeps its
    /// position.
    /// </summary>
    private static List<RdfTerm> CollectAggregateValues(
        List<Dictionary<string, RdfTerm>> rows,
        string? variable,
        bool distinct)
    {
        if (variable is null)
        {
            // With no variable there is nothing to collect; COUNT(*) uses the row count instead.
            return new List<RdfTerm>();
        }

        var values = new List<RdfTerm>();
        HashSet<RdfTerm>? seen = distinct ? new HashSet<RdfTerm>() : null;
        foreach (var row in rows)
        {
            if (!row.TryGetValue(variable, out var term))
            {
                continue;
            }

            if (seen is null || seen.Add(term))
            {
                values.Add(term);
            }
        }

        return values;
    }

    /// <summary>
    /// Builds a string key from the GROUP BY variables' values in GROUP BY order, so rows with
    /// equal keys fall into one group. It reports an error and returns an empty key when any of
    /// those variables is unbound in the row.
    /// </summary>
    private static string BuildGroupKey(
        ImmutableArray<string> groupBy,
        Dictionary<string, RdfTerm> row,
        out IError? error)
    {
        error = null;
        var parts = new List<string>(groupBy.Length);
        foreach (var variable in groupBy)
        {
            if (!row.TryGetValue(variable, out var term))
            {
                error = GraphErrors.Sparql($"Unbound GROUP BY variable '?{variable}'.");
                return string.Empty;
            }

            // Terms are keyed through their ToString form, so grouping equality follows how
            // RdfTerm renders itself.
            parts.Add(term.ToString());
        }

        // Parts are joined with the U+001F control character, which keeps, for example, the values
        // "a" and "bc" apart from "ab" and "c".
        return string.Join('\u001f', parts);
    }

    /// <summary>
    /// Turns one template triple into a quad for one solution, returning false when any position
    /// cannot be grounded. The subject may not be a literal, the predicate must end up as an IRI,
    /// and the object may be any ground term.
    /// </summary>
    private static bool TryGroundTemplateTriple(
        GraphSparqlAst.TriplePattern pattern,
        Dictionary<string, RdfTerm> binding,
        int solution,
        out RdfQuad? quad)
    {
        quad = null;
        if (!TryGroundTerm(pattern.Subject, binding, solution, out var subject) || subject is null)
        {
            return false;
        }

        if (subject is RdfLiteral)
        {
            return false;
        }

        if (!TryGroundPredicateAsIri(pattern.Predicate, binding, out var predicate) || predicate is null)
        {
            return false;
        }

        if (!TryGroundTerm(pattern.Object, binding, solution, out var obj) || obj is null)
        {
            return false;
        }

        quad = new RdfQuad(subject, predicate, obj);
        return true;
    }

    /// <summary>
    /// Grounds one template term: variables take their bound value, while IRIs and literals are
    /// copied. Blank nodes get the solution number appended, so each solution mints its own blank
    /// nodes; template label b in solution 3 becomes b_3. An unbound variable or an unknown term
    /// kind yields false.
    /// </summary>
    private static bool TryGroundTerm(
        GraphSparqlAst.Term pattern,
        Dictionary<string, RdfTerm> binding,
        int solution,
        out RdfTerm? term)
    {
        term = null;
        switch (pattern)
        {
            case GraphSparqlAst.Variable variable:
                return binding.TryGetValue(variable.Name, out term);
            case GraphSparqlAst.IriRef iriRef:
                term = new RdfIri(iriRef.AbsoluteIri);
                return true;
            case GraphSparqlAst.Blank blank:
                term = new RdfBlankNode($"{blank.Label}_{solution}");
                return true;
            case GraphSparqlAst.Literal literal:
                term = new RdfLiteral(literal.Lexical, literal.DatatypeIri, literal.Language);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Resolves a template predicate to an IRI. Only a variable bound to an IRI or a path that is a
    /// single IRI qualifies; any other path form makes the triple ungroundable, so it is dropped.
    /// </summary>
    private static bool TryGroundPredicateAsIri(
        GraphSparqlAst.PredicateSpec predicate,
        Dictionary<string, RdfTerm> binding,
        out RdfIri? iri)
    {
        iri = null;
        switch (predicate)
        {
            case GraphSparqlAst.PredVar predVar:
                if (!binding.TryGetValue(predVar.Name, out var bound))
                {
                    return false;
                }

                if (bound is not RdfIri bIri)
                {
                    return false;
                }

                iri = bIri;
                return true;
            case GraphSparqlAst.PredPath { Path: GraphSparqlAst.PathIri path }:
                iri = new RdfIri(path.AbsoluteIri);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Evaluates a pattern list from scratch. The list starts with one empty mapping, the identity
    /// for joins, so the first triple pattern extends it directly. Once a pattern leaves no
    /// solutions, the remaining patterns are skipped, since they could only keep the list empty.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryEvaluateBgp(
        ImmutableArray<GraphSparqlAst.GraphPattern> patterns,
        EvalContext ctx)
    {
        var solutions = new List<Dictionary<string, RdfTerm>>(1) { new(StringComparer.Ordinal) };
        foreach (var pattern in patterns)
        {
            var next = TryApplyGraphPattern(pattern, solutions, ctx);
            if (!next.IsSuccess(out var evaluated, out var error))
            {
                return Result<List<Dictionary<string, RdfTerm>>>.Error(error!);
            }

            solutions = evaluated!;
            if (solutions.Count == 0)
            {
                break;
            }
        }

        return Result<List<Dictionary<string, RdfTerm>>>.Success(solutions);
    }

    /// <summary>
    /// Applies one pattern to every current solution and returns the new solution list; solution
    /// order follows the input order. The triple and filter cases are handled inline, and the other
    /// pattern kinds are delegated.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryApplyGraphPattern(
        GraphSparqlAst.GraphPattern pattern,
        List<Dictionary<string, RdfTerm>> solutions,
        EvalContext ctx)
    {
        switch (pattern)
        {
            case GraphSparqlAst.TripleGraphPattern triple:
            {
                // Each incoming binding is extended by every store match, giving the join of the
                // current solutions with the triple pattern.
                var next = new List<Dictionary<string, RdfTerm>>();
                foreach (var binding in solutions)
                {
                    var extended = TryMatchPattern(triple.Triple, binding, ctx);
                    if (!extended.IsSuccess(out var matches, out var error))
                    {
                        return Result<List<Dictionary<string, RdfTerm>>>.Error(error!);
                    }

                    next.AddRange(matches);
                }

                return Result<List<Dictionary<string, RdfTerm>>>.Success(next);
            }

            case GraphSparqlAst.FilterGraphPattern filter:
            {
                // Filters only remove solutions and never add bindings; a filter error on any one
                // solution fails the whole evaluation.
                var next = new List<Dictionary<string, RdfTerm>>();
                foreach (var binding in solutions)
                {
                    var keep = TryEvalFilter(filter.Expression, binding);
                    if (!keep.IsSuccess(out var passes, out var error))
                    {
                        return Result<List<Dictionary<string, RdfTerm>>>.Error(error!);
                    }

                    if (passes)
                    {
                        next.Add(binding);
                    }
                }

                return Result<List<Dictionary<string, RdfTerm>>>.Success(next);
            }

            case GraphSparqlAst.ServiceGraphPattern service:
                return TryApplyService(service, solutions, ctx);

            case GraphSparqlAst.OptionalGraphPattern optional:
                return TryApplyOptional(optional, solutions, ctx);

            case GraphSparqlAst.GroupGraphPattern group:
                return TryApplyGroup(group.Patterns, solutions, ctx);

            case GraphSparqlAst.UnionGraphPattern union:
                return TryApplyUnion(union, solutions, ctx);

            case GraphSparqlAst.ValuesGraphPattern values:
                return TryApplyValues(values, solutions);

            case GraphSparqlAst.BindGraphPattern bind:
                return TryApplyBind(bind, solutions);

            case GraphSparqlAst.GraphGraphPattern graph:
                return TryApplyGraph(graph, solutions, ctx);

            default:
                return Result<List<Dictionary<string, RdfTerm>>>.Error(
                    GraphErrors.Sparql("Unsupported graph pattern."));
        }
    }

    /// <summary>
    /// Joins the current solutions with the VALUES table: each solution is paired with each table
    /// row, and pairs that disagree on a shared variable are dropped. Binding ?x to A and joining
    /// with VALUES ?x { A B } leaves one solution.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryApplyValues(
        GraphSparqlAst.ValuesGraphPattern values,
        List<Dictionary<string, RdfTerm>> solutions)
    {
        var next = new List<Dictionary<string, RdfTerm>>();
        foreach (var row in solutions)
        {
            foreach (var valueRow in values.Rows)
            {
                var merged = TryMergeValuesRow(row, values.Variables, valueRow);
                if (merged is not null)
                {
                    next.Add(merged);
                }
            }
        }

        return Result<List<Dictionary<string, RdfTerm>>>.Success(next);
    }

    /// <summary>
    /// Merges one VALUES row into a copy of the binding, or returns null on a conflict. A null cell
    /// (UNDEF) leaves its variable as it was, and a cell equal to an existing binding is accepted.
    /// Cells are read by position, so each row needs one cell per variable.
    /// </summary>
    private static Dictionary<string, RdfTerm>? TryMergeValuesRow(
        Dictionary<string, RdfTerm> binding,
        ImmutableArray<string> variables,
        ImmutableArray<GraphSparqlAst.Term?> row)
    {
        var merged = new Dictionary<string, RdfTerm>(binding, StringComparer.Ordinal);
        for (var i = 0; i < variables.Length; i++)
        {
            var cell = row[i];
            if (cell is null)
            {
                continue;
            }

            var term = GroundAstTerm(cell);
            if (merged.TryGetValue(variables[i], out var existing))
            {
                if (!existing.Equals(term))
                {
                    return null;
                }

                continue;
            }

            merged[variables[i]] = term;
        }

        return merged;
    }

    /// <summary>
    /// Converts a VALUES cell to a store term. Blank-node labels are kept exactly as written,
    /// unlike template grounding, and variables are not valid cells, so they throw.
    /// </summary>
    private static RdfTerm GroundAstTerm(GraphSparqlAst.Term term)
    {
        return term switch
        {
            GraphSparqlAst.IriRef iri => new RdfIri(iri.AbsoluteIri),
            GraphSparqlAst.Blank blank => new RdfBlankNode(blank.Label),
            GraphSparqlAst.Literal literal =>
                new RdfLiteral(literal.Lexical, literal.DatatypeIri, literal.Language),
            _ => throw new InvalidOperationException("VALUES cell must be a ground term or UNDEF."),
        };
    }

    /// <summary>
    /// Extends each solution with the BIND variable. When the expression yields no value, for
    /// example an unbound input variable, the solution is dropped. When the variable is already
    /// bound, the solution survives only if the value is equal.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryApplyBind(
        GraphSparqlAst.BindGraphPattern bind,
        List<Dictionary<string, RdfTerm>> solutions)
    {
        var next = new List<Dictionary<string, RdfTerm>>();
        foreach (var binding in solutions)
        {
            var evaluated = TryEvalFilterValue(bind.Expression, binding);
            if (!evaluated.IsSuccess(out var value, out var error))
            {
                return Result<List<Dictionary<string, RdfTerm>>>.Error(error!);
            }

            if (value is null)
            {
                continue;
            }

            if (binding.TryGetValue(bind.Variable, out var existing))
            {
                if (!existing.Equals(value))
                {
                    continue;
                }

                next.Add(binding);
                continue;
            }

            // A new dictionary is built because the incoming binding may also sit in other
            // solution lists.
            var extended = new Dictionary<string, RdfTerm>(binding, StringComparer.Ordinal)
            {
                [bind.Variable] = value,
            };
            next.Add(extended);
        }

        return Result<List<Dictionary<string, RdfTerm>>>.Success(next);
    }

    /// <summary>
    /// Evaluates a GRAPH block for each solution separately and concatenates the results in
    /// solution order.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryApplyGraph(
        GraphSparqlAst.GraphGraphPattern graph,
        List<Dictionary<string, RdfTerm>> solutions,
        EvalContext ctx)
    {
        var next = new List<Dictionary<string, RdfTerm>>();
        foreach (var binding in solutions)
        {
            var extended = TryApplyGraphForBinding(graph, binding, ctx);
            if (!extended.IsSuccess(out var results, out var error))
            {
                return Result<List<Dictionary<string, RdfTerm>>>.Error(error!);
            }

            next.AddRange(results!);
        }

        return Result<List<Dictionary<string, RdfTerm>>>.Success(next);
    }

    /// <summary>
    /// Scopes inner patterns to a named graph. A constant IRI, or a variable already bound to an
    /// IRI, selects one graph. An unbound variable is tried against every named graph, and each
    /// result carries the variable bound to that graph. Graphs excluded by the dataset produce no
    /// solutions, not an error.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryApplyGraphForBinding(
        GraphSparqlAst.GraphGraphPattern graph,
        Dictionary<string, RdfTerm> binding,
        EvalContext ctx)
    {
        switch (graph.Graph)
        {
            case GraphSparqlAst.IriRef iriRef:
            {
                if (!IsNamedGraphAllowed(ctx, iriRef.AbsoluteIri))
                {
                    return Result<List<Dictionary<string, RdfTerm>>>.Success(
                        new List<Dictionary<string, RdfTerm>>());
                }

                // The with-expression copies the context struct, so the outer context keeps its
                // own ActiveGraph after the inner block.
                var sub = ctx with { ActiveGraph = new RdfIri(iriRef.AbsoluteIri) };
                return TryEvaluateBgpFrom(graph.Patterns, binding, sub);
            }

            case GraphSparqlAst.Variable variable:
            {
                if (binding.TryGetValue(variable.Name, out var bound))
                {
                    // A variable bound to anything other than an IRI cannot name a graph, so the
                    // solution yields nothing.
                    if (bound is not RdfIri graphIri || !IsNamedGraphAllowed(ctx, graphIri.AbsoluteIri))
                    {
                        return Result<List<Dictionary<string, RdfTerm>>>.Success(
                            new List<Dictionary<string, RdfTerm>>());
                    }

                    var sub = ctx with { ActiveGraph = graphIri };
                    return TryEvaluateBgpFrom(graph.Patterns, binding, sub);
                }

                var next = new List<Dictionary<string, RdfTerm>>();
                foreach (var graphRef in EnumerateNamedGraphs(ctx))
                {
                    // The graph variable is seeded before the inner patterns run, so they see it
                    // as bound.
                    var seeded = new Dictionary<string, RdfTerm>(binding, StringComparer.Ordinal)
                    {
                        [variable.Name] = graphRef,
                    };
                    var sub = ctx with { ActiveGraph = graphRef };
                    var matches = TryEvaluateBgpFrom(graph.Patterns, seeded, sub);
                    if (!matches.IsSuccess(out var subResults, out var error))
                    {
                        return Result<List<Dictionary<string, RdfTerm>>>.Error(error!);
                    }

                    next.AddRange(subResults!);
                }

                return Result<List<Dictionary<string, RdfTerm>>>.Success(next);
            }

            default:
                return Result<List<Dictionary<string, RdfTerm>>>.Error(
                    GraphErrors.Sparql("GRAPH name must be an IRI or variable."));
        }
    }

    /// <summary>
    /// Lists the named graphs to try for an unbound GRAPH variable. Under a FROM NAMED restriction,
    /// these are exactly the listed IRIs, even ones with no quads in the store. Otherwise, it scans
    /// the whole store and collects each distinct graph name.
    /// </summary>
    private static List<RdfIri> EnumerateNamedGraphs(EvalContext ctx)
    {
        if (ctx.Dataset.RestrictNamed)
        {
            var allowedList = new List<RdfIri>();
            foreach (var iri in ctx.Dataset.NamedGraphIris)
            {
                allowedList.Add(new RdfIri(iri));
            }

            return allowedList;
        }

        var graphs = new HashSet<RdfIri>();
        foreach (var q in ctx.Store.Enumerate())
        {
            if (q.Graph is { } graph)
            {
                graphs.Add(graph);
            }
        }

        return graphs.ToList();
    }

    /// <summary>
    /// True when the dataset places no named-graph restriction, or when the IRI appears, compared
    /// ordinally, in its named-graph list.
    /// </summary>
    private static bool IsNamedGraphAllowed(EvalContext ctx, string absoluteIri)
    {
        if (!ctx.Dataset.RestrictNamed)
        {
            return true;
        }

        foreach (var allowed in ctx.Dataset.NamedGraphIris)
        {
            if (string.Equals(allowed, absoluteIri, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether a triple pattern may see a quad. Inside GRAPH, only quads from the active
    /// graph count. Otherwise, an unrestricted default graph means quads without a graph name; a
    /// restricted one means quads whose graph is in the default list, so an empty list hides
    /// everything.
    /// </summary>
    private static bool IsVisible(RdfQuad quad, EvalContext ctx)
    {
        if (ctx.ActiveGraph is { } active)
        {
            return quad.Graph is { } g && g.Equals(active);
        }

        if (!ctx.Dataset.RestrictDefault)
        {
            return quad.Graph is null;
        }

        if (ctx.Dataset.DefaultGraphIris.IsDefaultOrEmpty || ctx.Dataset.DefaultGraphIris.Length == 0)
        {
            return false;
        }

        if (quad.Graph is not { } defaultGraph)
        {
            return false;
        }

        foreach (var allowed in ctx.Dataset.DefaultGraphIris)
        {
            if (string.Equals(allowed, defaultGraph.AbsoluteIri, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Evaluates a nested group once per solution, seeded with that solution, so the inner patterns
    /// see its bindings.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryApplyGroup(
        ImmutableArray<GraphSparqlAst.GraphPattern> patterns,
        List<Dictionary<string, RdfTerm>> solutions,
        EvalContext ctx)
    {
        var next = new List<Dictionary<string, RdfTerm>>();
        foreach (var binding in solutions)
        {
            var inner = TryEvaluateBgpFrom(patterns, binding, ctx);
            if (!inner.IsSuccess(out var matches, out var error))
            {
                return Result<List<Dictionary<string, RdfTerm>>>.Error(error!);
            }

            next.AddRange(matches!);
        }

        return Result<List<Dictionary<string, RdfTerm>>>.Success(next);
    }

    /// <summary>
    /// For each solution, every branch is evaluated from that solution and their results are
    /// appended in branch order; solutions produced by more than one branch are kept once per
    /// branch.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryApplyUnion(
        GraphSparqlAst.UnionGraphPattern union,
        List<Dictionary<string, RdfTerm>> solutions,
        EvalContext ctx)
    {
        var next = new List<Dictionary<string, RdfTerm>>();
        foreach (var binding in solutions)
        {
            foreach (var branch in union.Branches)
            {
                var branchSolutions = TryEvaluateBgpFrom(branch, binding, ctx);
                if (!branchSolutions.IsSuccess(out var matches, out var error))
                {
                    return Result<List<Dictionary<string, RdfTerm>>>.Error(error!);
                }

                next.AddRange(matches!);
            }
        }

        return Result<List<Dictionary<string, RdfTerm>>>.Success(next);
    }

    /// <summary>
    /// Left join: each solution is extended by the optional patterns when they match, and kept
    /// unchanged when they yield nothing. A FILTER inside the block therefore removes only the
    /// extensions, never the original solution.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryApplyOptional(
        GraphSparqlAst.OptionalGraphPattern optional,
        List<Dictionary<string, RdfTerm>> solutions,
        EvalContext ctx)
    {
        var next = new List<Dictionary<string, RdfTerm>>();
        foreach (var binding in solutions)
        {
            var extended = TryEvaluateBgpFrom(optional.Patterns, binding, ctx);
            if (!extended.IsSuccess(out var matches, out var error))
            {
                return Result<List<Dictionary<string, RdfTerm>>>.Error(error!);
            }

            if (matches!.Count == 0)
            {
                next.Add(binding);
                continue;
            }

            next.AddRange(matches!);
        }

        return Result<List<Dictionary<string, RdfTerm>>>.Success(next);
    }

    /// <summary>
    /// Handles SERVICE. Any endpoint other than the local identity endpoint goes to the remote
    /// client. The local endpoint is evaluated in place against the same store and dataset, per
    /// solution.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryApplyService(
        GraphSparqlAst.ServiceGraphPattern service,
        List<Dictionary<string, RdfTerm>> solutions,
        EvalContext ctx)
    {
        if (!string.Equals(service.EndpointIri, GraphSparqlAst.LocalServiceEndpoint, StringComparison.Ordinal))
        {
            return TryApplyRemoteService(service, solutions, ctx.ServiceClient);
        }

        var next = new List<Dictionary<string, RdfTerm>>();
        foreach (var binding in solutions)
        {
            var innerResult = TryEvaluateBgpFrom(service.Patterns, binding, ctx);
            if (!innerResult.IsSuccess(out var matches, out var error))
            {
                // With SILENT, a failing inner evaluation keeps the solution as it was, instead of
                // failing the query.
                if (service.Silent)
                {
                    next.Add(binding);
                    continue;
                }

                return Result<List<Dictionary<string, RdfTerm>>>.Error(error!);
            }

            next.AddRange(matches!);
        }

        return Result<List<Dictionary<string, RdfTerm>>>.Success(next);
    }

    /// <summary>
    /// Sends the service patterns to a remote endpoint once per solution, rendering a SELECT that
    /// takes the current binding into account, and merges each returned row into a copy of that
    /// solution. With SILENT, any failure for a solution keeps that solution unchanged, and a
    /// missing client passes every solution through.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryApplyRemoteService(
        GraphSparqlAst.ServiceGraphPattern service,
        List<Dictionary<string, RdfTerm>> solutions,
        ISparqlServiceClient? serviceClient)
    {
        if (serviceClient is null)
        {
            if (service.Silent)
            {
                return Result<List<Dictionary<string, RdfTerm>>>.Success(solutions);
            }

            return Result<List<Dictionary<string, RdfTerm>>>.Error(
                GraphErrors.SparqlFed(
                    $"Remote SPARQL SERVICE '{service.EndpointIri}' is not configured. Provide ISparqlServiceClient on live open/create options, or use <urn:lorrovex:local> for identity federation."));
        }

        var next = new List<Dictionary<string, RdfTerm>>();
        foreach (var binding in solutions)
        {
            var serviceQuery = GraphSparqlQueryRenderer.TryRenderSelect(service.Patterns, binding);
            if (!serviceQuery.IsSuccess(out var solutionsSparql, out var renderError))
            {
                if (service.Silent)
                {
                    next.Add(binding);
                    continue;
                }

                return Result<List<Dictionary<string, RdfTerm>>>.Error(renderError!);
            }

            // One remote call is made per incoming solution, so the number of calls grows with the
            // size of the solution list.
            var evaluated = serviceClient.TryEvaluateSelect(service.EndpointIri, solutionsSparql!);
            if (!evaluated.IsSuccess(out var serviceRows, out var serviceError))
            {
                if (service.Silent)
                {
                    next.Add(binding);
                    continue;
                }

                return Result<List<Dictionary<string, RdfTerm>>>.Error(serviceError!);
            }

            foreach (var serviceRow in serviceRows!)
            {
                var merged = new Dictionary<string, RdfTerm>(binding, StringComparer.Ordinal);
                foreach (var kvp in serviceRow)
                {
                    // A value returned by the service replaces any value already bound under the
                    // same name in the merged copy.
                    merged[kvp.Key] = kvp.Value;
                }

                next.Add(merged);
            }
        }

        return Result<List<Dictionary<string, RdfTerm>>>.Success(next);
    }

    /// <summary>
    /// Same loop as TryEvaluateBgp, but it starts from a copy of the given binding instead of an
    /// empty mapping; nested groups, unions, optionals, graphs and services evaluate their inner
    /// patterns through it.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryEvaluateBgpFrom(
        ImmutableArray<GraphSparqlAst.GraphPattern> patterns,
        Dictionary<string, RdfTerm> seed,
        EvalContext ctx)
    {
        var solutions = new List<Dictionary<string, RdfTerm>> { new(seed, StringComparer.Ordinal) };
        foreach (var pattern in patterns)
        {
            var next = TryApplyGraphPattern(pattern, solutions, ctx);
            if (!next.IsSuccess(out var evaluated, out var error))
            {
                return Result<List<Dictionary<string, RdfTerm>>>.Error(error!);
            }

            solutions = evaluated!;
            if (solutions.Count == 0)
            {
                break;
            }
        }

        return Result<List<Dictionary<string, RdfTerm>>>.Success(solutions);
    }

    /// <summary>
    /// Evaluates a filter expression to true or false. An unbound or missing value makes the test
    /// false instead of raising an error, so a comparison against an unbound variable fails
    /// quietly, and NOT of it is true.
    /// </summary>
    private static Result<bool> TryEvalFilter(GraphSparqlAst.FilterExpression expression, Dictionary<string, RdfTerm> binding)
    {
        switch (expression)
        {
            case GraphSparqlAst.FilterBound bound:
                // BOUND checks only whether the name is present in the solution, whatever term it
                // holds.
                return Result<bool>.Success(binding.ContainsKey(bound.Variable));
            case GraphSparqlAst.FilterNot not:
            {
                var inner = TryEvalFilter(not.Inner, binding);
                if (!inner.IsSuccess(out var innerValue, out var innerError))
                {
                    return Result<bool>.Error(innerError!);
                }

                return Result<bool>.Success(!innerValue);
            }
            case GraphSparqlAst.FilterLogic logic:
            {
                var left = TryEvalFilter(logic.Left, binding);
                if (!left.IsSuccess(out var leftValue, out var leftError))
                {
                    return Result<bool>.Error(leftError!);
                }

                // Short-circuits: when the left side decides the result, the right side is never
                // evaluated, so its errors never surface.
                if (logic.Op == "&&" && !leftValue)
                {
                    return Result<bool>.Success(false);
                }

                if (logic.Op == "||" && leftValue)
                {
                    return Result<bool>.Success(true);
                }

                var right = TryEvalFilter(logic.Right, binding);
                if (!right.IsSuccess(out var rightValue, out var rightError))
                {
                    return Result<bool>.Error(rightError!);
                }

                // Any operator other than && is evaluated as ||.
                return Result<bool>.Success(logic.Op == "&&" ? leftValue && rightValue : leftValue || rightValue);
            }
            case GraphSparqlAst.FilterCompare compare:
            {
                var left = TryEvalFilterValue(compare.Left, binding);
                if (!left.IsSuccess(out var leftTerm, out var leftError))
                {
                    return Result<bool>.Error(leftError!);
                }

                var right = TryEvalFilterValue(compare.Right, binding);
                if (!right.IsSuccess(out var rightTerm, out var rightError))
                {
                    return Result<bool>.Error(rightError!);
                }

                // If either operand has no value, the comparison is false; CompareTerms is never
                // called with an unbound side.
                if (leftTerm is null || rightTerm is null)
                {
                    return Result<bool>.Success(false);
                }

                return Result<bool>.Success(CompareTerms(leftTerm, rightTerm, compare.Op));
            }

            case GraphSparqlAst.FilterRegex regex:
            {
                var textResult = TryEvalFilterValue(regex.Text, binding);
                if (!textResult.IsSuccess(out var textTerm, out var textError))
                {
                    return Result<bool>.Error(textError!);
                }

                if (textTerm is null)
                {
                    return Result<bool>.Success(false);
                }

                // Matching runs on the lexical form: IRIs match on their full text and literals
                // ignore their datatype and language.
                var source = TermLexical(textTerm);
                // The non-backtracking engine rejects constructs such as backreferences and
                // lookarounds with NotSupportedException, which is caught below and turned into a
                // query error. Only the i flag is honored; other flags are ignored.
                var regexOptions = RegexOptions.CultureInvariant | RegexOptions.NonBacktracking;
                if (regex.Flags is not null && regex.Flags.Contains('i', StringComparison.Ordinal))
                {
                    regexOptions |= RegexOptions.IgnoreCase;
                }

                try
                {
                    return Result<bool>.Success(Regex.IsMatch(source, regex.Pattern, regexOptions));
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
                {
                    return Result<bool>.Error(GraphErrors.Sparql($"Invalid REGEX: {ex.Message}"));
                }
            }

            default:
            {
                // Any other expression is reduced to a value and then to a truth value: an unbound
                // result is false, an xsd:boolean literal is true for "true" (any case) or "1",
                // and every other term counts as true, including the integer literal "0".
                var value = TryEvalFilterValue(expression, binding);
                if (!value.IsSuccess(out var term, out var error))
                {
                    return Result<bool>.Error(error!);
                }

                if (term is null)
                {
                    return Result<bool>.Success(false);
                }

                if (term is RdfLiteral lit && string.Equals(lit.DatatypeIri, "http://www.w3.org/2001/XMLSchema#boolean", StringComparison.Ordinal))
                {
                    return Result<bool>.Success(lit.Lexical.Equals("true", StringComparison.OrdinalIgnoreCase) || lit.Lexical == "1");
                }

                return Result<bool>.Success(true);
            }
        }
    }

    /// <summary>
    /// Evaluates an expression to a term, or to null when it has no value. Variables give their
    /// binding, IRIs and literals are built directly, STR, LANG and DATATYPE derive new terms, and
    /// boolean-form expressions become xsd:boolean literals through TryEvalFilter.
    /// </summary>
    private static Result<RdfTerm?> TryEvalFilterValue(GraphSparqlAst.FilterExpression expression, Dictionary<string, RdfTerm> binding)
    {
        switch (expression)
        {
            case GraphSparqlAst.FilterVar variable:
                if (binding.TryGetValue(variable.Name, out var term))
                {
                    return Result<RdfTerm?>.Success(term);
                }

                return Result<RdfTerm?>.Success(null);

            case GraphSparqlAst.FilterIri iri:
                return Result<RdfTerm?>.Success(new RdfIri(iri.AbsoluteIri));

            case GraphSparqlAst.FilterLit lit:
                return Result<RdfTerm?>.Success(new RdfLiteral(lit.Lexical, lit.DatatypeIri, lit.Language));

            case GraphSparqlAst.FilterStr str:
            {
                var inner = TryEvalFilterValue(str.Inner, binding);
                if (!inner.IsSuccess(out var innerTerm, out var innerError))
                {
                    return Result<RdfTerm?>.Error(innerError!);
                }

                // STR of an unbound value stays unbound; STR of an IRI gives its IRI text as an
                // xsd:string literal.
                if (innerTerm is null)
                {
                    return Result<RdfTerm?>.Success(null);
                }

                return Result<RdfTerm?>.Success(
                    new RdfLiteral(TermLexical(innerTerm), "http://www.w3.org/2001/XMLSchema#string"));
            }

            case GraphSparqlAst.FilterLang lang:
            {
                var inner = TryEvalFilterValue(lang.Inner, binding);
                if (!inner.IsSuccess(out var innerTerm, out var innerError))
                {
                    return Result<RdfTerm?>.Error(innerError!);
                }

                // LANG always yields a literal: the tag for a language-tagged literal, otherwise
                // an empty string, even for an unbound input.
                var tag = innerTerm is RdfLiteral literal ? literal.Language ?? string.Empty : string.Empty;
                return Result<RdfTerm?>.Success(new RdfLiteral(tag, "http://www.w3.org/2001/XMLSchema#string"));
            }

            case GraphSparqlAst.FilterDatatype datatype:
            {
                var inner = TryEvalFilterValue(datatype.Inner, binding);
                if (!inner.IsSuccess(out var innerTerm, out var innerError))
                {
                    return Result<RdfTerm?>.Error(innerError!);
                }

                if (innerTerm is not RdfLiteral literal)
                {
                    return Result<RdfTerm?>.Success(null);
                }

                // Language-tagged literals report rdf:langString, and a literal with no datatype
                // reports xsd:string; non-literal inputs gave null above.
                var datatypeIri = literal.Language is not null
                    ? "http://www.w3.org/1999/02/22-rdf-syntax-ns#langString"
                    : literal.DatatypeIri ?? "http://www.w3.org/2001/XMLSchema#string";
                return Result<RdfTerm?>.Success(new RdfIri(datatypeIri));
            }

            case GraphSparqlAst.FilterBound or GraphSparqlAst.FilterNot or GraphSparqlAst.FilterLogic
                or GraphSparqlAst.FilterCompare or GraphSparqlAst.FilterRegex:
            {
                var boolResult = TryEvalFilter(expression, binding);
                if (!boolResult.IsSuccess(out var booleanValue, out var error))
                {
                    return Result<RdfTerm?>.Error(error!);
                }

                return Result<RdfTerm?>.Success(
                    new RdfLiteral(
                        booleanValue ? "true" : "false",
                        "http://www.w3.org/2001/XMLSchema#boolean"));
            }

            default:
                return Result<RdfTerm?>.Error(GraphErrors.Sparql("Unsupported FILTER value."));
        }
    }

    /// <summary>
    /// Plain text for a term: the IRI text, the blank-node label or the literal's lexical form,
    /// with no datatype or language.
    /// </summary>
    private static string TermLexical(RdfTerm term)
    {
        return term switch
        {
            RdfIri iri => iri.AbsoluteIri,
            RdfBlankNode blank => blank.Label,
            RdfLiteral lit => lit.Lexical,
            _ => term.ToString() ?? string.Empty,
        };
    }

    /// <summary>
    /// Compares two terms under a filter operator. Equality holds for equal terms, or for literals
    /// with the same lexical form that are both plain or xsd:string; "a" equals "a" typed as
    /// xsd:string, but "1" does not equal "1" typed as xsd:integer. Ordering is numeric when both
    /// lexical forms parse as numbers, whatever their datatypes, and ordinal text order otherwise.
    /// Any unrecognized operator behaves as &gt;=.
    /// </summary>
    private static bool CompareTerms(RdfTerm left, RdfTerm right, string op)
    {
        if (op == "=")
        {
            if (left.Equals(right))
            {
                return true;
            }

            if (left is RdfLiteral l1 && right is RdfLiteral l2 &&
                string.Equals(l1.Lexical, l2.Lexical, StringComparison.Ordinal))
            {
                return CompatiblePlainString(l1, l2);
            }

            return false;
        }

        if (op == "!=")
        {
            // != is the exact negation of = , so it holds for any two terms that are not equal
            // under the rules above.
            return !CompareTerms(left, right, "=");
        }

        if (TryAsNumber(left, out var leftNum) && TryAsNumber(right, out var rightNum))
        {
            return op switch
            {
                "<" => leftNum < rightNum,
                "<=" => leftNum <= rightNum,
                ">" => leftNum > rightNum,
                _ => leftNum >= rightNum,
            };
        }

        var leftText = TermLexical(left);
        var rightText = TermLexical(right);
        var cmp = string.CompareOrdinal(leftText, rightText);
        return op switch
        {
            "<" => cmp < 0,
            "<=" => cmp <= 0,
            ">" => cmp > 0,
            _ => cmp >= 0,
        };
    }

    /// <summary>
    /// True only when neither literal has a language tag and each is untyped or typed xsd:string.
    /// </summary>
    private static bool CompatiblePlainString(RdfLiteral left, RdfLiteral right)
    {
        static bool IsPlainOrString(RdfLiteral lit) =>
            lit.Language is null
            && (lit.DatatypeIri is null
                || string.Equals(lit.DatatypeIri, "http://www.w3.org/2001/XMLSchema#string", StringComparison.Ordinal));

        return IsPlainOrString(left) && IsPlainOrString(right);
    }

    /// <summary>
    /// Only literals can be numbers. Parsing uses invariant culture and NumberStyles.Float, which
    /// accepts a sign, a decimal point, an exponent and surrounding whitespace, but not thousands
    /// separators; "1e3" gives 1000.
    /// </summary>
    private static bool TryAsNumber(RdfTerm term, out double value)
    {
        value = 0;
        if (term is not RdfLiteral lit)
        {
            return false;
        }

        return double.TryParse(lit.Lexical, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Routes a triple pattern by predicate form: a variable or a single-IRI path uses the direct
    /// store scan, while every other path form goes through property-path evaluation.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryMatchPattern(
        GraphSparqlAst.TriplePattern pattern,
        Dictionary<string, RdfTerm> binding,
        EvalContext ctx)
    {
        return pattern.Predicate switch
        {
            GraphSparqlAst.PredVar or GraphSparqlAst.PredPath { Path: GraphSparqlAst.PathIri } =>
                Result<List<Dictionary<string, RdfTerm>>>.Success(MatchSimpleTriple(pattern, binding, ctx)),
            GraphSparqlAst.PredPath { Path: { } path } =>
                TryMatchPath(pattern.Subject, path, pattern.Object, binding, ctx),
            _ => Result<List<Dictionary<string, RdfTerm>>>.Error(GraphErrors.Sparql("Unsupported predicate form.")),
        };
    }

    /// <summary>
    /// Scans every quad in the store for one solution and matches the subject, predicate and object
    /// in that order. Each step works on the binding produced by the one before, so a variable used
    /// twice, as in ?x :p ?x, only matches quads whose subject and object are equal. Matches are
    /// not deduplicated.
    /// </summary>
    private static List<Dictionary<string, RdfTerm>> MatchSimpleTriple(
        GraphSparqlAst.TriplePattern pattern,
        Dictionary<string, RdfTerm> binding,
        EvalContext ctx)
    {
        var next = new List<Dictionary<string, RdfTerm>>();
        foreach (var quad in ctx.Store.Enumerate())
        {
            if (!IsVisible(quad, ctx))
            {
                continue;
            }

            if (!TryMatchTerm(pattern.Subject, quad.Subject, binding, out var afterSubject))
            {
                continue;
            }

            if (afterSubject is null)
            {
                continue;
            }

            if (!TryMatchPredicate(pattern.Predicate, quad.Predicate, afterSubject, out var afterPredicate))
            {
                continue;
            }

            if (afterPredicate is null)
            {
                continue;
            }

            if (!TryMatchTerm(pattern.Object, quad.Object, afterPredicate, out var finalBinding))
            {
                continue;
            }

            if (finalBinding is not null)
            {
                next.Add(finalBinding);
            }
        }

        return next;
    }

    private static bool TryMatchPredicate(
        GraphSparqlAst.PredicateSpec predicate,
        RdfIri ground,
        Dictionary<string, RdfTerm> binding,
        out Dictionary<string, RdfTerm>? next)
    {
        next = null;
        switch (predicate)
        {
            case GraphSparqlAst.PredVar predVar:
                // A predicate variable is wrapped as a term variable so the usual bound-or-extend
                // matching applies.
                return TryMatchTerm(new GraphSparqlAst.Variable(predVar.Name), ground, binding, out next);
            case GraphSparqlAst.PredPath { Path: GraphSparqlAst.PathIri pathIri }:
                if (string.Equals(ground.AbsoluteIri, pathIri.AbsoluteIri, StringComparison.Ordinal))
                {
                    next = binding;
                    return true;
                }

                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Matches a triple whose predicate is a compound property path. Each candidate start node is
    /// run through the path, then the subject and object patterns are matched against the start and
    /// end nodes. Results are deduplicated by their full bindings, so several routes to the same
    /// endpoint yield one solution.
    /// </summary>
    private static Result<List<Dictionary<string, RdfTerm>>> TryMatchPath(
        GraphSparqlAst.Term subject,
        GraphSparqlAst.PathExpression path,
        GraphSparqlAst.Term obj,
        Dictionary<string, RdfTerm> binding,
        EvalContext ctx)
    {
        var startNodes = ResolveStartTerms(subject, binding, ctx);
        if (!startNodes.IsSuccess(out var starts, out var startError))
        {
            return Result<List<Dictionary<string, RdfTerm>>>.Error(startError!);
        }

        var matches = new List<Dictionary<string, RdfTerm>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var start in starts!)
        {
            var endpoints = EvaluatePath(path, start, ctx);
            if (!endpoints.IsSuccess(out var ends, out var endError))
            {
                return Result<List<Dictionary<string, RdfTerm>>>.Error(endError!);
            }

            foreach (var end in ends!)
            {
                // Re-matching the subject binds an unbound subject variable to this start node;
                // for a bound or constant subject, the start was derived from it and matches.
                if (!TryMatchTerm(subject, start, binding, out var afterSubject))
                {
                    continue;
                }

                if (afterSubject is null)
                {
                    continue;
                }

                if (!TryMatchTerm(obj, end, afterSubject, out var finalBinding))
                {
                    continue;
                }

                if (finalBinding is null)
                {
                    continue;
                }

                var key = BindingKey(finalBinding);
                if (seen.Add(key))
                {
                    matches.Add(finalBinding);
                }
            }
        }

        return Result<List<Dictionary<string, RdfTerm>>>.Success(matches);
    }

    /// <summary>
    /// Finds where path evaluation starts: a bound variable or constant gives one node, and a
    /// literal subject is an error. An unbound variable takes every distinct subject of a visible
    /// quad, so a node that appears only as an object is never a start.
    /// </summary>
    private static Result<List<RdfTerm>> ResolveStartTerms(
        GraphSparqlAst.Term subject,
        Dictionary<string, RdfTerm> binding,
        EvalContext ctx)
    {
        switch (subject)
        {
            case GraphSparqlAst.Variable variable when
                binding.TryGetValue(variable.Name, out var bound):
                return Result<List<RdfTerm>>.Success(new List<RdfTerm> { bound });
            case GraphSparqlAst.Variable:
            {
                var subjects = new HashSet<RdfTerm>();
                foreach (var quad in ctx.Store.Enumerate())
                {
                    if (IsVisible(quad, ctx))
                    {
                        subjects.Add(quad.Subject);
                    }
                }

                return Result<List<RdfTerm>>.Success(subjects.ToList());
            }
            case GraphSparqlAst.IriRef iri:
                return Result<List<RdfTerm>>.Success(new List<RdfTerm> { new RdfIri(iri.AbsoluteIri) });
            case GraphSparqlAst.Blank blank:
                return Result<List<RdfTerm>>.Success(new List<RdfTerm> { new RdfBlankNode(blank.Label) });
            case GraphSparqlAst.Literal:
                return Result<List<RdfTerm>>.Error(GraphErrors.Sparql("Literal cannot be a path subject."));
            default:
                return Result<List<RdfTerm>>.Error(GraphErrors.Sparql("Unsupported path subject."));
        }
    }

    /// <summary>
    /// Returns the nodes reachable from start along the path, within visible quads. A single IRI
    /// step scans the store and may list an endpoint once per matching quad. Sequence and
    /// alternative results are collected through a set, so repeats are removed and their order is
    /// not defined.
    /// </summary>
    private static Result<List<RdfTerm>> EvaluatePath(
        GraphSparqlAst.PathExpression path,
        RdfTerm start,
        EvalContext ctx)
    {
        switch (path)
        {
            case GraphSparqlAst.PathIri pathIri:
            {
                var matches = new List<RdfTerm>();
                foreach (var quad in ctx.Store.Enumerate())
                {
                    if (!IsVisible(quad, ctx))
                    {
                        continue;
                    }

                    if (quad.Subject.Equals(start) &&
                        string.Equals(quad.Predicate.AbsoluteIri, pathIri.AbsoluteIri, StringComparison.Ordinal))
                    {
                        matches.Add(quad.Object);
                    }
                }

                return Result<List<RdfTerm>>.Success(matches);
            }

            case GraphSparqlAst.PathSeq seq:
            {
                // The left path runs first; each of its endpoints then becomes a start for the
                // right path, so :a/:b from X goes through every :a-neighbour of X.
                var mid = EvaluatePath(seq.Left, start, ctx);
                if (!mid.IsSuccess(out var midTerms, out var midError))
                {
                    return Result<List<RdfTerm>>.Error(midError!);
                }

                var results = new HashSet<RdfTerm>();
                foreach (var term in midTerms!)
                {
                    var next = EvaluatePath(seq.Right, term, ctx);
                    if (!next.IsSuccess(out var nextTerms, out var nextError))
                    {
                        return Result<List<RdfTerm>>.Error(nextError!);
                    }

                    foreach (var end in nextTerms!)
                    {
                        results.Add(end);
                    }
                }

                return Result<List<RdfTerm>>.Success(results.ToList());
            }

            case GraphSparqlAst.PathAlt alt:
            {
                var left = EvaluatePath(alt.Left, start, ctx);
                if (!left.IsSuccess(out var leftTerms, out var leftError))
                {
                    return Result<List<RdfTerm>>.Error(leftError!);
                }

                var right = EvaluatePath(alt.Right, start, ctx);
                if (!right.IsSuccess(out var rightTerms, out var rightError))
                {
                    return Result<List<RdfTerm>>.Error(rightError!);
                }

                var results = new HashSet<RdfTerm>();
                foreach (var term in leftTerms!)
                {
                    results.Add(term);
                }

                foreach (var term in rightTerms!)
                {
                    results.Add(term);
                }

                return Result<List<RdfTerm>>.Success(results.ToList());
            }

            case GraphSparqlAst.PathInverse inverse:
            {
                // For a plain IRI, the step is reversed in a single scan: quads whose object is
                // the start give their subjects.
                if (inverse.Inner is GraphSparqlAst.PathIri forwardIri)
                {
                    var matches = new List<RdfTerm>();
                    foreach (var quad in ctx.Store.Enumerate())
                    {
                        if (!IsVisible(quad, ctx))
                        {
                            continue;
                        }

                        if (quad.Object.Equals(start) &&
                            string.Equals(quad.Predicate.AbsoluteIri, forwardIri.AbsoluteIri, StringComparison.Ordinal))
                        {
                            matches.Add(quad.Subject);
                        }
                    }

                    return Result<List<RdfTerm>>.Success(matches);
                }

                // Fallback for non-IRI inner paths: scan all visible nodes and test the forward path.
                var nodes = new HashSet<RdfTerm>();
                foreach (var quad in ctx.Store.Enumerate())
                {
                    if (IsVisible(quad, ctx))
                    {
                        nodes.Add(quad.Subject);
                        nodes.Add(quad.Object);
                    }
                }

                var inverseMatches = new List<RdfTerm>();
                foreach (var candidate in nodes)
                {
                    // Each candidate node runs the forward inner path once, so this fallback costs
                    // one full path evaluation per distinct visible node.
                    var forward = EvaluatePath(inverse.Inner, candidate, ctx);
                    if (!forward.IsSuccess(out var forwardTerms, out var fwdError))
                    {
                        return Result<List<RdfTerm>>.Error(fwdError!);
                    }

                    if (forwardTerms!.Exists(t => t.Equals(start)))
                    {
                        inverseMatches.Add(candidate);
                    }
                }

                return Result<List<RdfTerm>>.Success(inverseMatches);
            }

            case GraphSparqlAst.PathOneOrMore oneOrMore:
                return EvaluateClosure(oneOrMore.Inner, start, ctx, includeZero: false);

            case GraphSparqlAst.PathZeroOrMore zeroOrMore:
                return EvaluateClosure(zeroOrMore.Inner, start, ctx, includeZero: true);

            default:
                return Result<List<RdfTerm>>.Error(GraphErrors.Sparql("Unsupported property path."));
        }
    }

    /// <summary>
    /// Breadth-first closure for + and * paths. Each node is expanded at most once, which keeps
    /// cycles finite. With includeZero the start node is always in the result; without it, the
    /// start appears only when some route leads back to it, so with a to b and b to a, :p+ from a
    /// gives b and a.
    /// </summary>
    private static Result<List<RdfTerm>> EvaluateClosure(
        GraphSparqlAst.PathExpression inner,
        RdfTerm start,
        EvalContext ctx,
        bool includeZero)
    {
        var results = new HashSet<RdfTerm>();
        var queue = new Queue<RdfTerm>();
        if (includeZero)
        {
            results.Add(start);
        }

        queue.Enqueue(start);
        // The start is marked visited up front, so it is never expanded twice even when a cycle
        // returns to it.
        var visited = new HashSet<RdfTerm> { start };
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            var next = EvaluatePath(inner, node, ctx);
            if (!next.IsSuccess(out var nextTerms, out var error))
            {
                return Result<List<RdfTerm>>.Error(error!);
            }

            foreach (var term in nextTerms!)
            {
                results.Add(term);
                if (visited.Add(term))
                {
                    queue.Enqueue(term);
                }
            }
        }

        return Result<List<RdfTerm>>.Success(results.ToList());
    }

    /// <summary>
    /// Key for deduplicating bindings: pairs sorted by variable name and rendered as name=term
    /// joined with '|', so equal bindings give the same key whatever order their entries were added
    /// in.
    /// </summary>
    private static string BindingKey(Dictionary<string, RdfTerm> binding)
    {
        var segments = new List<string>(binding.Count);
        foreach (var pair in binding.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            segments.Add($"{pair.Key}={pair.Value}");
        }

        return string.Join('|', segments);
    }

    /// <summary>
    /// Matches a pattern term against a store term and returns the resulting binding. A bound
    /// variable must equal the store term and an unbound one is added to a copy. IRIs and blank
    /// nodes compare their text ordinally. On success with nothing to add, the same binding
    /// instance is returned, not a copy.
    /// </summary>
    private static bool TryMatchTerm(
        GraphSparqlAst.Term pattern,
        RdfTerm ground,
        Dictionary<string, RdfTerm> binding,
        out Dictionary<string, RdfTerm>? next)
    {
        next = null;
        switch (pattern)
        {
            case GraphSparqlAst.Variable variable:
                if (binding.TryGetValue(variable.Name, out var bound))
                {
                    if (!bound.Equals(ground))
                    {
                        return false;
                    }

                    next = binding;
                    return true;
                }

                var extended = new Dictionary<string, RdfTerm>(binding, StringComparer.Ordinal);
                extended[variable.Name] = ground;
                next = extended;
                return true;
            case GraphSparqlAst.IriRef iri:
                if (ground is RdfIri groundIri && string.Equals(groundIri.AbsoluteIri, iri.AbsoluteIri, StringComparison.Ordinal))
                {
                    next = binding;
                    return true;
                }

                return false;
            case GraphSparqlAst.Blank blank:
                if (ground is RdfBlankNode groundBlank && string.Equals(groundBlank.Label, blank.Label, StringComparison.Ordinal))
                {
                    next = binding;
                    return true;
                }

                return false;
            case GraphSparqlAst.Literal literal:
                if (ground is not RdfLiteral groundLiteral)
                {
                    return false;
                }

                // Literal lexical forms must match exactly; numeric values written differently,
                // such as "1" and "01", do not match.
                if (!string.Equals(groundLiteral.Lexical, literal.Lexical, StringComparison.Ordinal))
                {
                    return false;
                }

                var patternDatatype = literal.DatatypeIri;
                var patternLanguage = literal.Language;
                var groundDatatype = groundLiteral.DatatypeIri;
                var groundLanguage = groundLiteral.Language;

                // A pattern literal with no datatype and no language matches a ground literal that
                // is untyped or typed xsd:string, but never a language-tagged one.
                if (patternDatatype is null && patternLanguage is null)
                {
                    if (groundLanguage is null &&
                        (groundDatatype is null ||
                         string.Equals(groundDatatype, "http://www.w3.org/2001/XMLSchema#string", StringComparison.Ordinal)))
                    {
                        next = binding;
                        return true;
                    }

                    return false;
                }

                // Otherwise the datatypes must be equal ordinally and the language tags equal
                // ignoring case, so "chat"@EN matches "chat"@en.
                if (string.Equals(groundDatatype, patternDatatype, StringComparison.Ordinal) &&
                    string.Equals(groundLanguage, patternLanguage, StringComparison.OrdinalIgnoreCase))
                {
                    next = binding;
                    return true;
                }

                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Carries what every evaluation step needs. The store and client are shared by every step, the
    /// dataset fixes which graphs are visible, and ActiveGraph, when set, limits matching to one
    /// named graph. As a readonly struct copied with with-expressions, a GRAPH block's context
    /// never leaks into its siblings.
    /// </summary>
    private readonly record struct EvalContext(
        RdfQuadStore Store,
        ISparqlServiceClient? ServiceClient,
        GraphSparqlAst.DatasetSpec Dataset,
        RdfIri? ActiveGraph = null);
}
