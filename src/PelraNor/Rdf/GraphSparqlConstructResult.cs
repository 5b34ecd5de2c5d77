/*
 * Carries the RDF quads that a SPARQL CONSTRUCT produced, as one immutable array.
 */
using System.Collections.Immutable;

namespace PelraNor.Rdf
{
    public sealed record GraphSparqlConstructResult(ImmutableArray<RdfQuad> Triples);
}
