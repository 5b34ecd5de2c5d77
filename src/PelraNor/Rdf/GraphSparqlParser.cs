/*
 * Turns SPARQL query text into the GraphSparqlAst record tree, reporting every rejection as a
 * Result error rather than an exception, except for a null argument. TryParse picks SELECT, ASK or
 * CONSTRUCT from the first keyword, and each form parser reads its clauses in a fixed order and
 * then demands end of input. A single Lexer instance is passed through every method as a shared
 * mutable cursor: each method consumes its construct and the whitespace after it, so the call
 * order follows the text order. The first failure stops parsing and is handed up unchanged.
 * Keywords match case-insensitively because of PeekEquals.
 */
using Robotico.Result;
using Robotico.Result.Errors;
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace PelraNor.Rdf;

using static PelraNor.Rdf.GraphSparqlAst;

/// <summary>Recursive-descent SPARQL 1.1 grammar parser (SELECT/ASK/CONSTRUCT).</summary>
internal static class GraphSparqlParser
{
    /// <summary>
    /// Only the first token decides the query form, and it is compared case-insensitively, so
    /// "select ?x where { ... }" is dispatched to TryParseSelect. Empty or whitespace-only text
    /// gives an empty Peek, matches no branch and returns the Sparql error.
    /// </summary>
    internal static Result<Query> TryParse(string sparql)
    {
        ArgumentNullException.ThrowIfNull(sparql);

        // The Lexer constructor already skips leading whitespace, so the checks below see the
        // first real token.
        var lex = new Lexer(sparql);
        if (lex.PeekEquals("SELECT")) return TryParseSelect(lex);
        if (lex.PeekEquals("ASK")) return TryParseAsk(lex);
        if (lex.PeekEquals("CONSTRUCT")) return TryParseConstruct(lex);

        return Result.Error<Query>(GraphErrors.Sparql("Expected SELECT, ASK, or CONSTRUCT."));
    }

    /// <summary>
    /// Reads the clauses in this order: projections, optional FROM, the required WHERE group,
    /// optional GROUP BY, optional ORDER BY, optional LIMIT/OFFSET, then end of input.
    /// </summary>
    private static Result<Query> TryParseSelect(Lexer lex)
    {
        lex.ConsumeIdent();
        var items = ImmutableArray.CreateBuilder<SelectItem>();
        // The loop stops at WHERE, FROM or end of input. Each token before that must start a
        // variable or a parenthesised aggregate, so "*" or a modifier keyword fails inside
        // TryParseSelectItem at its '(' check.
        while (!lex.PeekEquals("WHERE") && !lex.PeekEquals("FROM") && !lex.IsEof)
        {
            var item = TryParseSelectItem(lex);
            if (!item.IsSuccess(out var selectItem, out var e))
                return Result.Error<Query>(e!);
            items.Add(selectItem!);
        }
        if (items.Count == 0)
            return Result.Error<Query>(GraphErrors.Sparql("SELECT requires at least one projection."));

        // FROM clauses are read after the projections and before WHERE.
        var dataset = TryParseDataset(lex);
        if (!dataset.IsSuccess(out var ds, out var dse))
            return Result.Error<Query>(dse!);

        // Unlike ASK, SELECT requires the WHERE keyword.
        if (!lex.TryMatchIdent("WHERE", out var whereE))
            return Result.Error<Query>(whereE!);

        var where = TryParsePatternGroup(lex);
        if (!where.IsSuccess(out var pat, out var pe))
            return Result.Error<Query>(pe!);

        var groupBy = ImmutableArray<string>.Empty;
        if (lex.PeekEquals("GROUP"))
        {
            lex.ConsumeIdent();
            if (!lex.TryMatchIdent("BY", out var by))
                return Result.Error<Query>(by!);
            var vars = ImmutableArray.CreateBuilder<string>();
            // GROUP BY accepts only bare variables and ends at the first token that is not one.
            // For example, "GROUP BY ?a ?b ORDER BY ?a" collects ["a", "b"], because names are
            // stored without '?'.
            while (lex.IsVariable)
                vars.Add(lex.ConsumeVariable());
            if (vars.Count == 0)
                return Result.Error<Query>(GraphErrors.Sparql("GROUP BY requires at least one variable."));
            groupBy = vars.ToImmutable();
        }

        var orderTry = TryParseOptionalOrderBy(lex);
        if (!orderTry.IsSuccess(out var orderBy, out var orderE))
            return Result.Error<Query>(orderE!);

        var limitOffset = TryParseLimitOffset(lex);
        if (!limitOffset.IsSuccess(out var lo, out var loE))
            return Result.Error<Query>(loE!);

        // This check runs after all optional clauses, so a clause out of order fails here. For
        // "... LIMIT 5 ORDER BY ?x", ORDER is not seen before LIMIT, LIMIT 5 is consumed, and the
        // error reads "Unexpected token 'ORDER'".
        if (!lex.IsEof)
            return Result.Error<Query>(GraphErrors.Sparql($"Unexpected token '{lex.Peek}'."));

        // TryParseLimitOffset returns its tuple as (offset, limit), and the values are passed to
        // the constructor in that order.
        return Result.Success<Query>(new SelectQuery(
            items.ToImmutable(),
            ds!,
            pat!,
            groupBy,
            orderBy!,
            lo.offset,
            lo.limit));
    }

    /// <summary>
    /// With no FROM the dataset is Unrestricted. Any FROM sets both restrict flags to true, so
    /// "FROM &lt;g1&gt;" alone gives DefaultGraphIris ["g1"] and an empty named-graph list that is
    /// still restricted. Repeated clauses accumulate and duplicates are kept.
    /// </summary>
    private static Result<DatasetSpec> TryParseDataset(Lexer lex)
    {
        if (!lex.PeekEquals("FROM"))
            return Result.Success(DatasetSpec.Unrestricted);

        var defaultGraphs = ImmutableArray.CreateBuilder<string>();
        var namedGraphs = ImmutableArray.CreateBuilder<string>();
        while (lex.PeekEquals("FROM"))
        {
            lex.ConsumeIdent();
            var named = false;
            // NAMED is an optional keyword that must come directly after FROM. It sends the
            // following IRI to the named list instead of the default list.
            if (lex.PeekEquals("NAMED"))
            {
                lex.ConsumeIdent();
                named = true;
            }

            if (!lex.TryReadIri(out var iri, out var iriE))
                return Result.Error<DatasetSpec>(iriE!);

            if (named)
                namedGraphs.Add(iri!);
            else
                defaultGraphs.Add(iri!);
        }

        return Result.Success(new DatasetSpec(
            RestrictDefault: true,
            DefaultGraphIris: defaultGraphs.ToImmutable(),
            RestrictNamed: true,
            NamedGraphIris: namedGraphs.ToImmutable()));
    }

