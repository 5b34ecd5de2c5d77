/*
 * Parses a small Gremlin subset by hand: a fixed g.V() prefix, then a loop over dot-separated
 * steps that builds one query value. A single Lexer holds the cursor over the text and is shared
 * by the step parsers. Every consuming Lexer call skips trailing whitespace, so the next peek
 * starts on a token or at the end. ChainOps collects step state in locals and hands that state to
 * TerminalOps, which rejects repeated or conflicting terminal steps. Keywords are matched
 * case-insensitively, and the first error ends the parse as a Result error.
 */
namespace PelraNor.Gremlin;

using Robotico.Result;
using Robotico.Result.Errors;
using System.Collections.Immutable;
using System.Globalization;

/// <summary>
/// Tiny Gremlin subset parser: g.V().hasLabel('L').has('p', v)...
/// </summary>
internal static class GraphGremlinParser
{
    /// <summary>
    /// The prefix must be exactly g, '.', V, '(' and ')', and each failed match returns that
    /// match's own "Expected" error. A bare "g.V()" reaches the tail at end of input, so it still
    /// fails there because no has() step was given.
    /// </summary>
    internal static Result<GraphGremlinAst.Query> TryParse(string gremlin)
    {
        ArgumentNullException.ThrowIfNull(gremlin);

        var lex = new Lexer(gremlin);
        // Peek reads the whole identifier, so input that starts with "gx" fails here instead of
        // matching a leading g.
        if (!lex.TryMatchIdent("g", out var e1))
        {
            return Result.Error<GraphGremlinAst.Query>(e1!);
        }

        if (!lex.TryMatch(".", out var e2))
        {
            return Result.Error<GraphGremlinAst.Query>(e2!);
        }

        if (!lex.TryMatchIdent("V", out var e3))
        {
            return Result.Error<GraphGremlinAst.Query>(e3!);
        }

        if (!lex.TryMatch("(", out var e4))
        {
            return Result.Error<GraphGremlinAst.Query>(e4!);
        }

        if (!lex.TryMatch(")", out var e5))
        {
            return Result.Error<GraphGremlinAst.Query>(e5!);
        }

        return ChainOps.TryParseTail(lex);
    }

