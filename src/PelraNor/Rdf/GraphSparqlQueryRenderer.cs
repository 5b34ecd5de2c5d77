/*
 * Renders a list of parsed graph patterns, plus optional seed bindings, as the text of a SPARQL
 * SELECT query written into one StringBuilder. TryRenderSelect writes the query head, adds a
 * VALUES block for the seed, then hands each pattern to TryAppendPattern. That method recurses
 * into nested groups and dispatches to helpers for triples, property paths, filter expressions and
 * terms. Every helper appends to the shared builder and returns a Result. The first error stops
 * rendering and is passed up unchanged, and shapes the renderer does not know produce a Sparql
 * error rather than an exception.
 */
using System.Globalization;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Rdf;

internal static class GraphSparqlQueryRenderer
{
	/// <summary>
	/// Returns text only when every piece renders; any error leaves the half-built builder unused.
	/// Example: seed {x: IRI a} and one triple ?x with path IRI p and object ?o gives "SELECT *
	/// WHERE { VALUES (?x) { (&lt;a&gt;) } ?x &lt;p&gt; ?o .  }", with a double space before the
	/// closing brace because both the pattern and the closing step add a space.
	/// </summary>
	internal static Result<string> TryRenderSelect(
		System.Collections.Immutable.ImmutableArray<GraphSparqlAst.GraphPattern> patterns,
		IReadOnlyDictionary<string, RdfTerm> seed)
	{
		StringBuilder sb = new("SELECT * WHERE {");

		// An empty seed writes no VALUES block at all.
		if (seed.Count > 0)
		{
			Result valuesOk = TryAppendValues(sb, seed);
			if (valuesOk.IsError(out IError? error))
			{
				return Result.Error<string>(error);
			}
		}

		foreach (GraphSparqlAst.GraphPattern pattern in patterns)
		{
			Result patternOk = TryAppendPattern(sb, pattern);
			if (patternOk.IsError(out IError? error))
			{
				return Result.Error<string>(error);
			}
		}

		sb.Append(" }");
		return Result.Success(sb.ToString());
	}

	/// <summary>
	/// Writes a single-row VALUES block with one column per seed entry: first every key as a
	/// variable, then every value as a term, each list walked in the dictionary's own enumeration
	/// order.
	/// </summary>
	private static Result TryAppendValues(StringBuilder sb, IReadOnlyDictionary<string, RdfTerm> seed)
	{
		sb.Append(" VALUES (");
		bool first = true;
		foreach (string name in seed.Keys)
		{
			if (!first)
			{
				sb.Append(' ');
			}

			first = false;
			sb.Append('?').Append(name);
		}

		sb.Append(") { (");
		first = true;
		foreach (RdfTerm term in seed.Values)
		{
			if (!first)
			{
				sb.Append(' ');
			}

			first = false;
			// Seed values are RdfTerm instances, not AST terms, so they go through TryAppendTerm,
			// which has no variable case.
			Result termOk = TryAppendTerm(sb, term);
			if (termOk.IsError(out IError? error))
			{
				return Result.Error(error);
			}
		}

		sb.Append(") } ");
		return Result.Success();
	}