    /// <summary>
    /// Accepts either a bare variable or "(FN([DISTINCT] ?v | *) [; SEPARATOR = "s"] AS ?alias)".
    /// For example, "(COUNT(*) AS ?n)" yields SelectAggregate(Count, null, "n", " ", false).
    /// </summary>
    private static Result<SelectItem> TryParseSelectItem(Lexer lex)
    {
        if (lex.IsVariable)
            return Result.Success<SelectItem>(new SelectVariable(lex.ConsumeVariable()));

        if (!lex.TryMatch("(", out var e0))
            return Result.Error<SelectItem>(e0!);

        // TryReadIdent takes letters, digits and underscores, so GROUP_CONCAT is read as one
        // identifier. Upper-casing the name makes the function match case-insensitive.
        if (!lex.TryReadIdent(out var fn, out var fnE))
            return Result.Error<SelectItem>(fnE!);

        var fnUpper = fn!.ToUpperInvariant();
        var kind = fnUpper switch
        {
            "COUNT" => AggregateKind.Count,
            "SUM" => AggregateKind.Sum,
            "MIN" => AggregateKind.Min,
            "MAX" => AggregateKind.Max,
            "AVG" => AggregateKind.Avg,
            "GROUP_CONCAT" => AggregateKind.GroupConcat,
            "SAMPLE" => AggregateKind.Sample,
            _ => (AggregateKind?)null
        };
        if (!kind.HasValue)
            return Result.Error<SelectItem>(GraphErrors.Sparql($"Unsupported aggregate '{fn}'."));

        if (!lex.TryMatch("(", out var e1))
            return Result.Error<SelectItem>(e1!);

        // DISTINCT is accepted for every listed aggregate except SAMPLE. The SAMPLE check runs
        // before the keyword is consumed.
        var distinct = false;
        if (lex.PeekEquals("DISTINCT"))
        {
            if (kind == AggregateKind.Sample)
                return Result.Error<SelectItem>(GraphErrors.Sparql("SAMPLE does not accept DISTINCT."));
            lex.ConsumeIdent();
            distinct = true;
        }

        string? operand = null;
        // "*" is allowed only for COUNT and never together with DISTINCT. The operand then stays
        // null, which is how COUNT(*) is represented. Otherwise the operand is the variable name
        // without '?'.
        if (lex.PeekEquals("*"))
        {
            if (kind != AggregateKind.Count)
                return Result.Error<SelectItem>(GraphErrors.Sparql($"{fnUpper} does not accept *."));
            if (distinct)
                return Result.Error<SelectItem>(GraphErrors.Sparql("COUNT(DISTINCT *) is not supported."));
            lex.Consume();
        }
        else if (lex.IsVariable)
        {
            operand = lex.ConsumeVariable();
        }
        else
        {
            return Result.Error<SelectItem>(GraphErrors.Sparql($"{fnUpper} expects a variable{(kind == AggregateKind.Count ? " or *." : ".")}"));
        }

        // The separator defaults to a single space and can only be overridden for GROUP_CONCAT.
        // For any other aggregate a ';' is left unconsumed and then fails the ')' match below.
        var separator = " ";
        if (kind == AggregateKind.GroupConcat && lex.PeekEquals(";"))
        {
            lex.Consume();
            if (!lex.TryMatchIdent("SEPARATOR", out var sep))
                return Result.Error<SelectItem>(sep!);
            if (!lex.TryMatch("=", out var eq))
                return Result.Error<SelectItem>(eq!);
            if (!lex.TryReadString(out var sepLit, out var sepE))
                return Result.Error<SelectItem>(sepE!);
            separator = sepLit!;
        }

        // Two closing parentheses are matched: this one closes the aggregate's argument list, and
        // the one after the alias closes the whole projection.
        if (!lex.TryMatch(")", out var e2))
            return Result.Error<SelectItem>(e2!);
        if (!lex.TryMatchIdent("AS", out var asE))
            return Result.Error<SelectItem>(asE!);
        if (!lex.IsVariable)
            return Result.Error<SelectItem>(GraphErrors.Sparql("Aggregate AS requires a variable alias."));
        var alias = lex.ConsumeVariable();
        if (!lex.TryMatch(")", out var e3))
            return Result.Error<SelectItem>(e3!);

        return Result.Success<SelectItem>(new SelectAggregate(kind!.Value, operand, alias, separator, distinct));
    }

    /// <summary>
    /// Reads an optional dataset, an optional WHERE keyword, a required group and then end of
    /// input. No solution modifiers are read, so a trailing LIMIT is reported as an unexpected
    /// token.
    /// </summary>
    private static Result<Query> TryParseAsk(Lexer lex)
    {
        lex.ConsumeIdent();
        var dataset = TryParseDataset(lex);
        if (!dataset.IsSuccess(out var ds, out var dse))
            return Result.Error<Query>(dse!);

        if (lex.PeekEquals("WHERE"))
            lex.ConsumeIdent();
        var where = TryParsePatternGroup(lex);
        if (!where.IsSuccess(out var pat, out var pe))
            return Result.Error<Query>(pe!);
        if (!lex.IsEof)
            return Result.Error<Query>(GraphErrors.Sparql($"Unexpected token '{lex.Peek}'."));
        return Result.Success<Query>(new AskQuery(ds!, pat!));
    }

    /// <summary>
    /// The template is parsed first, before any FROM, as a triples-only group. After WHERE only
    /// LIMIT is read, so an ORDER BY or OFFSET there ends in the unexpected-token error.
    /// </summary>
    private static Result<Query> TryParseConstruct(Lexer lex)
    {
        lex.ConsumeIdent();
        var template = TryParseTripleGroup(lex);
        if (!template.IsSuccess(out var tpl, out var tplE))
            return Result.Error<Query>(tplE!);

        var dataset = TryParseDataset(lex);
        if (!dataset.IsSuccess(out var ds, out var dse))
            return Result.Error<Query>(dse!);

        if (!lex.TryMatchIdent("WHERE", out var whereE))
            return Result.Error<Query>(whereE!);

        var where = TryParsePatternGroup(lex);
        if (!where.IsSuccess(out var pat, out var pe))
            return Result.Error<Query>(pe!);

        var limit = TryParseOptionalLimit(lex);
        if (!limit.IsSuccess(out var limitValue, out var limitE))
            return Result.Error<Query>(limitE!);

        if (!lex.IsEof)
            return Result.Error<Query>(GraphErrors.Sparql($"Unexpected token '{lex.Peek}'."));

        return Result.Success<Query>(new ConstructQuery(tpl, ds!, pat!, limitValue));
    }

    /// <summary>
    /// Returns null when LIMIT is absent. The number is read as a long and range-checked before the
    /// cast, so "LIMIT 3000000000" and "LIMIT -1" both return errors instead of wrapping. A LIMIT
    /// keyword with no digits after it fails inside TryReadInteger.
    /// </summary>
    private static Result<int?> TryParseOptionalLimit(Lexer lex)
    {
        if (!lex.PeekEquals("LIMIT")) return Result.Success<int?>(null);
        lex.ConsumeIdent();
        if (!lex.TryReadInteger(out var n, out var e))
            return Result.Error<int?>(e!);
        if (n < 0 || n > int.MaxValue)
            return Result.Error<int?>(GraphErrors.Sparql("LIMIT out of range."));
        return Result.Success<int?>((int)n);
    }

    /// <summary>
    /// Follows the same rules as the LIMIT parser: null when absent, and 0 to int.MaxValue when
    /// present.
    /// </summary>
    private static Result<int?> TryParseOptionalOffset(Lexer lex)
    {
        if (!lex.PeekEquals("OFFSET")) return Result.Success<int?>(null);
        lex.ConsumeIdent();
        if (!lex.TryReadInteger(out var n, out var e))
            return Result.Error<int?>(e!);
        if (n < 0 || n > int.MaxValue)
            return Result.Error<int?>(GraphErrors.Sparql("OFFSET out of range."));
        return Result.Success<int?>((int)n);
    }

