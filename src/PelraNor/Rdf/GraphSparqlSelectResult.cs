/*
 * Holds a SELECT result: variable names and rows of RDF terms.
 */
using System.Collections.Immutable;

namespace PelraNor.Rdf;

public sealed record GraphSparqlSelectResult(
	ImmutableArray<string> Variables,
	ImmutableArray<ImmutableArray<RdfTerm>> Rows);