    // ======================================================================
    // Chain accumulation operations (hasLabel, has, order, then terminal dispatch)
    // ======================================================================
    private static class ChainOps
    {
        /// <summary>
        /// Each pass of the loop needs a '.' and then one known step name. Steps may come in any
        /// order, and the terminal-step conflicts are checked only against the steps seen so far.
        /// Text left after g.V() that does not start with '.' fails with "Expected '.'".
        /// </summary>
        public static Result<GraphGremlinAst.Query> TryParseTail(Lexer lex)
        {
            string? label = null;
            // The builder keeps has() predicates in the order they appear in the text.
            var predicates = ImmutableArray.CreateBuilder<GraphGremlinAst.HasPredicate>();
            // The comparison is ordinal, so has('Name',…) and has('name',…) count as different
            // properties and do not trigger the duplicate error.
            var props = new HashSet<string>(StringComparer.Ordinal);
            GraphGremlinAst.OrderBySpec? order = null;
            var count = false;
            string? valuesProp = null;
            string? groupProp = null;
            int? limit = null;

            while (!lex.IsEof)
            {
                if (!lex.TryMatch(".", out var e))
                {
                    return Result.Error<GraphGremlinAst.Query>(e!);
                }

                // A plain "has" never matches here, because Peek returns the full identifier
                // "hasLabel", so the order of these keyword checks does not matter.
                if (lex.PeekEquals("hasLabel"))
                {
                    lex.ConsumeIdent();
                    // A second hasLabel is rejected after its name is consumed but before its
                    // argument is parsed.
                    if (label is not null)
                    {
                        return Result.Error<GraphGremlinAst.Query>(
                            GraphErrors.Gremlin("hasLabel() may appear at most once."));
                    }
                    var labelResult = TryParseParenString(lex);
                    if (!labelResult.IsSuccess(out label, out var e2))
                    {
                        return Result.Error<GraphGremlinAst.Query>(e2!);
                    }
                }
                else if (lex.PeekEquals("has"))
                {
                    var predicateResult = TryParseHasStep(lex, props);
                    if (!predicateResult.IsSuccess(out var predicate, out var e2))
                    {
                        return Result.Error<GraphGremlinAst.Query>(e2!);
                    }
                    predicates.Add(predicate!);
                }
                else if (lex.PeekEquals("order"))
                {
                    var orderResult = TryParseOrder(lex);
                    if (!orderResult.IsSuccess(out var orderSpec, out var e2))
                    {
                        return Result.Error<GraphGremlinAst.Query>(e2!);
                    }
                    // The duplicate check runs after parsing, so a badly formed second order()
                    // step reports its syntax error first.
                    if (order is not null)
                    {
                        return Result.Error<GraphGremlinAst.Query>(
                            GraphErrors.Gremlin("order() may appear at most once."));
                    }
                    order = orderSpec;
                }
                else if (lex.PeekEquals("count"))
                {
                    var countResult = TerminalOps.TryParseCountStep(lex, count, valuesProp, groupProp);
                    if (!countResult.IsSuccess(out _, out var e2))
                    {
                        return Result.Error<GraphGremlinAst.Query>(e2!);
                    }
                    // The flag is set only after TerminalOps has accepted the step, so later
                    // terminal steps see it.
                    count = true;
                }
                else if (lex.PeekEquals("values"))
                {
                    var valuesResult = TerminalOps.TryParseValuesStep(lex, count, valuesProp, groupProp);
                    if (!valuesResult.IsSuccess(out var prop, out var e2))
                    {
                        return Result.Error<GraphGremlinAst.Query>(e2!);
                    }
                    valuesProp = prop;
                }
                else if (lex.PeekEquals("groupCount"))
                {
                    var groupResult = TerminalOps.TryParseGroupCountStep(lex, count, valuesProp, groupProp);
                    if (!groupResult.IsSuccess(out var prop, out var e2))
                    {
                        return Result.Error<GraphGremlinAst.Query>(e2!);
                    }
                    groupProp = prop;
                }
                else if (lex.PeekEquals("limit"))
                {
                    var limitResult = TerminalOps.TryParseLimitStep(lex);
                    if (!limitResult.IsSuccess(out var lim, out var e2))
                    {
                        return Result.Error<GraphGremlinAst.Query>(e2!);
                    }
                    // Like order(), a second limit() is parsed fully before it is rejected as a
                    // duplicate.
                    if (limit is not null)
                    {
                        return Result.Error<GraphGremlinAst.Query>(
                            GraphErrors.Gremlin("limit() may appear at most once."));
                    }
                    limit = lim;
                }
                else
                {
                    // The step name shown comes from Peek, so a digit shows as "<int>". A trailing
                    // dot, as in "g.V().has('a',1).", reaches here at end of input and reports an
                    // empty step name.
                    return Result.Error<GraphGremlinAst.Query>(
                        GraphErrors.Gremlin($"Unsupported step '{lex.Peek}'."));
                }
            }

            // At least one has() predicate is required; label, order, terminals and limit are all
            // optional.
            if (predicates.Count == 0)
            {
                return Result.Error<GraphGremlinAst.Query>(
                    GraphErrors.Gremlin("Gremlin subset requires has(property, value)."));
            }

            return Result.Success<GraphGremlinAst.Query>(
                new GraphGremlinAst.Query(
                    label,
                    predicates.ToImmutable(),
                    order,
                    count,
                    valuesProp,
                    groupProp,
                    limit));
        }