    /// <summary>
    /// Accepts LIMIT and OFFSET in either order, each at most once. After one is read only the
    /// other is looked for, so a repeated keyword is left for the caller's end-of-input check.
    /// "OFFSET 20 LIMIT 10" gives (20, 10), and "LIMIT 10" gives (null, 10).
    /// </summary>
    private static Result<(int? offset, int? limit)> TryParseLimitOffset(Lexer lex)
    {
        if (lex.PeekEquals("LIMIT"))
        {
            var limit = TryParseOptionalLimit(lex);
            if (!limit.IsSuccess(out var lv, out var le))
                return Result.Error<(int?, int?)>(le!);
            var offset = TryParseOptionalOffset(lex);
            if (!offset.IsSuccess(out var ov, out var oe))
                return Result.Error<(int?, int?)>(oe!);
            return Result.Success<(int?, int?)>((ov, lv));
        }

        if (lex.PeekEquals("OFFSET"))
        {
            var offset = TryParseOptionalOffset(lex);
            if (!offset.IsSuccess(out var ov, out var oe))
                return Result.Error<(int?, int?)>(oe!);
            var limit = TryParseOptionalLimit(lex);
            if (!limit.IsSuccess(out var lv, out var le))
                return Result.Error<(int?, int?)>(le!);
            return Result.Success<(int?, int?)>((ov, lv));
        }

        return Result.Success<(int?, int?)>((null, null));
    }

    /// <summary>
    /// ORDER must be followed by BY and by at least one key. Keys are read until the first token
    /// that is not a variable, ASC or DESC.
    /// </summary>
    private static Result<ImmutableArray<OrderKey>> TryParseOptionalOrderBy(Lexer lex)
    {
        if (!lex.PeekEquals("ORDER")) return Result.Success(ImmutableArray<OrderKey>.Empty);
        lex.ConsumeIdent();
        if (!lex.TryMatchIdent("BY", out var byE)) return Result.Error<ImmutableArray<OrderKey>>(byE!);
        var keys = TryParseOrderKeys(lex);
        if (!keys.IsSuccess(out var orderKeys, out var e))
            return Result.Error<ImmutableArray<OrderKey>>(e!);
        if (orderKeys!.Length == 0)
            return Result.Error<ImmutableArray<OrderKey>>(GraphErrors.Sparql("ORDER BY requires at least one key."));
        return Result.Success(orderKeys!);
    }

    private static Result<ImmutableArray<OrderKey>> TryParseOrderKeys(Lexer lex)
    {
        var builder = ImmutableArray.CreateBuilder<OrderKey>();
        while (StartsOrderKey(lex))
        {
            var key = ParseOrderKey(lex);
            if (!key.IsSuccess(out var orderKey, out var e))
                return Result.Error<ImmutableArray<OrderKey>>(e!);
            builder.Add(orderKey!);
        }
        return Result.Success(builder.ToImmutable());
    }

    /// <summary>
    /// A variable's Peek text keeps its '?', so a variable can never be taken for the ASC or DESC
    /// keyword.
    /// </summary>
    private static bool StartsOrderKey(Lexer lex)
    {
        return lex.IsVariable || lex.PeekEquals("ASC") || lex.PeekEquals("DESC");
    }

    /// <summary>
    /// A bare variable sorts ascending. Otherwise the caller has already seen ASC or DESC, so
    /// anything that is not ASC means descending. Both forms need a parenthesised variable, so
    /// "DESC(?age)" gives OrderKey("age", false).
    /// </summary>
    private static Result<OrderKey> ParseOrderKey(Lexer lex)
    {
        if (lex.IsVariable)
            return Result.Success(new OrderKey(lex.ConsumeVariable(), true));
        var ascending = lex.PeekEquals("ASC");
        lex.ConsumeIdent();
        if (!lex.TryMatch("(", out var lp))
            return Result.Error<OrderKey>(lp!);
        if (!lex.IsVariable)
            return Result.Error<OrderKey>(GraphErrors.Sparql("ORDER BY ASC/DESC expects a variable."));
        var v = lex.ConsumeVariable();
        if (!lex.TryMatch(")", out var rp))
            return Result.Error<OrderKey>(rp!);
        return Result.Success(new OrderKey(v, ascending));
    }

    /// <summary>
    /// The '.' between patterns is optional, so "{ ?s ?p ?o . ?s ?q ?r }" and the same text without
    /// the dot parse the same way. If input ends before '}', the closing match reports the error.
    /// An empty group is rejected.
    /// </summary>
    private static Result<ImmutableArray<GraphPattern>> TryParsePatternGroup(Lexer lex)
    {
        if (!lex.TryMatch("{", out var e0))
            return Result.Error<ImmutableArray<GraphPattern>>(e0!);
        var list = ImmutableArray.CreateBuilder<GraphPattern>();
        while (!lex.PeekEquals("}") && !lex.IsEof)
        {
            var pattern = TryParseGraphPattern(lex);
            if (!pattern.IsSuccess(out var gp, out var e))
                return Result.Error<ImmutableArray<GraphPattern>>(e!);
            list.Add(gp!);
            if (lex.PeekEquals("."))
                lex.Consume();
        }
        if (!lex.TryMatch("}", out var e1))
            return Result.Error<ImmutableArray<GraphPattern>>(e1!);
        if (list.Count == 0)
            return Result.Error<ImmutableArray<GraphPattern>>(GraphErrors.Sparql("Group requires at least one graph pattern."));
        // LINQ OrderBy is a stable sort, and false sorts before true. Sorting on this boolean key
        // therefore moves every FILTER after all other patterns and keeps the relative order
        // within each set. For example, [filter f, triple t, bind b] becomes [t, b, f].
        return Result.Success(list.OrderBy(p => p is FilterGraphPattern).ToImmutableArray());
    }

    /// <summary>
    /// Parses the CONSTRUCT template with the same brace and dot rules as a pattern group, but
    /// accepts only triples and does no reordering. A FILTER or a nested brace here fails as a term
    /// error.
    /// </summary>
    private static Result<ImmutableArray<TriplePattern>> TryParseTripleGroup(Lexer lex)
    {
        if (!lex.TryMatch("{", out var e0))
            return Result.Error<ImmutableArray<TriplePattern>>(e0!);
        var list = ImmutableArray.CreateBuilder<TriplePattern>();
        while (!lex.PeekEquals("}") && !lex.IsEof)
        {
            var triple = TryParseTriple(lex);
            if (!triple.IsSuccess(out var tp, out var e))
                return Result.Error<ImmutableArray<TriplePattern>>(e!);
            list.Add(tp!);
            if (lex.PeekEquals("."))
                lex.Consume();
        }
        if (!lex.TryMatch("}", out var e1))
            return Result.Error<ImmutableArray<TriplePattern>>(e1!);
        if (list.Count == 0)
            return Result.Error<ImmutableArray<TriplePattern>>(GraphErrors.Sparql("CONSTRUCT template requires at least one triple pattern."));
        return Result.Success(list.ToImmutable());
    }

