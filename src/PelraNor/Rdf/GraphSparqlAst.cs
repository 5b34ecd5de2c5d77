using System.Collections.Immutable;

namespace PelraNor.Rdf;

/// <summary>
/// SPARQL query AST — pure, no runtime dependencies.
///
/// Covers SELECT (with aggregates, GROUP BY, ORDER BY, OFFSET/LIMIT),
/// ASK and CONSTRUCT queries over a triple store. Named-graph access
/// is expressed on the *dataset* (FROM / FROM NAMED) as well as by
/// GRAPH patterns inside the pattern body.
/// </summary>
internal static class GraphSparqlAst
{
    /// <summary>Self-address of the local endpoint for SERVICE blocks.</summary>
    internal const string LocalServiceEndpoint = "urn:lorrovex:local";

    // ---- Values ----------------------------------------------------

    internal abstract record Term;

    /// <summary>
    /// A query variable, named without its leading '?'.
    /// </summary>
    internal sealed record Variable(string Name) : Term;

    /// <summary>
    /// An IRI term. The executor compares it to store IRIs by ordinal string equality.
    /// </summary>
    internal sealed record IriRef(string AbsoluteIri) : Term;

    /// <summary>
    /// A literal term. With neither a datatype nor a language, it matches store literals that are
    /// plain or typed xsd:string. A language tag compares case-insensitively.
    /// </summary>
    internal sealed record Literal(
        string Lexical,
        string? DatatypeIri = null,
        string? Language = null) : Term;

    /// <summary>
    /// A blank node. In patterns it matches store blank nodes by exact label. In a CONSTRUCT
    /// template the label gets the solution number appended, so each solution yields fresh nodes.
    /// </summary>
    internal sealed record Blank(string Label) : Term;

    /// <summary>
    /// The named graph a query reads from — the SPARQL *dataset*. FROM
    /// and FROM NAMED restrict which triple-graphs the query sees.
    /// <c>DatasetSpec.Unrestricted</c> means "any graph".
    /// </summary>
    /// <param name="RestrictDefault">true → the dataset is exactly the given FROM list.</param>
    /// <param name="DefaultGraphIris">Graph names treated as the default graph (FROM).</param>
    /// <param name="RestrictNamed">true → only the given FROM NAMED are visible to GRAPH patterns.</param>
    /// <param name="NamedGraphIris">Graph names valid inside GRAPH {..} (FROM NAMED).</param>
    internal sealed record DatasetSpec(
        bool RestrictDefault,
        ImmutableArray<string> DefaultGraphIris,
        bool RestrictNamed,
        ImmutableArray<string> NamedGraphIris)
    {
        /// <summary>No FROM / FROM NAMED: the query may touch any graph.</summary>
        internal static DatasetSpec Unrestricted { get; } = new(false, ImmutableArray<string>.Empty, false, ImmutableArray<string>.Empty);
    }

    /// <summary>
    /// Order key for ORDER BY. Variable-only keys.
    /// </summary>
    internal sealed record OrderKey(string Variable, bool Ascending);

    // ---- Forms -----------------------------------------------------

    internal enum AggregateKind
    {
        /// <summary>
        /// With a null variable (COUNT(*)) it counts every row of the group, and Distinct has no
        /// effect.
        /// </summary>
        Count,
        /// <summary>
        /// Sum and Avg skip values whose lexical form does not parse as a number.
        /// </summary>
        Sum,
        /// <summary>
        /// Min and Max over a group with no bound values give an empty xsd:string literal.
        /// </summary>
        Min,
        Max,
        Avg,
        /// <summary>
        /// Joins lexical forms in row order, separated by the aggregate's Separator.
        /// </summary>
        GroupConcat,
        /// <summary>
        /// Takes the first bound value in row order.
        /// </summary>
        Sample,
    }

    /// <summary>
    /// A single output column in a SELECT header. Either a bare variable
    /// (just project its column) or an aggregate that collapses a GROUP
    /// into one row per distinct non-aggregated value.
    /// </summary>
    internal abstract record SelectItem;

    /// <summary>
    /// A bare projected variable. If it is unbound in a row, that cell is null.
    /// </summary>
    internal sealed record SelectVariable(string Name) : SelectItem;

    /// <summary>
    /// Aggregate projection. For GroupConcat, <see cref="Separator"/>
    /// is the inter-value glue (default " "); for Count, <see cref="Variable"/>
    /// is null when the operand is *, otherwise bound. Distinct mirrors
    /// SPARQL's COUNT(DISTINCT ?x) / SUM(DISTINCT ?x) set semantics.
    /// </summary>
    internal sealed record SelectAggregate(
        AggregateKind Kind,
        string? Variable,
        string Alias,
        string Separator = " ",
        bool Distinct = false) : SelectItem;