	/// <summary>
	/// Each case appends its text followed by a trailing space, so sibling patterns stay separated.
	/// Container cases (SERVICE, OPTIONAL, group, UNION, GRAPH) recurse back into this method for
	/// their inner patterns.
	/// </summary>
	private static Result TryAppendPattern(StringBuilder sb, GraphSparqlAst.GraphPattern pattern)
	{
		switch (pattern)
		{
			case GraphSparqlAst.TripleGraphPattern tripleGraph:
				{
					Result tripleOk = TryAppendTriple(sb, tripleGraph.Triple);
					if (tripleOk.IsError(out IError? error))
					{
						return Result.Error(error);
					}

					// The triple ends with " ." and this space separates it from the next pattern.
					sb.Append(' ');
					return Result.Success();
				}

			case GraphSparqlAst.FilterGraphPattern filterGraph:
				{
					sb.Append("FILTER (");
					Result filterOk = TryAppendFilter(sb, filterGraph.Expression);
					if (filterOk.IsError(out IError? error))
					{
						return Result.Error(error);
					}

					sb.Append(") ");
					return Result.Success();
				}

			case GraphSparqlAst.ServiceGraphPattern service:
				{
					// SILENT is written only when the pattern carries the flag.
					sb.Append(service.Silent ? "SERVICE SILENT <" : "SERVICE <");
					sb.Append(service.EndpointIri).Append("> { ");
					foreach (GraphSparqlAst.GraphPattern inner in service.Patterns)
					{
						Result innerOk = TryAppendPattern(sb, inner);
						if (innerOk.IsError(out IError? error))
						{
							return Result.Error(error);
						}
					}

					sb.Append("} ");
					return Result.Success();
				}

			case GraphSparqlAst.OptionalGraphPattern optional:
				{
					sb.Append("OPTIONAL { ");
					foreach (GraphSparqlAst.GraphPattern inner in optional.Patterns)
					{
						Result innerOk = TryAppendPattern(sb, inner);
						if (innerOk.IsError(out IError? error))
						{
							return Result.Error(error);
						}
					}

					sb.Append("} ");
					return Result.Success();
				}

			case GraphSparqlAst.GroupGraphPattern group:
				{
					sb.Append("{ ");
					foreach (GraphSparqlAst.GraphPattern inner in group.Patterns)
					{
						Result innerOk = TryAppendPattern(sb, inner);
						if (innerOk.IsError(out IError? error))
						{
							return Result.Error(error);
						}
					}

					sb.Append("} ");
					return Result.Success();
				}

			case GraphSparqlAst.UnionGraphPattern union:
				{
					// Branches are joined by UNION, each wrapped in braces: two branches A and B
					// give "{ A } UNION { B } ". A union with no branches writes nothing.
					for (int branchIndex = 0; branchIndex < union.Branches.Length; branchIndex++)
					{
						if (branchIndex > 0)
						{
							sb.Append("UNION ");
						}

						sb.Append("{ ");
						foreach (GraphSparqlAst.GraphPattern inner in union.Branches[branchIndex])
						{
							Result innerOk = TryAppendPattern(sb, inner);
							if (innerOk.IsError(out IError? error))
							{
								return Result.Error(error);
							}
						}

						sb.Append("} ");
					}

					return Result.Success();
				}

			case GraphSparqlAst.ValuesGraphPattern values:
				{
					// Returns directly, because the VALUES helper writes its own trailing space.
					return TryAppendValuesPattern(sb, values);
				}

			case GraphSparqlAst.BindGraphPattern bind:
				{
					sb.Append("BIND (");
					// BIND reuses the filter-expression renderer for its expression, then names
					// the target variable.
					Result exprOk = TryAppendFilter(sb, bind.Expression);
					if (exprOk.IsError(out IError? error))
					{
						return Result.Error(error);
					}

					sb.Append(" AS ?").Append(bind.Variable).Append(") ");
					return Result.Success();
				}

			case GraphSparqlAst.GraphGraphPattern graph:
				{
					sb.Append("GRAPH ");
					// The graph name goes through the AST term renderer, so a variable, IRI,
					// literal or blank label is accepted here.
					Result graphTermOk = TryAppendAstTerm(sb, graph.Graph);
					if (graphTermOk.IsError(out IError? error))
					{
						return Result.Error(error);
					}

					sb.Append(" { ");
					foreach (GraphSparqlAst.GraphPattern inner in graph.Patterns)
					{
						Result innerOk = TryAppendPattern(sb, inner);
						if (innerOk.IsError(out IError? error2))
						{
							return Result.Error(error2);
						}
					}

					sb.Append("} ");
					return Result.Success();
				}

			default:
				// Reached for any pattern subtype without a case above.
				return Result.Error(GraphErrors.Sparql("Unsupported graph pattern in SERVICE render."));
		}
	}