    /// <summary>
    /// Dispatches on the leading keyword, and any token it does not recognise is parsed as a
    /// triple. A misspelled keyword therefore surfaces as a term or path error.
    /// </summary>
    private static Result<GraphPattern> TryParseGraphPattern(Lexer lex)
    {
        if (lex.PeekEquals("FILTER"))
        {
            lex.ConsumeIdent();
            // When a built-in call follows FILTER without outer parentheses, only that single call
            // is parsed, as in "FILTER BOUND(?x)". Combining it with ||, &&, ! or a comparison
            // requires the parenthesised form handled below.
            if (lex.PeekEquals("BOUND") || lex.PeekEquals("REGEX") || lex.PeekEquals("STR") || lex.PeekEquals("LANG") || lex.PeekEquals("DATATYPE"))
            {
                var call = TryParseFilterPrimary(lex);
                if (!call.IsSuccess(out var builtIn, out var ce))
                    return Result.Error<GraphPattern>(ce!);
                return Result.Success<GraphPattern>(new FilterGraphPattern(builtIn!));
            }
            if (!lex.TryMatch("(", out var e0))
                return Result.Error<GraphPattern>(e0!);
            var expr = TryParseFilterOr(lex);
            if (!expr.IsSuccess(out var filter, out var fe))
                return Result.Error<GraphPattern>(fe!);
            if (!lex.TryMatch(")", out var e1))
                return Result.Error<GraphPattern>(e1!);
            return Result.Success<GraphPattern>(new FilterGraphPattern(filter!));
        }

        if (lex.PeekEquals("SERVICE"))
            return TryParseService(lex);
        if (lex.PeekEquals("OPTIONAL"))
            return TryParseOptional(lex);
        if (lex.PeekEquals("VALUES"))
            return TryParseValues(lex);
        if (lex.PeekEquals("BIND"))
            return TryParseBind(lex);
        if (lex.PeekEquals("GRAPH"))
            return TryParseGraph(lex);
        // A '{' starts a nested group, which may be followed by UNION alternatives.
        if (lex.PeekEquals("{"))
            return TryParseGroupOrUnion(lex);

        var tripleTry = TryParseTriple(lex);
        if (!tripleTry.IsSuccess(out var tp, out var e))
            return Result.Error<GraphPattern>(e!);
        return Result.Success<GraphPattern>(new TripleGraphPattern(tp!));
    }

    /// <summary>
    /// A group with no UNION after it is wrapped in GroupGraphPattern. With UNION, all alternatives
    /// are collected left to right into one flat list, so "{A} UNION {B} UNION {C}" gives a single
    /// UnionGraphPattern with three branches rather than nested unions.
    /// </summary>
    private static Result<GraphPattern> TryParseGroupOrUnion(Lexer lex)
    {
        var first = TryParsePatternGroup(lex);
        if (!first.IsSuccess(out var firstPat, out var e0))
            return Result.Error<GraphPattern>(e0!);
        if (!lex.PeekEquals("UNION"))
            return Result.Success<GraphPattern>(new GroupGraphPattern(firstPat!));
        var alts = ImmutableArray.CreateBuilder<ImmutableArray<GraphPattern>>();
        alts.Add(firstPat!);
        while (lex.PeekEquals("UNION"))
        {
            lex.ConsumeIdent();
            var next = TryParsePatternGroup(lex);
            if (!next.IsSuccess(out var nextPat, out var e))
                return Result.Error<GraphPattern>(e!);
            alts.Add(nextPat!);
        }
        return Result.Success<GraphPattern>(new UnionGraphPattern(alts.ToImmutable()));
    }

    /// <summary>
    /// Reads "SERVICE [SILENT] &lt;endpoint&gt; { ... }". The endpoint goes through TryReadIri, so
    /// it must be an IRI in angle brackets.
    /// </summary>
    private static Result<GraphPattern> TryParseService(Lexer lex)
    {
        lex.ConsumeIdent();
        var silent = false;
        if (lex.PeekEquals("SILENT"))
        {
            lex.ConsumeIdent();
            silent = true;
        }
        if (!lex.TryReadIri(out var endpoint, out var endE))
            return Result.Error<GraphPattern>(endE!);
        var body = TryParsePatternGroup(lex);
        if (!body.IsSuccess(out var pat, out var e))
            return Result.Error<GraphPattern>(e!);
        return Result.Success<GraphPattern>(new ServiceGraphPattern(endpoint!, pat!, silent));
    }

    private static Result<GraphPattern> TryParseOptional(Lexer lex)
    {
        lex.ConsumeIdent();
        var body = TryParsePatternGroup(lex);
        if (!body.IsSuccess(out var pat, out var e))
            return Result.Error<GraphPattern>(e!);
        return Result.Success<GraphPattern>(new OptionalGraphPattern(pat!));
    }

    /// <summary>
    /// The graph name is read with the general term parser, which also accepts literals and blank
    /// nodes. Rejecting those two kinds leaves only an IRI or a variable.
    /// </summary>
    private static Result<GraphPattern> TryParseGraph(Lexer lex)
    {
        lex.ConsumeIdent();
        var nameTry = TryParseTerm(lex, allowVariable: true);
        if (!nameTry.IsSuccess(out var name, out var e))
            return Result.Error<GraphPattern>(e!);
        if (name is Literal or Blank)
            return Result.Error<GraphPattern>(GraphErrors.Sparql("GRAPH name must be an IRI or variable."));
        var body = TryParsePatternGroup(lex);
        if (!body.IsSuccess(out var pat, out var e2))
            return Result.Error<GraphPattern>(e2!);
        return Result.Success<GraphPattern>(new GraphGraphPattern(name!, pat!));
    }

    /// <summary>
    /// The expression uses the same grammar as FILTER, so "BIND(STR(?x) AS ?s)" yields
    /// BindGraphPattern(FilterStr(FilterVar("x")), "s").
    /// </summary>
    private static Result<GraphPattern> TryParseBind(Lexer lex)
    {
        lex.ConsumeIdent();
        if (!lex.TryMatch("(", out var e0))
            return Result.Error<GraphPattern>(e0!);
        var exprTry = TryParseFilterOr(lex);
        if (!exprTry.IsSuccess(out var expr, out var e1))
            return Result.Error<GraphPattern>(e1!);
        if (!lex.TryMatchIdent("AS", out var asE))
            return Result.Error<GraphPattern>(asE!);
        if (!lex.IsVariable)
            return Result.Error<GraphPattern>(GraphErrors.Sparql("BIND AS requires a variable."));
        var v = lex.ConsumeVariable();
        if (!lex.TryMatch(")", out var e2))
            return Result.Error<GraphPattern>(e2!);
        return Result.Success<GraphPattern>(new BindGraphPattern(expr!, v));
    }

