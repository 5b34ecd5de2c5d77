/*
 * Turns a Cypher query string into a GraphCypherAst.Query or into an error Result, without
 * throwing on bad syntax. TryParse walks the clauses in a fixed order: MATCH with a start node and
 * up to five hops, then optional WHERE, required RETURN, optional HAVING, ORDER BY, SKIP and
 * LIMIT, and finally end of input. PatternOps reads node and relationship patterns and ClauseOps
 * reads the clauses. Both drive one shared Lexer, whose cursor only moves forward as tokens are
 * consumed. The first failing step's error is returned at once and parsing stops there.
 */
using System.Collections.Immutable;
using System.Globalization;
using Robotico.Result;
using Robotico.Result.Errors;
using static PelraNor.Query.GraphCypherAst;

namespace PelraNor.Query;

/// <summary>
/// Parses a subset of Cypher: MATCH chain, optional WHERE, RETURN with optional aggregates.
/// Property values: quoted strings, decimal integers, true/false.
/// </summary>
internal static class GraphCypherParser
{
    /// <summary>
    /// Each step either advances the shared lexer or returns its error unchanged. Clauses must
    /// appear in exactly this order, so for example WHERE after RETURN is rejected by the final
    /// end-of-input check.
    /// </summary>
    internal static Result<GraphCypherAst.Query> TryParse(string cypher)
    {
        ArgumentNullException.ThrowIfNull(cypher);
        // The constructor skips leading whitespace, so a query may start with spaces or newlines.
        var lex = new Lexer(cypher);

        // Keyword matching is case-insensitive, so "match" and "Match" are accepted too.
        if (!lex.TryMatch("MATCH", out var matchErr))
            return Result.Error<GraphCypherAst.Query>(matchErr!);

        var startResult = PatternOps.TryParseNode(lex);
        if (!startResult.IsSuccess(out var start, out var nodeErr))
            return Result.Error<GraphCypherAst.Query>(nodeErr!);

        var hopsBuilder = ImmutableArray.CreateBuilder<Hop>();
        // Peek yields "-" only when the dash is not followed by a digit, so each loop turn starts
        // a "-[...]->" hop rather than a negative number.
        while (lex.Peek == "-")
        {
            var hopResult = PatternOps.TryParseHop(lex);
            if (!hopResult.IsSuccess(out var hop, out var hopErr))
                return Result.Error<GraphCypherAst.Query>(hopErr!);
            hopsBuilder.Add(hop);
            // The count is checked after each add, so a sixth hop fails while exactly five hops
            // pass.
            if (hopsBuilder.Count > 5)
            {
                return Result.Error<GraphCypherAst.Query>(
                    GraphErrors.Cypher(
                        "Path patterns longer than 5 hops are not supported."));
            }
        }

        var whereList = ImmutableArray<WherePredicate>.Empty;
        if (lex.PeekEquals("WHERE"))
        {
            // The WHERE keyword is consumed here because TryParseWhere starts reading at the first
            // identifier.
            lex.Consume();
            var whereResult = ClauseOps.TryParseWhere(lex);
            if (!whereResult.IsSuccess(out whereList, out var wErr))
                return Result.Error<GraphCypherAst.Query>(wErr!);
        }

        if (!lex.TryMatch("RETURN", out var retErr))
            return Result.Error<GraphCypherAst.Query>(retErr!);

        // At least one return item is required, since TryParseReturnList always parses one item
        // before checking for a comma.
        var returns = ClauseOps.TryParseReturnList(lex);
        if (!returns.IsSuccess(out var returnItems, out var retListErr))
            return Result.Error<GraphCypherAst.Query>(retListErr!);

        var having = ImmutableArray<HavingPredicate>.Empty;
        if (lex.PeekEquals("HAVING"))
        {
            // HAVING is allowed only when some RETURN item is an aggregate. The keyword itself is
            // left in place for TryParseHaving to match.
            if (!returnItems.Any(i => i is ReturnAggregate))
                return Result.Error<GraphCypherAst.Query>(GraphErrors.Cypher("HAVING requires an aggregate RETURN."));
            var havingResult = ClauseOps.TryParseHaving(lex);
            if (!havingResult.IsSuccess(out having, out var hErr))
                return Result.Error<GraphCypherAst.Query>(hErr!);
        }

        var orderBy = ImmutableArray<OrderByItem>.Empty;
        if (lex.PeekEquals("ORDER"))
        {
            // The ORDER keyword is still unread here, and TryParseOrderBy matches both ORDER and
            // BY itself.
            var ordResult = ClauseOps.TryParseOrderBy(lex);
            if (!ordResult.IsSuccess(out orderBy, out var ordErr))
                return Result.Error<GraphCypherAst.Query>(ordErr!);
        }

        // This always runs; when neither keyword is present it succeeds with both values null.
        var slResult = ClauseOps.TryParseSkipLimit(lex);
        if (!slResult.IsSuccess(out var skipLimit, out var slErr))
            return Result.Error<GraphCypherAst.Query>(slErr!);

        // Anything left over is an error. For example, "LIMIT 5 SKIP 2" fails at SKIP, because
        // SKIP must come before LIMIT.
        if (!lex.IsEof)
            return Result.Error<GraphCypherAst.Query>(GraphErrors.Cypher($"Unexpected token '{lex.Peek}'."));

        // start is non-null here, since TryParseNode succeeded.
        return Result.Success(new GraphCypherAst.Query(
            start!,
            hopsBuilder.ToImmutable(),
            whereList,
            returnItems,
            having,
            orderBy,
            skipLimit.Skip,
            skipLimit.Limit));
    }