    /// <summary>
    /// Offset and Limit are null when absent, and a negative Offset counts as zero. With aggregates
    /// or GROUP BY, ORDER BY and the window apply to the grouped rows.
    /// </summary>
    internal sealed record SelectQuery(
        ImmutableArray<SelectItem> Items,
        DatasetSpec Dataset,
        ImmutableArray<GraphPattern> Patterns,
        ImmutableArray<string> GroupBy,
        ImmutableArray<OrderKey> OrderBy,
        int? Offset,
        int? Limit) : Query;

    /// <summary>
    /// True when the patterns yield at least one solution. An empty pattern list yields one empty
    /// solution, so it is true.
    /// </summary>
    internal sealed record AskQuery(
        DatasetSpec Dataset,
        ImmutableArray<GraphPattern> Patterns) : Query;

    /// <summary>
    /// Limit caps the number of solutions used, not the number of triples produced.
    /// </summary>
    internal sealed record ConstructQuery(
        ImmutableArray<TriplePattern> Template,
        DatasetSpec Dataset,
        ImmutableArray<GraphPattern> Patterns,
        int? Limit) : Query;

    /// <summary>
    /// Base of the three query forms.
    /// </summary>
    internal abstract record Query;

    // ---- Graph patterns (BGP algebra) ------------------------------
    //
    // Mirrors SPARQL 1.1's group-graph-pattern arms: triples, FILTER,
    // SERVICE, OPTIONAL (left-join), sub-groups, VALUES, UNION
    // (disjunction), BIND and GRAPH. A group is an ordered sequence of these.

    internal abstract record GraphPattern;

    /// <summary>A single triple pattern within a group.</summary>
    internal sealed record TripleGraphPattern(TriplePattern Triple) : GraphPattern;

    /// <summary>A {}-scoped FILTER expression.</summary>
    internal sealed record FilterGraphPattern(FilterExpression Expression) : GraphPattern;

    /// <summary>
    /// SERVICE &lt;iri&gt; { ... } — federation. Distinct from GRAPH:
    /// GRAPH scopes to a *named graph* of the store;
    /// SERVICE delegates to a *remote SPARQL endpoint* shaped exactly
    /// like a store.
    ///
    /// <see cref="LocalServiceEndpoint"/> names the store's own endpoint;
    /// a SERVICE block against it is just GRAPH. SILENT mirrors SPARQL.
    /// </summary>
    internal sealed record ServiceGraphPattern(
        string EndpointIri,
        ImmutableArray<GraphPattern> Patterns,
        bool Silent) : GraphPattern;

    /// <summary>
    /// OPTIONAL { ... } — left-join. The subgroup may (or may not)
    /// extend a binding produced by the surrounding pattern; failure
    /// preserves the binding unextended.
    /// </summary>
    internal sealed record OptionalGraphPattern(
        ImmutableArray<GraphPattern> Patterns) : GraphPattern;

    /// <summary>
    /// A braced group { A } is a sub-group, carried distinct from the
    /// ambient group.
    /// </summary>
    internal sealed record GroupGraphPattern(
        ImmutableArray<GraphPattern> Patterns) : GraphPattern;

    /// <summary>
    /// Inline data VALUES (vars) { rows }, each row's terms aligned to
    /// the variables.
    /// </summary>
    internal sealed record ValuesGraphPattern(
        ImmutableArray<string> Variables,
        ImmutableArray<ImmutableArray<Term>> Rows) : GraphPattern;

    /// <summary>
    /// { A } UNION { B } — disjunction of independently-evaluated
    /// branches. Each branch extends the *same* prior bindings, results
    /// concatenate (with bag semantics). A group may carry several
    /// UNIONs chained — represented as one UnionGraphPattern whose
    /// Branches each hold at least one alternative.
    /// </summary>
    internal sealed record UnionGraphPattern(
        ImmutableArray<ImmutableArray<GraphPattern>> Branches) : GraphPattern;

    /// <summary>
    /// BIND(&lt;expr&gt; AS &lt;Variable&gt;) — extends each binding with a
    /// computed column. The expression evaluates against the bindings
    /// produced by the patterns before it in the group.
    /// </summary>
    internal sealed record BindGraphPattern(
        FilterExpression Expression,
        string Variable) : GraphPattern;

    /// <summary>
    /// GRAPH &lt;name-or-var&gt; { ... } — scope a nested group to a named
    /// graph. Mirrors SPARQL 1.1: the term may be an IRI (fixed graph) or
    /// a variable (each graph in the dataset, bound to the variable).
    /// </summary>
    internal sealed record GraphGraphPattern(
        Term Graph,
        ImmutableArray<GraphPattern> Patterns) : GraphPattern;