    /// <summary>
    /// The header is either one variable or a parenthesised list of them, and its length becomes
    /// the arity each row must match. For example, "VALUES (?a ?b) { (&lt;x&gt; UNDEF) }" gives one
    /// row [IriRef("x"), null]. A data block with no rows is rejected.
    /// </summary>
    private static Result<GraphPattern> TryParseValues(Lexer lex)
    {
        lex.ConsumeIdent();
        ImmutableArray<string> vars;
        if (lex.IsVariable)
        {
            vars = [lex.ConsumeVariable()];
        }
        else if (lex.PeekEquals("("))
        {
            lex.Consume();
            var list = ImmutableArray.CreateBuilder<string>();
            while (lex.IsVariable)
                list.Add(lex.ConsumeVariable());
            if (list.Count == 0)
                return Result.Error<GraphPattern>(GraphErrors.Sparql("VALUES variable list requires at least one variable."));
            if (!lex.TryMatch(")", out var e0))
                return Result.Error<GraphPattern>(e0!);
            vars = list.ToImmutable();
        }
        else
        {
            return Result.Error<GraphPattern>(GraphErrors.Sparql("VALUES expects a variable or variable list."));
        }

        if (!lex.TryMatch("{", out var open))
            return Result.Error<GraphPattern>(open!);
        var rows = ImmutableArray.CreateBuilder<ImmutableArray<Term?>>();
        while (!lex.PeekEquals("}") && !lex.IsEof)
        {
            var row = TryParseValuesRow(lex, vars.Length);
            if (!row.IsSuccess(out var cells, out var e))
                return Result.Error<GraphPattern>(e!);
            rows.Add(cells!);
        }
        if (!lex.TryMatch("}", out var close))
            return Result.Error<GraphPattern>(close!);
        if (rows.Count == 0)
            return Result.Error<GraphPattern>(GraphErrors.Sparql("VALUES data block requires at least one row."));
        return Result.Success<GraphPattern>(new ValuesGraphPattern(vars, rows.ToImmutable()));
    }

    /// <summary>
    /// With a single variable each row may be a bare term, so "VALUES ?x { &lt;a&gt; &lt;b&gt; }"
    /// gives two rows. Otherwise exactly arity cells must appear inside parentheses. An extra cell
    /// fails at the ')' match, and a missing cell fails when ')' is read as a term.
    /// </summary>
    private static Result<ImmutableArray<Term?>> TryParseValuesRow(Lexer lex, int arity)
    {
        if (arity == 1 && !lex.PeekEquals("("))
        {
            var single = TryParseValuesCell(lex);
            if (!single.IsSuccess(out var t, out var e))
                return Result.Error<ImmutableArray<Term?>>(e!);
            return Result.Success(ImmutableArray.Create(t));
        }

        if (!lex.TryMatch("(", out var open))
            return Result.Error<ImmutableArray<Term?>>(open!);
        var cells = ImmutableArray.CreateBuilder<Term?>(arity);
        for (var i = 0; i < arity; i++)
        {
            var cell = TryParseValuesCell(lex);
            if (!cell.IsSuccess(out var term, out var e))
                return Result.Error<ImmutableArray<Term?>>(e!);
            cells.Add(term);
        }
        if (!lex.TryMatch(")", out var close))
            return Result.Error<ImmutableArray<Term?>>(close!);
        return Result.Success(cells.ToImmutable());
    }

    /// <summary>
    /// UNDEF becomes a null cell. Variables are refused in data cells because allowVariable is
    /// false.
    /// </summary>
    private static Result<Term?> TryParseValuesCell(Lexer lex)
    {
        if (lex.PeekEquals("UNDEF"))
        {
            lex.ConsumeIdent();
            return Result.Success<Term?>(null);
        }

        var term = TryParseTerm(lex, allowVariable: false);
        if (!term.IsSuccess(out var t, out var e))
            return Result.Error<Term?>(e!);
        return Result.Success(t);
    }

    /// <summary>
    /// Precedence from loosest to tightest is ||, then &amp;&amp;, then prefix !, then a single
    /// comparison, then a primary. Both binary operators associate to the left. "?a || ?b
    /// &amp;&amp; ?c" gives ||(?a, &amp;&amp;(?b, ?c)), and "?a || ?b || ?c" gives ||(||(?a, ?b),
    /// ?c).
    /// </summary>
    private static Result<FilterExpression> TryParseFilterOr(Lexer lex)
    {
        var left = TryParseFilterAnd(lex);
        if (!left.IsSuccess(out var acc, out var e))
            return Result.Error<FilterExpression>(e!);

        // TryMatchDigraph reads raw characters, so a single '|' is not consumed here. Single bars
        // belong to property-path alternation.
        while (lex.TryMatchDigraph('|', '|'))
        {
            var right = TryParseFilterAnd(lex);
            if (!right.IsSuccess(out var rhs, out var e2))
                return Result.Error<FilterExpression>(e2!);
            acc = new FilterLogic("||", acc!, rhs!);
        }
        return Result.Success(acc!);
    }

    private static Result<FilterExpression> TryParseFilterAnd(Lexer lex)
    {
        var left = TryParseFilterNot(lex);
        if (!left.IsSuccess(out var acc, out var e))
            return Result.Error<FilterExpression>(e!);

        while (lex.TryMatchDigraph('&', '&'))
        {
            var right = TryParseFilterNot(lex);
            if (!right.IsSuccess(out var rhs, out var e2))
                return Result.Error<FilterExpression>(e2!);
            acc = new FilterLogic("&&", acc!, rhs!);
        }
        return Result.Success(acc!);
    }

    /// <summary>
    /// Handles '!' recursively, so "!!?x" gives two nested FilterNot nodes. Peek shows "!" for "!="
    /// as well, but a comparison operator cannot appear at the start of an operand.
    /// </summary>
    private static Result<FilterExpression> TryParseFilterNot(Lexer lex)
    {
        if (lex.PeekEquals("!"))
        {
            lex.Consume();
            var operand = TryParseFilterNot(lex);
            if (!operand.IsSuccess(out var innerExpr, out var e))
                return Result.Error<FilterExpression>(e!);
            return Result.Success<FilterExpression>(new FilterNot(innerExpr!));
        }
        return TryParseFilterCompare(lex);
    }

    /// <summary>
    /// Reads at most one comparison, and both operands are primaries. In "?a &lt; ?b &lt; ?c" the
    /// second '&lt;' is left for the caller. A negation or logical expression used as an operand
    /// needs parentheses.
    /// </summary>
    private static Result<FilterExpression> TryParseFilterCompare(Lexer lex)
    {
        var leftExpr = TryParseFilterPrimary(lex);
        if (!leftExpr.IsSuccess(out var left, out var e0))
            return Result.Error<FilterExpression>(e0!);

        string? op = null;
        // The two-character operators are tried before the single '<' and '>', so "<=" is not
        // split into '<' followed by a stray '='.
        if (lex.PeekEquals("="))
        {
            lex.Consume();
            op = "=";
        }
        else if (lex.TryMatchDigraph('!', '='))
        {
            op = "!=";
        }
        else if (lex.TryMatchDigraph('<', '='))
        {
            op = "<=";
        }
        else if (lex.TryMatchDigraph('>', '='))
        {
            op = ">=";
        }
        else if (lex.PeekEquals("<") && !lex.LooksLikeIriStart())
        {
            // LooksLikeIriStart separates less-than from an IRI. "?x < 5" has a space after '<',
            // so it is a comparison. "?x <a>" has a letter after '<', so no operator is taken here
            // and the left operand is returned alone.
            lex.Consume();
            op = "<";
        }
        else if (lex.PeekEquals(">"))
        {
            lex.Consume();
            op = ">";
        }

        // With no operator the primary itself is the whole expression, as in FILTER(?flag).
        if (op is null)
            return Result.Success(left!);

        var rightExpr = TryParseFilterPrimary(lex);
        if (!rightExpr.IsSuccess(out var right, out var e1))
            return Result.Error<FilterExpression>(e1!);
        return Result.Success<FilterExpression>(new FilterCompare(op, left!, right!));
    }