    private static class ClauseOps
    {
        /// <summary>
        /// SKIP is read before LIMIT, and each is optional. Values are read as long and must lie in
        /// 0..int.MaxValue, so "SKIP -1" lexes as -1 and is then rejected as out of range.
        /// </summary>
        public static Result<(int? Skip, int? Limit)> TryParseSkipLimit(Lexer lex)
        {
            int? skip = null;
            int? limit = null;
            if (lex.PeekEquals("SKIP"))
            {
                lex.Consume();
                if (!lex.TryReadInteger(out var n, out var e))
                    return Result.Error<(int?, int?)>(e!);
                // The range is checked while n is still a long, so the int cast below cannot wrap.
                if (n < 0 || n > int.MaxValue)
                    return Result.Error<(int?, int?)>(GraphErrors.Cypher("SKIP out of range."));
                skip = (int)n;
            }

            if (lex.PeekEquals("LIMIT"))
            {
                lex.Consume();
                if (!lex.TryReadInteger(out var n, out var e))
                    return Result.Error<(int?, int?)>(e!);
                if (n < 0 || n > int.MaxValue)
                    return Result.Error<(int?, int?)>(GraphErrors.Cypher("LIMIT out of range."));
                limit = (int)n;
            }

            return Result.Success((skip, limit));
        }

        /// <summary>
        /// Parses "HAVING head[.tail] op literal" terms joined by AND. The head may be a return
        /// alias such as "total" or a variable with a property such as "n.age"; either way it is
        /// stored as read.
        /// </summary>
        public static Result<ImmutableArray<HavingPredicate>> TryParseHaving(Lexer lex)
        {
            if (!lex.TryMatch("HAVING", out var e))
                return Result.Error<ImmutableArray<HavingPredicate>>(e!);
            var builder = ImmutableArray.CreateBuilder<HavingPredicate>();
            while (true)
            {
                if (!lex.TryReadIdent(out var head, out var idErr))
                    return Result.Error<ImmutableArray<HavingPredicate>>(idErr!);
                // tail stays null when no dot follows the head, for example in "HAVING total > 3".
                string? tail = null;
                if (lex.Peek == ".")
                {
                    lex.Consume();
                    if (!lex.TryReadIdent(out tail, out var tErr))
                        return Result.Error<ImmutableArray<HavingPredicate>>(tErr!);
                }

                if (!lex.TryReadCompareOp(out var op, out var opErr))
                    return Result.Error<ImmutableArray<HavingPredicate>>(opErr!);
                var rightResult = TryParseLiteral(lex);
                if (!rightResult.IsSuccess(out var right, out var rErr))
                    return Result.Error<ImmutableArray<HavingPredicate>>(rErr!);
                builder.Add(new HavingPredicate(head!, tail, op, right!));
                // Only AND joins terms, and the loop ends at the first term not followed by AND.
                if (!lex.PeekEquals("AND"))
                    break;
                lex.Consume();
            }

            return Result.Success(builder.ToImmutable());
        }