    /// <summary>
    /// One triple of a WHERE clause or CONSTRUCT template. The predicate
    /// is a variable or a property path; subject and object are terms.
    /// </summary>
    internal sealed record TriplePattern(
        Term Subject,
        PredicateSpec Predicate,
        Term Object);

    /// <summary>
    /// Predicate slot. Variable predicates and property paths (a bare IRI
    /// being the simplest path) get their own case so the evaluator can
    /// dispatch on shape without re-parsing.
    /// </summary>
    internal abstract record PredicateSpec;

    /// <summary>
    /// A variable predicate. It binds only to the predicate IRI of a stored quad.
    /// </summary>
    internal sealed record PredVar(string Name) : PredicateSpec;

    /// <summary>
    /// A property path. A bare PathIri is matched directly against quads rather than through path
    /// evaluation.
    /// </summary>
    internal sealed record PredPath(PathExpression Path) : PredicateSpec;

    /// <summary>Property-path expression — a closed algebra over IRIs.</summary>
    internal abstract record PathExpression;

    /// <summary>
    /// One predicate step.
    /// </summary>
    internal sealed record PathIri(string AbsoluteIri) : PathExpression;

    /// <summary>
    /// Left, then Right. End nodes reached by several routes appear once.
    /// </summary>
    internal sealed record PathSeq(PathExpression Left, PathExpression Right) : PathExpression;

    /// <summary>
    /// Union of both arms' end nodes, without duplicates.
    /// </summary>
    internal sealed record PathAlt(PathExpression Left, PathExpression Right) : PathExpression;

    /// <summary>
    /// Walks the inner path backwards. Only a bare IRI inside takes a direct scan; anything else
    /// tests every visible node.
    /// </summary>
    internal sealed record PathInverse(PathExpression Inner) : PathExpression;

    /// <summary>
    /// Includes the start node itself.
    /// </summary>
    internal sealed record PathZeroOrMore(PathExpression Inner) : PathExpression;

    /// <summary>
    /// Includes the start node only when a cycle leads back to it.
    /// </summary>
    internal sealed record PathOneOrMore(PathExpression Inner) : PathExpression;

    // ---- FILTER expressions -----------------------------------------

    /// <summary>
    /// Boolean expression carried by FILTER. Operand types are minimal
    /// (variables, IRIs, literals) — the store holds only those three,
    /// so no general arithmetic surface earns its weight here yet.
    /// </summary>
    internal abstract record FilterExpression;

    /// <summary>
    /// True when the variable has a value in the current binding.
    /// </summary>
    internal sealed record FilterBound(string Variable) : FilterExpression;

    /// <summary>
    /// Negates the inner boolean.
    /// </summary>
    internal sealed record FilterNot(FilterExpression Inner) : FilterExpression;

    /// <summary>Logical AND/OR over two boolean sub-expressions.</summary>
    internal sealed record FilterLogic(
        string Op,
        FilterExpression Left,
        FilterExpression Right) : FilterExpression;

    /// <summary>Comparison: = != &lt; &lt;= &gt; &gt;= over two term-typed operands.</summary>
    internal sealed record FilterCompare(
        string Op,
        FilterExpression Left,
        FilterExpression Right) : FilterExpression;

    /// <summary>REGEX(text, pattern[, flags]) — pattern is a literal at parse time.</summary>
    internal sealed record FilterRegex(
        FilterExpression Text,
        string Pattern,
        string Flags) : FilterExpression;

    /// <summary>STR(arg) — string form of an IRI or literal lexical.</summary>
    internal sealed record FilterStr(FilterExpression Inner) : FilterExpression;

    /// <summary>LANG(arg) — language tag of an rdf:langString literal, "" otherwise.</summary>
    internal sealed record FilterLang(FilterExpression Inner) : FilterExpression;

    /// <summary>DATATYPE(arg) — datatype IRI of a typed literal.</summary>
    internal sealed record FilterDatatype(FilterExpression Inner) : FilterExpression;

    /// <summary>A bound variable's term, in its captured form.</summary>
    internal sealed record FilterVar(string Name) : FilterExpression;

    /// <summary>An absolute IRI literal appearing as a comparison operand.</summary>
    internal sealed record FilterIri(string AbsoluteIri) : FilterExpression;

    /// <summary>
    /// An (optionally qualified) literal: lexical and exactly one
    /// of <paramref name="DatatypeIri"/> or <paramref name="Language"/>;
    /// both absent means a plain (xsd:string) literal.
    /// </summary>
    internal sealed record FilterLit(
        string Lexical,
        string? DatatypeIri = null,
        string? Language = null) : FilterExpression;
}