    /// <summary>
    /// The accepted primaries are a parenthesised expression, BOUND, REGEX, STR, LANG, DATATYPE, a
    /// variable, an IRI or a quoted literal. Any other token, including a number (Peek shows
    /// "&lt;int&gt;"), reaches the final error.
    /// </summary>
    private static Result<FilterExpression> TryParseFilterPrimary(Lexer lex)
    {
        if (lex.PeekEquals("("))
        {
            lex.Consume();
            var inner = TryParseFilterOr(lex);
            if (!inner.IsSuccess(out var expr, out var e))
                return Result.Error<FilterExpression>(e!);
            if (!lex.TryMatch(")", out var e2))
                return Result.Error<FilterExpression>(e2!);
            return Result.Success(expr!);
        }

        if (lex.PeekEquals("BOUND"))
        {
            lex.ConsumeIdent();
            if (!lex.TryMatch("(", out var e0))
                return Result.Error<FilterExpression>(e0!);
            if (!lex.IsVariable)
                return Result.Error<FilterExpression>(GraphErrors.Sparql("BOUND expects a variable."));
            var name = lex.ConsumeVariable();
            if (!lex.TryMatch(")", out var e1))
                return Result.Error<FilterExpression>(e1!);
            return Result.Success<FilterExpression>(new FilterBound(name));
        }

        if (lex.PeekEquals("REGEX"))
            return TryParseRegex(lex);

        if (lex.PeekEquals("STR") || lex.PeekEquals("LANG") || lex.PeekEquals("DATATYPE"))
        {
            // The keyword is upper-cased so that "str" or "Lang" match the switch below. Only STR,
            // LANG and DATATYPE reach this branch, which is why the default arm builds
            // FilterDatatype.
            var keyword = lex.ConsumeIdentValue().ToUpperInvariant();
            if (!lex.TryMatch("(", out var open))
                return Result.Error<FilterExpression>(open!);
            var operand = TryParseFilterOr(lex);
            if (!operand.IsSuccess(out var innerExpr, out var opErr))
                return Result.Error<FilterExpression>(opErr!);
            if (!lex.TryMatch(")", out var close))
                return Result.Error<FilterExpression>(close!);
            return keyword switch
            {
                "STR" => Result.Success<FilterExpression>(new FilterStr(innerExpr!)),
                "LANG" => Result.Success<FilterExpression>(new FilterLang(innerExpr!)),
                _ => Result.Success<FilterExpression>(new FilterDatatype(innerExpr!))
            };
        }

        if (lex.IsVariable)
            return Result.Success<FilterExpression>(new FilterVar(lex.ConsumeVariable()));
        if (lex.PeekEquals("<"))
        {
            if (!lex.TryReadIri(out var iri, out var e))
                return Result.Error<FilterExpression>(e!);
            return Result.Success<FilterExpression>(new FilterIri(iri!));
        }
        if (lex.IsString)
        {
            var litTry = TryParseLiteral(lex);
            if (!litTry.IsSuccess(out var term, out var e))
                return Result.Error<FilterExpression>(e!);
            // TryParseLiteral constructs nothing but a Literal on success, so this cast holds. The
            // literal's lexical form, datatype and language are copied into FilterLit.
            var lit = (Literal)term!;
            return Result.Success<FilterExpression>(new FilterLit(lit.Lexical, lit.DatatypeIri, lit.Language));
        }

        return Result.Error<FilterExpression>(GraphErrors.Sparql($"Expected FILTER expression, got '{lex.Peek}'."));
    }

    /// <summary>
    /// Reads "REGEX(expr, "pattern" [, "flags"])". The pattern and flags must be string literals
    /// rather than expressions, and flags stay null when omitted. The pattern text is stored after
    /// TryReadString has processed its escapes.
    /// </summary>
    private static Result<FilterExpression> TryParseRegex(Lexer lex)
    {
        lex.ConsumeIdent();
        if (!lex.TryMatch("(", out var e0))
            return Result.Error<FilterExpression>(e0!);
        var inner = TryParseFilterOr(lex);
        if (!inner.IsSuccess(out var targetExpr, out var e))
            return Result.Error<FilterExpression>(e!);
        if (!lex.TryMatch(",", out var e1))
            return Result.Error<FilterExpression>(e1!);
        if (!lex.TryReadString(out var pattern, out var e2))
            return Result.Error<FilterExpression>(e2!);
        string? flags = null;
        if (lex.PeekEquals(","))
        {
            lex.Consume();
            if (!lex.TryReadString(out flags, out var e3))
                return Result.Error<FilterExpression>(e3!);
        }
        if (!lex.TryMatch(")", out var e4))
            return Result.Error<FilterExpression>(e4!);
        return Result.Success<FilterExpression>(new FilterRegex(targetExpr!, pattern!, flags));
    }

    /// <summary>
    /// Each call reads exactly one subject, one predicate and one object. A ';' or ',' after the
    /// object is left for the caller.
    /// </summary>
    private static Result<TriplePattern> TryParseTriple(Lexer lex)
    {
        var subjTry = TryParseTerm(lex, allowVariable: true);
        if (!subjTry.IsSuccess(out var subj, out var e))
            return Result.Error<TriplePattern>(e!);
        var predTry = TryParsePredicate(lex);
        if (!predTry.IsSuccess(out var pred, out var e2))
            return Result.Error<TriplePattern>(e2!);
        var objTry = TryParseTerm(lex, allowVariable: true);
        if (!objTry.IsSuccess(out var obj, out var e3))
            return Result.Error<TriplePattern>(e3!);
        return Result.Success(new TriplePattern(subj!, pred!, obj!));
    }

    /// <summary>
    /// A variable in predicate position becomes PredVar. Anything else must be a property path, and
    /// a single IRI is the simplest case, giving PredPath(PathIri).
    /// </summary>
    private static Result<PredicateSpec> TryParsePredicate(Lexer lex)
    {
        if (lex.IsVariable)
            return Result.Success<PredicateSpec>(new PredVar(lex.ConsumeVariable()));
        var pathTry = TryParsePath(lex);
        if (!pathTry.IsSuccess(out var path, out var e))
            return Result.Error<PredicateSpec>(e!);
        return Result.Success<PredicateSpec>(new PredPath(path!));
    }

    private static Result<PathExpression> TryParsePath(Lexer lex)
    {
        return TryParsePathAlt(lex);
    }

    /// <summary>
    /// Path precedence from loosest to tightest is '|', then '/', then a postfix '*' or '+', then a
    /// prefix '^', then an IRI or parenthesised path. Both binary operators associate to the left,
    /// so "&lt;p&gt;/&lt;q&gt;|&lt;r&gt;" gives PathAlt(PathSeq(p, q), r).
    /// </summary>
    private static Result<PathExpression> TryParsePathAlt(Lexer lex)
    {
        var left = TryParsePathSeq(lex);
        if (!left.IsSuccess(out var acc, out var e))
            return Result.Error<PathExpression>(e!);

        while (lex.PeekEquals("|"))
        {
            lex.Consume();
            var right = TryParsePathSeq(lex);
            if (!right.IsSuccess(out var rhs, out var e2))
                return Result.Error<PathExpression>(e2!);
            acc = new PathAlt(acc!, rhs!);
        }
        return Result.Success(acc!);
    }