        /// <summary>
        /// Parses "ORDER BY var[.prop] [ASC|DESC]" items separated by commas. For example, "ORDER
        /// BY n.age DESC, m" gives (n, age, false) and (m, null, true).
        /// </summary>
        public static Result<ImmutableArray<OrderByItem>> TryParseOrderBy(Lexer lex)
        {
            if (!lex.TryMatch("ORDER", out var ordErr))
                return Result.Error<ImmutableArray<OrderByItem>>(ordErr!);
            if (!lex.TryMatch("BY", out var byErr))
                return Result.Error<ImmutableArray<OrderByItem>>(byErr!);
            var builder = ImmutableArray.CreateBuilder<OrderByItem>();
            while (true)
            {
                if (!lex.TryReadIdent(out var v, out var ve))
                    return Result.Error<ImmutableArray<OrderByItem>>(ve!);
                string? prop = null;
                if (lex.Peek == ".")
                {
                    lex.Consume();
                    if (!lex.TryReadIdent(out var p, out var pe))
                        return Result.Error<ImmutableArray<OrderByItem>>(pe!);
                    prop = p;
                }

                // Without an explicit direction an item sorts ascending.
                bool asc = true;
                if (lex.PeekEquals("ASC"))
                {
                    lex.Consume();
                }
                else if (lex.PeekEquals("DESC"))
                {
                    lex.Consume();
                    asc = false;
                }

                builder.Add(new OrderByItem(v!, prop, asc));
                if (lex.Peek != ",")
                    break;
                lex.Consume();
            }

            return Result.Success(builder.ToImmutable());
        }

        /// <summary>
        /// Parses "var.prop op literal" terms joined by AND. The first term's variable becomes the
        /// only one allowed in the rest.
        /// </summary>
        public static Result<ImmutableArray<WherePredicate>> TryParseWhere(Lexer lex)
        {
            var builder = ImmutableArray.CreateBuilder<WherePredicate>();
            string? whereVar = null;
            while (true)
            {
                if (!lex.TryReadIdent(out var v, out var idErr))
                    return Result.Error<ImmutableArray<WherePredicate>>(idErr!);
                if (whereVar is null)
                {
                    whereVar = v;
                }
                else if (!string.Equals(v, whereVar, StringComparison.Ordinal))
                {
                    return Result.Error<ImmutableArray<WherePredicate>>(
                        GraphErrors.Cypher(
                            "WHERE AND predicates must use the same variable in this Cypher subset."));
                }

                // Unlike RETURN, a WHERE term must name a property; a bare variable fails here
                // with "Expected '.'".
                if (!lex.TryMatch(".", out var dotErr))
                    return Result.Error<ImmutableArray<WherePredicate>>(dotErr!);
                if (!lex.TryReadIdent(out var prop, out var pErr))
                    return Result.Error<ImmutableArray<WherePredicate>>(pErr!);
                if (!lex.TryReadCompareOp(out var op, out var opErr))
                    return Result.Error<ImmutableArray<WherePredicate>>(opErr!);
                var litResult = TryParseLiteral(lex);
                if (!litResult.IsSuccess(out var lit, out var lErr))
                    return Result.Error<ImmutableArray<WherePredicate>>(lErr!);
                builder.Add(new WherePredicate(v!, prop!, op, lit!));
                if (!lex.PeekEquals("AND"))
                    break;
                lex.Consume();
            }

            return Result.Success(builder.ToImmutable());
        }