        /// <summary>
        /// Parses has('property', literal). The property is recorded in the shared set as soon as
        /// it is read, so a repeat such as has('age',1).has('age',2) fails on the second step.
        /// </summary>
        private static Result<GraphGremlinAst.HasPredicate> TryParseHasStep(
            Lexer lex,
            HashSet<string> seenProps)
        {
            lex.ConsumeIdent(); // has
            if (!lex.TryMatch("(", out var e1))
            {
                return Result.Error<GraphGremlinAst.HasPredicate>(e1!);
            }

            if (!lex.TryReadString(out var property, out var e2))
            {
                return Result.Error<GraphGremlinAst.HasPredicate>(e2!);
            }

            if (!seenProps.Add(property))
            {
                return Result.Error<GraphGremlinAst.HasPredicate>(
                    GraphErrors.Gremlin($"Duplicate has() property '{property}'."));
            }

            if (!lex.TryMatch(",", out var e3))
            {
                return Result.Error<GraphGremlinAst.HasPredicate>(e3!);
            }

            var literalResult = TryParseLiteral(lex);
            if (!literalResult.IsSuccess(out var literal, out var e4))
            {
                return Result.Error<GraphGremlinAst.HasPredicate>(e4!);
            }

            if (!lex.TryMatch(")", out var e5))
            {
                return Result.Error<GraphGremlinAst.HasPredicate>(e5!);
            }

            return Result.Success<GraphGremlinAst.HasPredicate>(
                new GraphGremlinAst.HasPredicate(property, literal!));
        }

        /// <summary>
        /// Parses order().by('property') with an optional bare asc or desc keyword after a comma.
        /// Ascending is the default, for example order().by('age') gives ascending and
        /// order().by('age', DESC) gives descending.
        /// </summary>
        private static Result<GraphGremlinAst.OrderBySpec> TryParseOrder(Lexer lex)
        {
            lex.ConsumeIdent(); // order
            if (!lex.TryMatch("(", out var e1))
            {
                return Result.Error<GraphGremlinAst.OrderBySpec>(e1!);
            }

            if (!lex.TryMatch(")", out var e2))
            {
                return Result.Error<GraphGremlinAst.OrderBySpec>(e2!);
            }

            if (!lex.TryMatch(".", out var e3))
            {
                return Result.Error<GraphGremlinAst.OrderBySpec>(e3!);
            }

            if (!lex.TryMatchIdent("by", out var e4))
            {
                return Result.Error<GraphGremlinAst.OrderBySpec>(e4!);
            }

            if (!lex.TryMatch("(", out var e5))
            {
                return Result.Error<GraphGremlinAst.OrderBySpec>(e5!);
            }

            if (!lex.TryReadString(out var property, out var e6))
            {
                return Result.Error<GraphGremlinAst.OrderBySpec>(e6!);
            }

            var ascending = true;
            // Peek returns ',' as a single-character token, and Consume moves past it and skips
            // whitespace.
            if (lex.PeekEquals(","))
            {
                lex.Consume();
                if (lex.PeekEquals("desc"))
                {
                    lex.ConsumeIdent();
                    ascending = false;
                }
                else if (lex.PeekEquals("asc"))
                {
                    lex.ConsumeIdent();
                }
                else
                {
                    return Result.Error<GraphGremlinAst.OrderBySpec>(
                        GraphErrors.Gremlin("order().by direction must be asc or desc."));
                }
            }

            if (!lex.TryMatch(")", out var e7))
            {
                return Result.Error<GraphGremlinAst.OrderBySpec>(e7!);
            }

            return Result.Success<GraphGremlinAst.OrderBySpec>(
                new GraphGremlinAst.OrderBySpec(property, ascending));
        }

        /// <summary>
        /// Reads a parenthesised quoted string such as ('person'); hasLabel, values and
        /// groupCount().by all use it for their single name argument.
        /// </summary>
        internal static Result<string> TryParseParenString(Lexer lex)
        {
            if (!lex.TryMatch("(", out var e1))
            {
                return Result.Error<string>(e1!);
            }

            if (!lex.TryReadString(out var value, out var e2))
            {
                return Result.Error<string>(e2!);
            }

            if (!lex.TryMatch(")", out var e3))
            {
                return Result.Error<string>(e3!);
            }

            return Result.Success<string>(value);
        }