    private static Result<PathExpression> TryParsePathSeq(Lexer lex)
    {
        var first = TryParsePathModified(lex);
        if (!first.IsSuccess(out var acc, out var e))
            return Result.Error<PathExpression>(e!);

        while (lex.PeekEquals("/"))
        {
            lex.Consume();
            var next = TryParsePathModified(lex);
            if (!next.IsSuccess(out var rhs, out var e2))
                return Result.Error<PathExpression>(e2!);
            acc = new PathSeq(acc!, rhs!);
        }
        return Result.Success(acc!);
    }

    /// <summary>
    /// At most one postfix modifier is read. The '^' prefix is applied first, so "^&lt;p&gt;+"
    /// gives PathOneOrMore(PathInverse(p)).
    /// </summary>
    private static Result<PathExpression> TryParsePathModified(Lexer lex)
    {
        var prim = TryParsePathNegated(lex);
        if (!prim.IsSuccess(out var p, out var e))
            return Result.Error<PathExpression>(e!);

        if (lex.PeekEquals("*"))
        {
            lex.Consume();
            return Result.Success<PathExpression>(new PathZeroOrMore(p!));
        }
        if (lex.PeekEquals("+"))
        {
            lex.Consume();
            return Result.Success<PathExpression>(new PathOneOrMore(p!));
        }
        return Result.Success(p!);
    }

    /// <summary>
    /// '^' applies directly to a primary, so "^^&lt;p&gt;" fails because the primary parser then
    /// sees '^'.
    /// </summary>
    private static Result<PathExpression> TryParsePathNegated(Lexer lex)
    {
        if (lex.PeekEquals("^"))
        {
            lex.Consume();
            var innerTry = TryParsePathPrimary(lex);
            if (!innerTry.IsSuccess(out var inner, out var e))
                return Result.Error<PathExpression>(e!);
            return Result.Success<PathExpression>(new PathInverse(inner!));
        }
        return TryParsePathPrimary(lex);
    }

    /// <summary>
    /// A parenthesised path recurses from the top of the path grammar, which allows forms such as
    /// "(&lt;p&gt;|&lt;q&gt;)*".
    /// </summary>
    private static Result<PathExpression> TryParsePathPrimary(Lexer lex)
    {
        if (lex.PeekEquals("("))
        {
            lex.Consume();
            var inner = TryParsePath(lex);
            if (!inner.IsSuccess(out var p, out var e))
                return Result.Error<PathExpression>(e!);
            if (!lex.TryMatch(")", out var close))
                return Result.Error<PathExpression>(close!);
            return Result.Success(p!);
        }
        if (lex.PeekEquals("<"))
        {
            if (!lex.TryReadIri(out var iri, out var e))
                return Result.Error<PathExpression>(e!);
            return Result.Success<PathExpression>(new PathIri(iri!));
        }
        return Result.Error<PathExpression>(GraphErrors.Sparql($"Expected property path, got '{lex.Peek}'."));
    }

    /// <summary>
    /// Reads a variable only when allowVariable is true, an IRI as IriRef, a quoted string as a
    /// literal, and "_:" as a blank node. Peek returns "_" only when the next character cannot
    /// continue an identifier, so "_:b0" is a blank node while "_x" falls through to the error.
    /// </summary>
    private static Result<Term> TryParseTerm(Lexer lex, bool allowVariable)
    {
        if (allowVariable && lex.IsVariable)
            return Result.Success<Term>(new Variable(lex.ConsumeVariable()));
        if (lex.PeekEquals("<"))
        {
            if (!lex.TryReadIri(out var iri, out var e))
                return Result.Error<Term>(e!);
            return Result.Success<Term>(new IriRef(iri!));
        }
        if (lex.IsString)
            return TryParseLiteral(lex);
        if (lex.PeekEquals("_"))
        {
            if (!lex.TryReadBlank(out var blank, out var e))
                return Result.Error<Term>(e!);
            return Result.Success<Term>(new Blank(blank!));
        }
        return Result.Error<Term>(GraphErrors.Sparql($"Expected term, got '{lex.Peek}'."));
    }

    private static Result<Term> TryParseLiteral(Lexer lex)
    {
        if (!lex.TryReadString(out var lexical, out var e))
            return Result.Error<Term>(e!);
        string? datatype = null;
        string? language = null;
        if (lex.PeekEquals("@"))
        {
            lex.Consume();
            if (!lex.TryReadLanguageTag(out language, out var e2))
                return Result.Error<Term>(e2!);
        }
        else if (lex.PeekEquals("^"))
        {
            // The first '^' was identified by Peek and is consumed here, and the second is matched
            // next. Consume skips whitespace, so a space between the two carets is also accepted.
            lex.Consume();
            if (!lex.TryMatch("^", out var e2))
                return Result.Error<Term>(e2!);
            if (!lex.TryReadIri(out datatype, out var e3))
                return Result.Error<Term>(e3!);
        }
        return Result.Success<Term>(new Literal(lexical!, datatype, language));
    }

    /// <summary>
    /// A cursor over the query text that keeps no token list: each Peek rescans from _i. After
    /// every consume, whitespace is skipped, so _i always sits on the start of the next token or at
    /// the end. The single instance is shared by every parse method.
    /// </summary>
    private sealed class Lexer
    {
        private readonly string _text;
        private int _i;
        internal Lexer(string text)
        {
            _text = text;
            SkipWs();
        }
        internal bool IsEof => _i >= _text.Length;
        internal bool IsVariable => !IsEof && _text[_i] == '?';
        internal bool IsString => !IsEof && (_text[_i] == '"' || _text[_i] == '\'');

        /// <summary>
        /// Looks only at the character after the current '&lt;'. It returns true for a letter, '#',
        /// '/' or '_', and false at end of text or for any other character such as a space, quote,
        /// '(', '=', '?' or digit. So "?x &lt;5" is treated as a comparison.
        /// </summary>
        internal bool LooksLikeIriStart()
        {
            var a = _i + 1;
            if (a >= _text.Length || _text[a] == ' ' || _text[a] == '"' || _text[a] == '\'' || _text[a] == '(' || _text[a] == '=' || _text[a] == '?')
                return false;
            return char.IsLetter(_text[a]) || _text[a] == '#' || _text[a] == '/' || _text[a] == '_';
        }

        /// <summary>
        /// Both characters must be adjacent, so "| |" does not match "||". On failure the cursor
        /// does not move.
        /// </summary>
        internal bool TryMatchDigraph(char first, char second)
        {
            if (IsEof || _text[_i] != first) return false;
            if (_i + 1 >= _text.Length || _text[_i + 1] != second) return false;
            _i += 2;
            SkipWs();
            return true;
        }