	/// <summary>
	/// With one variable the short form is used, with no parentheses around the variable or the
	/// cells. Example: variable x with rows a and b gives "VALUES ?x { &lt;a&gt; &lt;b&gt; } ".
	/// With two or more variables each row is parenthesised: "VALUES (?x ?y) { (&lt;a&gt;
	/// &lt;b&gt;) } ".
	/// </summary>
	private static Result TryAppendValuesPattern(StringBuilder sb, GraphSparqlAst.ValuesGraphPattern values)
	{
		sb.Append("VALUES ");
		if (values.Variables.Length == 1)
		{
			sb.Append('?').Append(values.Variables[0]);
		}
		else
		{
			sb.Append('(');
			for (int index = 0; index < values.Variables.Length; index++)
			{
				if (index > 0)
				{
					sb.Append(' ');
				}

				sb.Append('?').Append(values.Variables[index]);
			}

			sb.Append(')');
		}

		sb.Append(" { ");
		foreach (System.Collections.Immutable.ImmutableArray<GraphSparqlAst.Term?> row in values.Rows)
		{
			// In the single-variable form only the first cell of each row is read.
			if (values.Variables.Length == 1)
			{
				Result cellOk = TryAppendValuesCell(sb, row[0]);
				if (cellOk.IsError(out IError? error))
				{
					return Result.Error(error);
				}

				sb.Append(' ');
			}
			else
			{
				sb.Append('(');
				for (int column = 0; column < row.Length; column++)
				{
					if (column > 0)
					{
						sb.Append(' ');
					}

					Result cellOk = TryAppendValuesCell(sb, row[column]);
					if (cellOk.IsError(out IError? error))
					{
						return Result.Error(error);
					}
				}

				sb.Append(") ");
			}
		}

		sb.Append("} ");
		return Result.Success();
	}

	private static Result TryAppendValuesCell(StringBuilder sb, GraphSparqlAst.Term? term)
	{
		// A null cell means no binding for that column and is written as the UNDEF keyword.
		if (term is null)
		{
			return AppendUndef(sb);
		}

		return TryAppendAstTerm(sb, term);
	}

	private static Result AppendUndef(StringBuilder sb)
	{
		sb.Append("UNDEF");
		return Result.Success();
	}

	/// <summary>
	/// Writes subject, predicate and object separated by single spaces and closed with " .",
	/// stopping at the first part that fails.
	/// </summary>
	private static Result TryAppendTriple(StringBuilder sb, GraphSparqlAst.TriplePattern triple)
	{
		Result subjectOk = TryAppendAstTerm(sb, triple.Subject);
		if (subjectOk.IsError(out IError? error))
		{
			return Result.Error(error);
		}

		sb.Append(' ');
		Result predicateOk = TryAppendPredicate(sb, triple.Predicate);
		if (predicateOk.IsError(out IError? error2))
		{
			return Result.Error(error2);
		}

		sb.Append(' ');
		Result objectOk = TryAppendAstTerm(sb, triple.Object);
		if (objectOk.IsError(out IError? error3))
		{
			return Result.Error(error3);
		}

		sb.Append(" .");
		return Result.Success();
	}

	private static Result TryAppendPredicate(StringBuilder sb, GraphSparqlAst.PredicateSpec predicate)
	{
		// A predicate is either a variable or a property path; a plain IRI predicate arrives as a
		// path holding a single IRI.
		return predicate switch
		{
			GraphSparqlAst.PredVar variable => AppendVar(sb, variable.Name),
			GraphSparqlAst.PredPath path => TryAppendPath(sb, path.Path),
			_ => Result.Error(GraphErrors.Sparql("Unsupported predicate in SERVICE render."))
		};
	}

	/// <summary>
	/// Each path operator is wrapped in parentheses so nesting never relies on SPARQL precedence.
	/// Example: a sequence of IRI a and the alternative b|c gives
	/// "(&lt;a&gt;/(&lt;b&gt;|&lt;c&gt;))".
	/// </summary>
	private static Result TryAppendPath(StringBuilder sb, GraphSparqlAst.PathExpression path)
	{
		return path switch
		{
			GraphSparqlAst.PathIri iri => AppendIri(sb, iri.AbsoluteIri),
			GraphSparqlAst.PathSeq seq => AppendBinaryPath(sb, seq.Left, "/", seq.Right),
			GraphSparqlAst.PathAlt alt => AppendBinaryPath(sb, alt.Left, "|", alt.Right),
			GraphSparqlAst.PathInverse inverse => AppendUnaryPath(sb, "^", inverse.Inner),
			GraphSparqlAst.PathZeroOrMore zero => AppendUnaryPath(sb, null, zero.Inner, "*"),
			GraphSparqlAst.PathOneOrMore one => AppendUnaryPath(sb, null, one.Inner, "+"),
			_ => Result.Error(GraphErrors.Sparql("Unsupported property path in SERVICE render."))
		};
	}