        /// <summary>
        /// Tries a boolean first, then a quoted string, then an integer. true and false are bare
        /// identifiers matched in any case, so TRUE yields a true BoolLiteral.
        /// </summary>
        private static Result<GraphGremlinAst.Literal> TryParseLiteral(Lexer lex)
        {
            if (lex.PeekEquals("true") || lex.PeekEquals("false"))
            {
                var isTrue = lex.ConsumeIdent().Equals("true", StringComparison.OrdinalIgnoreCase);
                return Result.Success<GraphGremlinAst.Literal>(new GraphGremlinAst.BoolLiteral(isTrue));
            }

            if (lex.IsString)
            {
                if (!lex.TryReadString(out var s, out var e1))
                {
                    return Result.Error<GraphGremlinAst.Literal>(e1!);
                }

                return Result.Success<GraphGremlinAst.Literal>(new GraphGremlinAst.StringLiteral(s));
            }

            // Any other identifier, such as has('a', x), reaches this point and fails with the
            // integer reader's "Expected integer." error.
            if (lex.TryReadInteger(out var n, out var e))
            {
                return Result.Success<GraphGremlinAst.Literal>(new GraphGremlinAst.IntLiteral(n));
            }

            return Result.Error<GraphGremlinAst.Literal>(e ?? GraphErrors.Gremlin("Expected literal."));
        }
    }

    // ======================================================================
    // Minimal lexer (identifiers, strings, integers, punctuation)
    // ======================================================================
    private sealed class Lexer
    {
        /// <summary>
        /// _i is the only cursor. After construction and after every consuming call it sits on a
        /// non-whitespace character or at the end of the text.
        /// </summary>
        private readonly string _text;
        private int _i;

        internal Lexer(string text)
        {
            _text = text;
            SkipWs();
        }

        internal bool IsEof => _i >= _text.Length;

        internal bool IsString => !IsEof && (_text[_i] == '"' || _text[_i] == '\'');

        /// <summary>
        /// Classifies the next token without moving the cursor. For an identifier it returns the
        /// whole identifier, for a quote it returns the quote character, for a digit or a '-'
        /// followed by a digit it returns the "&lt;int&gt;" marker, and otherwise it returns the
        /// single character. For example, "-5" gives "&lt;int&gt;" but "-x" gives "-".
        /// </summary>
        internal string Peek
        {
            get
            {
                if (IsEof)
                {
                    return string.Empty;
                }

                if (IsIdentStart(_text[_i]))
                {
                    var j = _i + 1;
                    while (j < _text.Length && IsIdentPart(_text[j]))
                    {
                        j++;
                    }

                    return _text[_i..j];
                }

                if (_text[_i] == '"' || _text[_i] == '\'')
                {
                    return _text[_i].ToString();
                }

                if (char.IsDigit(_text[_i]) || (_text[_i] == '-' && _i + 1 < _text.Length && char.IsDigit(_text[_i + 1])))
                {
                    return "<int>";
                }

                return _text[_i].ToString();
            }
        }