        /// <summary>
        /// Reads comma-separated return items until a token other than a comma follows an item.
        /// </summary>
        public static Result<ImmutableArray<ReturnItem>> TryParseReturnList(Lexer lex)
        {
            var builder = ImmutableArray.CreateBuilder<ReturnItem>();
            while (true)
            {
                var r = TryParseReturnItem(lex);
                if (!r.IsSuccess(out var item, out var e))
                    return Result.Error<ImmutableArray<ReturnItem>>(e!);
                builder.Add(item!);
                if (lex.Peek != ",")
                    break;
                lex.Consume();
            }

            return Result.Success(builder.ToImmutable());
        }

        private static Result<ReturnItem> TryParseReturnItem(Lexer lex)
        {
            // The names are matched case-insensitively, so any item whose first word is count,
            // sum, min, max or avg (in any case) is parsed as an aggregate call.
            if (lex.PeekEquals("count") || lex.PeekEquals("sum") || lex.PeekEquals("min") ||
                lex.PeekEquals("max") || lex.PeekEquals("avg"))
            {
                return TryParseAggregate(lex);
            }

            if (!lex.TryReadIdent(out var v, out var idErr))
                return Result.Error<ReturnItem>(idErr!);

            if (lex.Peek == ".")
            {
                lex.Consume();
                if (!lex.TryReadIdent(out var prop, out var pErr))
                    return Result.Error<ReturnItem>(pErr!);
                return Result.Success<ReturnItem>(new ReturnProperty(v!, prop!));
            }

            return Result.Success<ReturnItem>(new ReturnVariable(v!));
        }

        /// <summary>
        /// Parses "fn(*)", "fn(var)" or "fn(var.prop)" with an optional "AS alias". The caller has
        /// already checked that the next token is one of the five aggregate names.
        /// </summary>
        private static Result<ReturnItem> TryParseAggregate(Lexer lex)
        {
            // The name is lowercased before the switch, so "SUM" maps to Sum.
            var fn = lex.ConsumeIdent();
            var kind = fn.ToLowerInvariant() switch
            {
                "count" => AggregateKind.Count,
                "sum" => AggregateKind.Sum,
                "min" => AggregateKind.Min,
                "max" => AggregateKind.Max,
                "avg" => AggregateKind.Avg,
                _ => AggregateKind.Count,
            };

            if (!lex.TryMatch("(", out var pe))
                return Result.Error<ReturnItem>(pe!);

            string? aggVar = null;
            string? aggProp = null;
            // Only count accepts "*", and in that case both aggVar and aggProp stay null.
            if (lex.Peek == "*")
            {
                if (kind != AggregateKind.Count)
                    return Result.Error<ReturnItem>(GraphErrors.Cypher($"{fn.ToUpperInvariant()}(*) is not supported."));
                lex.Consume();
            }
            else
            {
                if (!lex.TryReadIdent(out var v, out var ve))
                    return Result.Error<ReturnItem>(ve!);
                aggVar = v;
                if (lex.Peek == ".")
                {
                    lex.Consume();
                    if (!lex.TryReadIdent(out var p, out var pe2))
                        return Result.Error<ReturnItem>(pe2!);
                    aggProp = p;
                }
                else if (kind != AggregateKind.Count)
                {
                    return Result.Error<ReturnItem>(GraphErrors.Cypher($"{fn.ToUpperInvariant()} requires a property reference (var.prop)."));
                }
            }

            if (!lex.TryMatch(")", out var pr))
                return Result.Error<ReturnItem>(pr!);

            // The default alias uses the lowercased function name. For example, "SUM(n.age)" gives
            // "sum(n.age)", "count(n)" gives "count(n)" and "COUNT(*)" gives "count(*)".
            string? alias = aggProp is not null
                ? $"{fn.ToLowerInvariant()}({aggVar}.{aggProp})"
                : aggVar is not null
                    ? $"{fn.ToLowerInvariant()}({aggVar})"
                    : $"{fn.ToLowerInvariant()}(*)";

            // An explicit "AS name" replaces the derived alias.
            if (lex.PeekEquals("AS"))
            {
                lex.Consume();
                if (!lex.TryReadIdent(out alias, out var aliasErr))
                    return Result.Error<ReturnItem>(aliasErr!);
            }

            return Result.Success<ReturnItem>(new ReturnAggregate(kind, aggVar, aggProp, alias!));
        }

