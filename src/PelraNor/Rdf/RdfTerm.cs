using System.Collections.Immutable;
using Robotico.Result;

namespace PelraNor.Rdf;

/// <summary>
/// An RDF term: an IRI, a blank node or a literal.
/// </summary>
public abstract record RdfTerm;

/// <summary>
/// An absolute IRI.
/// </summary>
public sealed record RdfIri(string AbsoluteIri) : RdfTerm;

/// <summary>
/// A blank node, by its label.
/// </summary>
public sealed record RdfBlankNode(string Label) : RdfTerm;

/// <summary>
/// A literal: its lexical form, with a datatype IRI or a language tag (neither means xsd:string).
/// </summary>
public sealed record RdfLiteral(string Lexical, string? DatatypeIri = null, string? Language = null) : RdfTerm;

/// <summary>
/// One statement; a null <paramref name="Graph"/> is the default graph.
/// </summary>
public sealed record RdfQuad(RdfTerm Subject, RdfIri Predicate, RdfTerm Object, RdfIri? Graph = null);

/// <summary>
/// Evaluates a SPARQL SELECT at a remote endpoint for SERVICE patterns.
/// </summary>
public interface ISparqlServiceClient
{
    /// <summary>Runs <paramref name="selectQuery"/> at <paramref name="endpointIri"/> and returns its bindings.</summary>
    Result<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>> TryEvaluateSelect(string endpointIri, string selectQuery);
}

/// <summary>
/// An immutable set of quads, in the order they were added.
/// </summary>
internal sealed class RdfQuadStore
{
    /// <summary>
    /// Every store starts here and grows only through With, since the constructor is private; one
    /// shared instance serves all callers because no store is ever changed.
    /// </summary>
    internal static RdfQuadStore Empty { get; } = new(ImmutableList<RdfQuad>.Empty, ImmutableHashSet<RdfQuad>.Empty);

    private readonly ImmutableList<RdfQuad> _quads;
    /// <summary>
    /// Holds the same quads as _quads, for membership tests; With keeps the two in step.
    /// </summary>
    private readonly ImmutableHashSet<RdfQuad> _members;

    private RdfQuadStore(ImmutableList<RdfQuad> quads, ImmutableHashSet<RdfQuad> members)
    {
        _quads = quads;
        _members = members;
    }

    internal IEnumerable<RdfQuad> Enumerate() => _quads;

    /// <summary>
    /// Quads compare by record value, so re-adding one returns this store unchanged and keeps its
    /// first position: adding A, B, A leaves A, B.
    /// </summary>
    internal RdfQuadStore With(RdfQuad quad) => _members.Contains(quad) ? this : new(_quads.Add(quad), _members.Add(quad));
}