	private static Result AppendBinaryPath(StringBuilder sb, GraphSparqlAst.PathExpression left, string op, GraphSparqlAst.PathExpression right)
	{
		sb.Append('(');
		Result l = TryAppendPath(sb, left);
		if (l.IsError(out IError? error))
		{
			return Result.Error(error);
		}

		sb.Append(op);
		Result r = TryAppendPath(sb, right);
		if (r.IsError(out IError? error2))
		{
			return Result.Error(error2);
		}

		sb.Append(')');
		return Result.Success();
	}

	/// <summary>
	/// The prefix goes before the parentheses and the suffix after them: inverse of p gives
	/// "^(&lt;p&gt;)", and one-or-more gives "(&lt;p&gt;)+".
	/// </summary>
	private static Result AppendUnaryPath(StringBuilder sb, string? prefix, GraphSparqlAst.PathExpression inner, string? suffix = null)
	{
		if (prefix is not null)
		{
			sb.Append(prefix);
		}

		sb.Append('(');
		Result i = TryAppendPath(sb, inner);
		if (i.IsError(out IError? error))
		{
			return Result.Error(error);
		}

		sb.Append(')');
		if (suffix is not null)
		{
			sb.Append(suffix);
		}

		return Result.Success();
	}

	/// <summary>
	/// Filter expressions render recursively; the nodes that hold other expressions (not, logic,
	/// compare, regex, STR, LANG, DATATYPE) call back into this method.
	/// </summary>
	private static Result TryAppendFilter(StringBuilder sb, GraphSparqlAst.FilterExpression expression)
	{
		return expression switch
		{
			GraphSparqlAst.FilterBound bound => AppendCall(sb, "BOUND", bound.Variable),
			GraphSparqlAst.FilterNot notExpr => AppendNot(sb, notExpr.Inner),
			GraphSparqlAst.FilterLogic logicExpr => AppendBinaryFilter(sb, logicExpr.Left, logicExpr.Op, logicExpr.Right),
			GraphSparqlAst.FilterCompare compareExpr => AppendBinaryFilter(sb, compareExpr.Left, compareExpr.Op, compareExpr.Right),
			GraphSparqlAst.FilterRegex regexExpr => AppendRegex(sb, regexExpr),
			GraphSparqlAst.FilterStr strExpr => AppendUnaryCall(sb, "STR", strExpr.Inner),
			GraphSparqlAst.FilterLang langExpr => AppendUnaryCall(sb, "LANG", langExpr.Inner),
			GraphSparqlAst.FilterDatatype datatypeExpr => AppendUnaryCall(sb, "DATATYPE", datatypeExpr.Inner),
			GraphSparqlAst.FilterVar variable => AppendVar(sb, variable.Name),
			GraphSparqlAst.FilterIri iriExpr => AppendIri(sb, iriExpr.AbsoluteIri),
			GraphSparqlAst.FilterLit litExpr => TryAppendLiteral(sb, litExpr.Lexical, litExpr.DatatypeIri, litExpr.Language),
			_ => Result.Error(GraphErrors.Sparql("Unsupported FILTER in SERVICE render."))
		};
	}

	private static Result AppendCall(StringBuilder sb, string name, string variable)
	{
		// BOUND takes a bare variable name and always writes it with a "?" prefix.
		sb.Append(name).Append("(?");
		sb.Append(variable).Append(')');
		return Result.Success();
	}

	private static Result AppendNot(StringBuilder sb, GraphSparqlAst.FilterExpression inner)
	{
		// The negation adds no parentheses of its own; binary operands already bring theirs, so
		// NOT over an AND gives "!(?a && ?b)" when the operator text is "&&".
		sb.Append('!');
		return TryAppendFilter(sb, inner);
	}

	private static Result AppendBinaryFilter(StringBuilder sb, GraphSparqlAst.FilterExpression left, string op, GraphSparqlAst.FilterExpression right)
	{
		sb.Append('(');
		Result l = TryAppendFilter(sb, left);
		if (l.IsError(out IError? error))
		{
			return Result.Error(error);
		}

		// The operator string is written exactly as stored, between single spaces, and is not
		// checked here.
		sb.Append(' ').Append(op).Append(' ');
		Result r = TryAppendFilter(sb, right);
		if (r.IsError(out IError? error2))
		{
			return Result.Error(error2);
		}

		sb.Append(')');
		return Result.Success();
	}