        /// <summary>
        /// Returns the next token's text without moving the cursor. That is "?name" including its
        /// '?', an identifier run, the placeholder "&lt;int&gt;" for a number with an optional
        /// leading '-', or otherwise a single character. At end of input it returns an empty
        /// string.
        /// </summary>
        internal string Peek
        {
            get
            {
                if (IsEof) return string.Empty;
                if (_text[_i] == '?')
                {
                    var a = _i + 1;
                    while (a < _text.Length && IsIdentPart(_text[a])) a++;
                    return _text[_i..a];
                }
                if (IsIdentStart(_text[_i]))
                {
                    var a = _i + 1;
                    while (a < _text.Length && IsIdentPart(_text[a])) a++;
                    return _text[_i..a];
                }
                if (char.IsDigit(_text[_i]) || (_text[_i] == '-' && _i + 1 < _text.Length && char.IsDigit(_text[_i + 1])))
                    return "<int>";
                return _text[_i].ToString();
            }
        }

        /// <summary>
        /// Uses ordinal, case-insensitive comparison, so any casing of a keyword matches.
        /// </summary>
        internal bool PeekEquals(string token)
            => Peek.Equals(token, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Advances exactly one character, so callers use it only after peeking a single-character
        /// token.
        /// </summary>
        internal void Consume()
        {
            if (!IsEof)
            {
                _i++;
                SkipWs();
            }
        }

        internal void ConsumeIdent() => ConsumeIdentValue();

        /// <summary>
        /// Takes the first character unconditionally and then any identifier characters, so callers
        /// check Peek first. The value is returned in its original casing.
        /// </summary>
        internal string ConsumeIdentValue()
        {
            var start = _i;
            _i++;
            while (_i < _text.Length && IsIdentPart(_text[_i])) _i++;
            var value = _text[start.._i];
            SkipWs();
            return value;
        }

        /// <summary>
        /// Steps over the '?' and returns the name without it, so callers must check IsVariable
        /// first. A '?' followed by a non-identifier character yields an empty name.
        /// </summary>
        internal string ConsumeVariable()
        {
            _i++;
            var start = _i;
            while (_i < _text.Length && IsIdentPart(_text[_i])) _i++;
            var name = _text[start.._i];
            SkipWs();
            return name;
        }

        /// <summary>
        /// A one-character expectation is compared against the raw character, and a longer one is
        /// matched as a keyword. The cursor moves only when the match succeeds.
        /// </summary>
        internal bool TryMatch(string expected, out IError? error)
        {
            error = null;
            if (expected.Length == 1)
            {
                if (IsEof || _text[_i] != expected[0])
                {
                    error = GraphErrors.Sparql($"Expected '{expected}'.");
                    return false;
                }
                _i++;
                SkipWs();
                return true;
            }
            return TryMatchIdent(expected, out error);
        }

        internal bool TryMatchIdent(string expected, out IError? error)
        {
            error = null;
            if (!PeekEquals(expected))
            {
                error = GraphErrors.Sparql($"Expected '{expected}'.");
                return false;
            }
            ConsumeIdentValue();
            return true;
        }

        /// <summary>
        /// The identifier must start with a letter or underscore. It then runs through letters,
        /// digits and underscores.
        /// </summary>
        internal bool TryReadIdent(out string? ident, out IError? error)
        {
            ident = null;
            error = null;
            if (IsEof || !IsIdentStart(_text[_i]))
            {
                error = GraphErrors.Sparql("Expected identifier.");
                return false;
            }
            ident = ConsumeIdentValue();
            return true;
        }

        /// <summary>
        /// Reads ASCII letters, digits and '-' up to the first other character, so "en-GB" is read
        /// whole. An empty tag is an error.
        /// </summary>
        internal bool TryReadLanguageTag(out string? tag, out IError? error)
        {
            var start = _i;
            while (_i < _text.Length && (char.IsAsciiLetterOrDigit(_text[_i]) || _text[_i] == '-')) _i++;
            tag = _text[start.._i];
            error = _i == start ? GraphErrors.Sparql("Expected language tag.") : null;
            SkipWs();
            return error is null;
        }

        /// <summary>
        /// Everything up to the first '&gt;' is taken verbatim, with no validation or unescaping,
        /// so "&lt;a b&gt;" yields "a b". If no '&gt;' follows, the result is "Unterminated IRI".
        /// </summary>
        internal bool TryReadIri(out string? iri, out IError? error)
        {
            iri = null;
            error = null;
            if (!TryMatch("<", out error))
                return false;
            var start = _i;
            while (_i < _text.Length && _text[_i] != '>') _i++;
            if (_i >= _text.Length)
            {
                error = GraphErrors.Sparql("Unterminated IRI.");
                return false;
            }
            iri = _text[start.._i];
            _i++;
            SkipWs();
            return true;
        }

        internal bool TryReadBlank(out string? label, out IError? error)
        {
            label = null;
            error = null;
            if (!TryMatch("_", out error))
                return false;
            if (!TryMatch(":", out error))
                return false;
            return TryReadIdent(out label, out error);
        }

        /// <summary>
        /// Only the opening quote character closes the string, so the other quote kind may appear
        /// unescaped inside it. \t, \n, \r, \b and \f become control characters, and \", \' and \\
        /// become the character itself. A backslash before any other character is kept as-is, and
        /// the next character is read normally.
        /// </summary>
        internal bool TryReadString(out string? value, out IError? error)
        {
            value = null;
            error = null;
            if (!IsString)
            {
                error = GraphErrors.Sparql("Expected string literal.");
                return false;
            }
            var quote = _text[_i++];
            var sb = new StringBuilder();
            while (_i < _text.Length && _text[_i] != quote)
            {
                var c = _text[_i++];
                if (c == '\\' && _i < _text.Length && "tnrbf\"'\\".Contains(_text[_i]))
                    c = _text[_i++] switch { 't' => '\t', 'n' => '\n', 'r' => '\r', 'b' => '\b', 'f' => '\f', var escaped => escaped };
                sb.Append(c);
            }
            if (_i >= _text.Length)
            {
                error = GraphErrors.Sparql("Unterminated string literal.");
                return false;
            }
            _i++;
            SkipWs();
            value = sb.ToString();
            return true;
        }

        /// <summary>
        /// Reads an optional '-' followed by digits, so "-12" gives -12. A bare '-' or no digits
        /// resets the cursor and reports "Expected integer". A digit run too large for a long
        /// reports "Invalid integer literal".
        /// </summary>
        internal bool TryReadInteger(out long value, out IError? error)
        {
            value = 0;
            error = null;
            var start = _i;
            if (_i < _text.Length && _text[_i] == '-') _i++;
            while (_i < _text.Length && char.IsDigit(_text[_i])) _i++;
            if (_i == start || (_i == start + 1 && _text[start] == '-'))
            {
                _i = start;
                error = GraphErrors.Sparql("Expected integer.");
                return false;
            }
            if (!long.TryParse(_text.AsSpan(start, _i - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                error = GraphErrors.Sparql("Invalid integer literal.");
                return false;
            }
            SkipWs();
            return true;
        }

        /// <summary>
        /// Uses char.IsWhiteSpace, so tabs and line breaks separate tokens just as spaces do.
        /// </summary>
        private void SkipWs()
        {
            while (_i < _text.Length && char.IsWhiteSpace(_text[_i])) _i++;
        }

        /// <summary>
        /// Uses char.IsLetter, so any Unicode letter can start an identifier, as can '_'.
        /// </summary>
        private static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';

        /// <summary>
        /// '-' and ':' are not identifier parts. That is why "_:" peeks as "_" and "en-GB" is not
        /// read as a single identifier.
        /// </summary>
        private static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_';
    }
}