        internal bool PeekEquals(string keyword) =>
            Peek.Equals(keyword, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Precondition: the cursor is on an identifier start, which callers ensure by matching a
        /// keyword with PeekEquals first. The first character is taken without a check, then
        /// identifier characters are consumed.
        /// </summary>
        internal string ConsumeIdent()
        {
            var start = _i;
            _i++;
            while (_i < _text.Length && IsIdentPart(_text[_i]))
            {
                _i++;
            }

            var result = _text[start.._i];
            SkipWs();
            return result;
        }

        /// <summary>
        /// Moves past one token of any kind and discards any read error. In this parser it only
        /// skips the ',' in order().by.
        /// </summary>
        internal void Consume()
        {
            if (IsEof)
            {
                return;
            }

            if (IsIdentStart(_text[_i]))
            {
                ConsumeIdent();
                return;
            }

            if (IsString)
            {
                _ = TryReadString(out _, out _);
                return;
            }

            if (Peek == "<int>")
            {
                _ = TryReadInteger(out _, out _);
                return;
            }

            _i++;
            SkipWs();
        }

        /// <summary>
        /// A one-character expectation is compared exactly with the raw character. Longer
        /// expectations go to the case-insensitive identifier match.
        /// </summary>
        internal bool TryMatch(string expected, out IError? error)
        {
            error = null;
            if (expected.Length == 1)
            {
                if (IsEof || _text[_i] != expected[0])
                {
                    error = GraphErrors.Gremlin($"Expected '{expected}'.");
                    return false;
                }

                _i++;
                SkipWs();
                return true;
            }

            return TryMatchIdent(expected, out error);
        }

        /// <summary>
        /// Compares the whole identifier with the expected word, so "count" does not match
        /// "counter".
        /// </summary>
        internal bool TryMatchIdent(string expected, out IError? error)
        {
            error = null;
            if (!PeekEquals(expected))
            {
                error = GraphErrors.Gremlin($"Expected '{expected}'.");
                return false;
            }

            ConsumeIdent();
            return true;
        }

        /// <summary>
        /// Accepts either quote character, and the closing quote must be the same one. Characters
        /// between the quotes are copied as they are, with no escape handling, so "it's" keeps its
        /// apostrophe and '' yields an empty string.
        /// </summary>
        internal bool TryReadString(out string value, out IError? error)
        {
            value = null!;
            error = null;
            if (!IsString)
            {
                error = GraphErrors.Gremlin("Expected string literal.");
                return false;
            }

            var quote = _text[_i++];
            var sb = new System.Text.StringBuilder();
            while (_i < _text.Length && _text[_i] != quote)
            {
                sb.Append(_text[_i++]);
            }

            if (_i >= _text.Length)
            {
                error = GraphErrors.Gremlin("Unterminated string literal.");
                return false;
            }

            _i++; // closing quote
            SkipWs();
            value = sb.ToString();
            return true;
        }

        /// <summary>
        /// Reads an optional '-' followed by digits; a '+' sign is not accepted. When no digit
        /// follows, the cursor is put back to where it started.
        /// </summary>
        internal bool TryReadInteger(out long value, out IError? error)
        {
            value = 0L;
            error = null;
            var start = _i;
            if (_i < _text.Length && _text[_i] == '-')
            {
                _i++;
            }

            if (_i >= _text.Length || !char.IsDigit(_text[_i]))
            {
                _i = start;
                error = GraphErrors.Gremlin("Expected integer.");
                return false;
            }

            while (_i < _text.Length && char.IsDigit(_text[_i]))
            {
                _i++;
            }

            // The scanned text holds only '-' and digits, so the parse can only fail on overflow,
            // for example 99999999999999999999 exceeds the long range.
            if (!long.TryParse(_text.AsSpan(start, _i - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                error = GraphErrors.Gremlin("Invalid integer literal.");
                return false;
            }

            SkipWs();
            return true;
        }


        /// <summary>
        /// char.IsWhiteSpace treats tabs and newlines as spaces, so a query may span several lines.
        /// </summary>
        private void SkipWs()
        {
            while (_i < _text.Length && char.IsWhiteSpace(_text[_i]))
            {
                _i++;
            }
        }

        /// <summary>
        /// Letters include non-ASCII letters, and digits are allowed only after the first
        /// character.
        /// </summary>
        private static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';

        private static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_';
    }

    // ======================================================================
    // Terminal step operations
    // ======================================================================
    private static class TerminalOps
    {
        /// <summary>
        /// Checks the count() syntax first, then a repeated count(), then a conflict with values or
        /// groupCount. The true result only marks success, and the caller discards it.
        /// </summary>
        public static Result<bool> TryParseCountStep(
            Lexer lex,
            bool alreadyCount,
            string? valuesProperty,
            string? groupCountProperty)
        {
            lex.ConsumeIdent(); // count
            if (!lex.TryMatch("(", out var e1))
            {
                return Result.Error<bool>(e1!);
            }

            if (!lex.TryMatch(")", out var e2))
            {
                return Result.Error<bool>(e2!);
            }

            if (alreadyCount)
            {
                return Result.Error<bool>(
                    GraphErrors.Gremlin("count() may appear at most once."));
            }

            var conflict = TryRejectTerminalConflict("count()", valuesProperty, groupCountProperty);
            if (conflict.IsError(out var e3))
            {
                return Result.Error<bool>(e3!);
            }

            return Result.Success<bool>(true);
        }

        /// <summary>
        /// values('p') is rejected when it repeats or when count() or groupCount() came earlier.
        /// The values slot is passed as null to the shared check because it was already checked
        /// just above.
        /// </summary>
        public static Result<string> TryParseValuesStep(
            Lexer lex,
            bool count,
            string? valuesProperty,
            string? groupCountProperty)
        {
            lex.ConsumeIdent(); // values
            var propResult = ChainOps.TryParseParenString(lex);
            if (!propResult.IsSuccess(out var property, out var e1))
            {
                return Result.Error<string>(e1!);
            }

            if (valuesProperty is not null)
            {
                return Result.Error<string>(
                    GraphErrors.Gremlin("values() may appear at most once."));
            }

            if (count)
            {
                return Result.Error<string>(
                    GraphErrors.Gremlin("Terminal steps count()/values()/groupCount() are mutually exclusive."));
            }

            var conflict = TryRejectTerminalConflict("values()", null, groupCountProperty);
            if (conflict.IsError(out var e2))
            {
                return Result.Error<string>(e2!);
            }

            return Result.Success<string>(property);
        }

        /// <summary>
        /// Parses groupCount().by('p'), then runs the same repeat and conflict checks as values().
        /// For example, .values('a').groupCount().by('b') fails here with "(got groupCount())".
        /// </summary>
        public static Result<string> TryParseGroupCountStep(
            Lexer lex,
            bool count,
            string? valuesProperty,
            string? groupCountProperty)
        {
            lex.ConsumeIdent(); // groupCount
            if (!lex.TryMatch("(", out var e1))
            {
                return Result.Error<string>(e1!);
            }

            if (!lex.TryMatch(")", out var e2))
            {
                return Result.Error<string>(e2!);
            }

            if (!lex.TryMatch(".", out var e3))
            {
                return Result.Error<string>(e3!);
            }

            if (!lex.TryMatchIdent("by", out var e4))
            {
                return Result.Error<string>(e4!);
            }

            var propResult = ChainOps.TryParseParenString(lex);
            if (!propResult.IsSuccess(out var property, out var e5))
            {
                return Result.Error<string>(e5!);
            }

            if (groupCountProperty is not null)
            {
                return Result.Error<string>(
                    GraphErrors.Gremlin("groupCount() may appear at most once."));
            }

            if (count)
            {
                return Result.Error<string>(
                    GraphErrors.Gremlin("Terminal steps count()/values()/groupCount() are mutually exclusive."));
            }

            var conflict = TryRejectTerminalConflict("groupCount()", valuesProperty, null);
            if (conflict.IsError(out var e6))
            {
                return Result.Error<string>(e6!);
            }

            return Result.Success<string>(property);
        }

        /// <summary>
        /// The range check runs before ')', so limit(0) is accepted while limit(-1) and
        /// limit(3000000000) are rejected.
        /// </summary>
        public static Result<int> TryParseLimitStep(Lexer lex)
        {
            lex.ConsumeIdent(); // limit
            if (!lex.TryMatch("(", out var e1))
            {
                return Result.Error<int>(e1!);
            }

            if (!lex.TryReadInteger(out var n, out var e2))
            {
                return Result.Error<int>(e2!);
            }

            if (n is < 0 or > int.MaxValue)
            {
                return Result.Error<int>(GraphErrors.Gremlin("limit out of range."));
            }

            if (!lex.TryMatch(")", out var e3))
            {
                return Result.Error<int>(e3!);
            }

            return Result.Success<int>((int)n);
        }

        /// <summary>
        /// Fails if either values or groupCount is already set. Callers pass null for the slot they
        /// have already checked themselves, and the message names the incoming step.
        /// </summary>
        private static Result TryRejectTerminalConflict(
            string incoming,
            string? valuesProperty,
            string? groupCountProperty)
        {
            if (valuesProperty is not null || groupCountProperty is not null)
            {
                return Result.Error(GraphErrors.Gremlin(
                    $"Terminal steps count()/values()/groupCount() are mutually exclusive (got {incoming})."));
            }

            return Result.Success();
        }
    }
}