	private static Result AppendRegex(StringBuilder sb, GraphSparqlAst.FilterRegex regex)
	{
		sb.Append("REGEX(");
		Result text = TryAppendFilter(sb, regex.Text);
		if (text.IsError(out IError? error))
		{
			return Result.Error(error);
		}

		sb.Append(", ");
		// The regex pattern and the optional flags are written as plain string literals, so quotes
		// and backslashes in them are escaped like any other literal.
		Result pattern = TryAppendLiteral(sb, regex.Pattern, null, null);
		if (pattern.IsError(out IError? error2))
		{
			return Result.Error(error2);
		}

		if (regex.Flags is not null)
		{
			sb.Append(", ");
			Result flags = TryAppendLiteral(sb, regex.Flags, null, null);
			if (flags.IsError(out IError? error3))
			{
				return Result.Error(error3);
			}
		}

		sb.Append(')');
		return Result.Success();
	}

	private static Result AppendUnaryCall(StringBuilder sb, string name, GraphSparqlAst.FilterExpression inner)
	{
		sb.Append(name).Append('(');
		Result i = TryAppendFilter(sb, inner);
		if (i.IsError(out IError? error))
		{
			return Result.Error(error);
		}

		sb.Append(')');
		return Result.Success();
	}

	private static Result TryAppendAstTerm(StringBuilder sb, GraphSparqlAst.Term term)
	{
		return term switch
		{
			GraphSparqlAst.Variable variable => AppendVar(sb, variable.Name),
			GraphSparqlAst.IriRef iri => AppendIri(sb, iri.AbsoluteIri),
			GraphSparqlAst.Literal literal => TryAppendLiteral(sb, literal.Lexical, literal.DatatypeIri, literal.Language),
			GraphSparqlAst.Blank blank => AppendBlank(sb, blank.Label),
			_ => Result.Error(GraphErrors.Sparql("Unsupported term in SERVICE render."))
		};
	}

	private static Result TryAppendTerm(StringBuilder sb, RdfTerm term)
	{
		return term switch
		{
			RdfIri iri => AppendIri(sb, iri.AbsoluteIri),
			RdfBlankNode blank => AppendBlank(sb, blank.Label),
			RdfLiteral literal => TryAppendLiteral(sb, literal.Lexical, literal.DatatypeIri, literal.Language),
			_ => Result.Error(GraphErrors.Sparql("Unsupported RDF term in SERVICE VALUES."))
		};
	}

	private static Result AppendVar(StringBuilder sb, string name)
	{
		sb.Append('?').Append(name);
		return Result.Success();
	}

	private static Result AppendIri(StringBuilder sb, string absoluteIri)
	{
		// An angle bracket inside the value would close or reopen the <...> IRI form early, so
		// such IRIs are refused instead of written.
		if (absoluteIri.Contains('>', StringComparison.Ordinal) || absoluteIri.Contains('<', StringComparison.Ordinal))
		{
			return Result.Error(GraphErrors.Sparql(string.Create(CultureInfo.InvariantCulture, $"IRI contains angle brackets: '{absoluteIri}'.")));
		}

		sb.Append('<').Append(absoluteIri).Append('>');
		return Result.Success();
	}

	private static Result AppendBlank(StringBuilder sb, string label)
	{
		sb.Append("_:").Append(label);
		return Result.Success();
	}

	/// <summary>
	/// Escapes backslash, double quote, newline, carriage return and tab inside a double-quoted
	/// literal and copies every other character as is. Example: the text a"b followed by a newline
	/// becomes "a\"b\n".
	/// </summary>
	private static Result TryAppendLiteral(StringBuilder sb, string lexical, string? datatypeIri, string? language)
	{
		sb.Append('"');
		foreach (char c in lexical)
		{
			switch (c)
			{
				case '\\':
					sb.Append("\\\\");
					break;
				case '"':
					sb.Append("\\\"");
					break;
				case '\n':
					sb.Append("\\n");
					break;
				case '\r':
					sb.Append("\\r");
					break;
				case '\t':
					sb.Append("\\t");
					break;
				default:
					sb.Append(c);
					break;
			}
		}

		sb.Append('"');
		// A language tag takes priority, so a datatype is written only when there is no language.
		// The datatype goes through AppendIri, which can still fail after the quoted text has been
		// written.
		if (language is not null)
		{
			sb.Append('@').Append(language);
		}
		else if (datatypeIri is not null)
		{
			sb.Append("^^");
			return AppendIri(sb, datatypeIri);
		}

		return Result.Success();
	}
}