        /// <summary>
        /// Literals are tried in order: boolean words, quoted strings, then integers.
        /// </summary>
        private static Result<Literal> TryParseLiteral(Lexer lex)
        {
            // true and false are identifier-shaped, so they are checked first. Matching ignores
            // case, so "TRUE" yields true.
            if (lex.PeekEquals("true") || lex.PeekEquals("false"))
            {
                var word = lex.ConsumeIdent();
                return Result.Success<Literal>(new BoolLiteral(word.Equals("true", StringComparison.OrdinalIgnoreCase)));
            }

            if (lex.IsString)
            {
                if (!lex.TryConsumeString(out var s, out var se))
                    return Result.Error<Literal>(se!);
                return Result.Success<Literal>(new StringLiteral(s!));
            }

            // TryReadInteger accepts an optional leading minus, so "-5" becomes IntLiteral(-5).
            if (lex.TryReadInteger(out var n, out var ne))
                return Result.Success<Literal>(new IntLiteral(n));
            return Result.Error<Literal>(ne ?? GraphErrors.Cypher("Expected literal."));
        }
    }

    /// <summary>
    /// A hand-written scanner over the query text. _i is the read position, and every consuming
    /// method ends by skipping whitespace, so after each call _i sits on a non-whitespace character
    /// or at the end.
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

        /// <summary>
        /// Classifies the next token without consuming it. For example, "abc_1 x" gives "abc_1", a
        /// quote gives just the quote character, "42" or "-7" gives "&lt;int&gt;", and "-[" gives
        /// "-". At end of input it gives an empty string.
        /// </summary>
        internal string Peek
        {
            get
            {
                if (IsEof)
                    return string.Empty;
                if (IsIdentStart(_text[_i]))
                {
                    int end = _i + 1;
                    while (end < _text.Length && IsIdentPart(_text[end]))
                        end++;
                    return _text[_i..end];
                }

                if (_text[_i] is '"' or '\'')
                    return _text[_i].ToString();
                // "<int>" marks an integer without scanning it; the actual value is read only by
                // TryReadInteger.
                if (char.IsDigit(_text[_i]) || (_text[_i] == '-' && _i + 1 < _text.Length && char.IsDigit(_text[_i + 1])))
                    return "<int>";
                return _text[_i].ToString();
            }
        }

        internal bool IsIdent => !IsEof && IsIdentStart(_text[_i]);

        internal bool IsString => !IsEof && _text[_i] is '"' or '\'';

        internal bool PeekEquals(string keyword) =>
            Peek.Equals(keyword, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Skips one token of whichever kind Peek reports: a whole identifier, a whole quoted
        /// string, a whole integer, or a single other character. Results and errors of the inner
        /// reads are discarded.
        /// </summary>
        internal void Consume()
        {
            if (IsEof)
                return;
            if (IsIdent)
                ConsumeIdent();
            else if (IsString)
                _ = TryConsumeString(out _, out _);
            else if (Peek == "<int>")
                _ = TryReadInteger(out _, out _);
            else
            {
                _i++;
                SkipWs();
            }
        }

        /// <summary>
        /// A one-character expectation compares the raw character, so "(" matches even when an
        /// identifier follows it directly. A longer one must equal the whole next identifier,
        /// ignoring case, and is consumed as an identifier.
        /// </summary>
        internal bool TryMatch(string expected, out IError? error)
        {
            error = null;
            if (expected.Length == 1)
            {
                if (IsEof || _text[_i] != expected[0])
                {
                    error = GraphErrors.Cypher($"Expected '{expected}'.");
                    return false;
                }

                _i++;
                SkipWs();
                return true;
            }

            if (!PeekEquals(expected))
            {
                error = GraphErrors.Cypher($"Expected '{expected}'.");
                return false;
            }

            ConsumeIdent();
            return true;
        }

        /// <summary>
        /// Two-character operators are tested first, so "&lt;=" is not read as "&lt;" followed by
        /// "=". The accepted forms are =, &lt;&gt;, &lt;, &lt;=, &gt; and &gt;=.
        /// </summary>
        internal bool TryReadCompareOp(out CompareOp op, out IError? error)
        {
            op = CompareOp.Eq;
            error = null;
            if (IsEof)
            {
                error = GraphErrors.Cypher("Expected comparison operator.");
                return false;
            }

            char c = _text[_i];
            char c2 = _i + 1 < _text.Length ? _text[_i + 1] : '\0';
            if (c == '<' && c2 == '>')
            {
                _i += 2;
                SkipWs();
                op = CompareOp.Ne;
                return true;
            }

            if (c == '<' && c2 == '=')
            {
                _i += 2;
                SkipWs();
                op = CompareOp.Lte;
                return true;
            }

            if (c == '>' && c2 == '=')
            {
                _i += 2;
                SkipWs();
                op = CompareOp.Gte;
                return true;
            }

            if (c == '<')
            {
                _i++;
                SkipWs();
                op = CompareOp.Lt;
                return true;
            }

            if (c == '>')
            {
                _i++;
                SkipWs();
                op = CompareOp.Gt;
                return true;
            }

            if (c == '=')
            {
                _i++;
                SkipWs();
                op = CompareOp.Eq;
                return true;
            }

            error = GraphErrors.Cypher($"Expected comparison operator, got '{Peek}'.");
            return false;
        }

        /// <summary>
        /// Always takes the current character, then any following letters, digits or underscores.
        /// Callers check IsIdent or PeekEquals first, so the first character is known to be an
        /// identifier start.
        /// </summary>
        internal string ConsumeIdent()
        {
            int start = _i;
            _i++;
            while (_i < _text.Length && IsIdentPart(_text[_i]))
                _i++;
            var id = _text[start.._i];
            SkipWs();
            return id;
        }

        internal bool TryReadIdent(out string? ident, out IError? error)
        {
            ident = null;
            error = null;
            if (!IsIdent)
            {
                error = GraphErrors.Cypher("Expected identifier.");
                return false;
            }

            ident = ConsumeIdent();
            return true;
        }

        /// <summary>
        /// The closing quote must match the opening one, and characters between them are copied as
        /// they are, with no escape handling. For example, 'a"b' yields a"b.
        /// </summary>
        internal bool TryConsumeString(out string? value, out IError? error)
        {
            value = null;
            error = null;
            if (!IsString)
            {
                error = GraphErrors.Cypher("Expected string literal.");
                return false;
            }

            char q = _text[_i++];
            var sb = new System.Text.StringBuilder();
            while (_i < _text.Length && _text[_i] != q)
                sb.Append(_text[_i++]);
            if (_i >= _text.Length)
            {
                error = GraphErrors.Cypher("Unterminated string literal.");
                return false;
            }

            _i++;
            SkipWs();
            value = sb.ToString();
            return true;
        }

        /// <summary>
        /// Reads an optional minus and a run of digits. If no digit follows, the position is
        /// restored so the caller can report its own error.
        /// </summary>
        internal bool TryReadInteger(out long value, out IError? error)
        {
            value = 0;
            error = null;
            int start = _i;
            if (_i < _text.Length && _text[_i] == '-')
                _i++;
            if (_i >= _text.Length || !char.IsDigit(_text[_i]))
            {
                _i = start;
                error = GraphErrors.Cypher("Expected integer.");
                return false;
            }

            while (_i < _text.Length && char.IsDigit(_text[_i]))
                _i++;

            var span = _text.AsSpan(start, _i - start);
            // A digit run that long.TryParse rejects, such as one beyond long's range, fails here
            // with "Invalid integer literal."
            if (!long.TryParse(span, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                error = GraphErrors.Cypher("Invalid integer literal.");
                return false;
            }

            SkipWs();
            return true;
        }

        private void SkipWs()
        {
            while (_i < _text.Length && char.IsWhiteSpace(_text[_i]))
                _i++;
        }

        /// <summary>
        /// Identifiers start with a letter or underscore and may continue with letters, digits or
        /// underscores.
        /// </summary>
        private static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';

        private static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_';
    }

    private static class PatternOps
    {
        /// <summary>
        /// Accepts "(var:Type)", "(var)", "(:Type)" and "()". Both the variable and the type are
        /// optional and stay null when absent.
        /// </summary>
        public static Result<NodePattern> TryParseNode(Lexer lex)
        {
            if (!lex.TryMatch("(", out var e))
                return Result.Error<NodePattern>(e!);
            string? variable = null;
            if (lex.IsIdent && !lex.PeekEquals(")"))
                variable = lex.ConsumeIdent();
            string? nodeType = null;
            if (lex.Peek == ":")
            {
                lex.Consume();
                if (!lex.TryReadIdent(out nodeType, out var te))
                    return Result.Error<NodePattern>(te!);
            }

            if (!lex.TryMatch(")", out var pe))
                return Result.Error<NodePattern>(pe!);
            return Result.Success(new NodePattern(variable, nodeType));
        }

        /// <summary>
        /// Parses one right-pointing hop of the form "-[:TYPE*min..max]-&gt;(node)" and includes
        /// its end node. The type and the length range are each optional.
        /// </summary>
        public static Result<Hop> TryParseHop(Lexer lex)
        {
            if (!lex.TryMatch("-", out var e1))
                return Result.Error<Hop>(e1 ?? GraphErrors.Cypher("Expected relationship pattern '-['."));
            if (!lex.TryMatch("[", out var e2))
                return Result.Error<Hop>(e2 ?? GraphErrors.Cypher("Expected relationship pattern '-['."));

            string? relType = null;
            if (lex.Peek == ":")
            {
                lex.Consume();
                if (!lex.TryReadIdent(out relType, out var rte))
                    return Result.Error<Hop>(rte!);
            }

            // Without "*" a hop spans exactly one relationship.
            long min = 1;
            long max = 1;
            if (lex.Peek == "*")
            {
                lex.Consume();
                // An integer must follow "*", and "*3" alone means exactly three hops, since max
                // is set equal to min.
                if (!lex.TryReadInteger(out var a, out var ae))
                    return Result.Error<Hop>(ae!);
                min = a;
                max = min;
                // The ".." range separator is read as two single '.' characters, so "*1..3" gives
                // min 1 and max 3.
                if (lex.Peek == ".")
                {
                    lex.Consume();
                    if (!lex.TryMatch(".", out var d2))
                        return Result.Error<Hop>(d2!);
                    if (!lex.TryReadInteger(out var b, out var be))
                        return Result.Error<Hop>(be!);
                    max = b;
                }

                // Both bounds must lie within 1..5 and max must not be below min. For example,
                // "*2..1" and "*0..2" fail.
                if (min < 1 || max < min || max > 5)
                {
                    return Result.Error<Hop>(
                        GraphErrors.Cypher(
                            "Variable-length path bounds must be 1..5."));
                }
            }

            // Only the "]->" closing form is accepted, so every hop points left to right.
            if (!lex.TryMatch("]", out var e3))
                return Result.Error<Hop>(e3 ?? GraphErrors.Cypher("Expected ']->' after relationship."));
            if (!lex.TryMatch("-", out var e4))
                return Result.Error<Hop>(e4 ?? GraphErrors.Cypher("Expected ']->' after relationship."));
            if (!lex.TryMatch(">", out var e5))
                return Result.Error<Hop>(e5 ?? GraphErrors.Cypher("Expected ']->' after relationship."));

            var endResult = TryParseNode(lex);
            if (!endResult.IsSuccess(out var end, out var ne))
                return Result.Error<Hop>(ne!);

            // The bounds were checked to be within 1..5 whenever "*" was given, and otherwise they
            // are 1, so the int casts cannot overflow.
            return Result.Success(new Hop(relType, (int)min, (int)max, end!));
        }
    }
}
