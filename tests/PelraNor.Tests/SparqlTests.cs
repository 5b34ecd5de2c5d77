/*
 * Runs SPARQL SELECT, ASK and CONSTRUCT over the TestData quads. The tests cover ordering, named
 * graphs, FILTER, COUNT, property paths, OPTIONAL, BIND, REGEX, the local SERVICE IRI, literal
 * parsing and the MGR_SPARQL errors returned for bad text or the wrong query form.
 */
using PelraNor.Rdf;
using static PelraNor.Tests.TestData;

namespace PelraNor.Tests;

public sealed class SparqlTests
{
    private static PelraNorLiveDatabase CreateRdf()
    {
        var db = PelraNorLiveDatabase.CreateInMemory();
        AddRdf(db);
        return db;
    }

    [Fact]
    public void ExecuteSparql_SelectsOrderedDefaultGraphRows()
    {
        using var db = CreateRdf();

        var result = Value(db.TryExecuteSparql("SELECT ?n WHERE { ?s <http://ex/name> ?n } ORDER BY ?n"));

        Assert.Equal<string>(["n"], result.Variables);
        // Carol's name lives in ex:g1, so the default-graph pattern finds only Alice, Bob and
        // Erin, sorted by their lexical form.
        Assert.Equal<RdfTerm>(
            [new RdfLiteral("Alice"), new RdfLiteral("Bob", Language: "en"), new RdfLiteral("Erin")],
            result.Rows.Select(r => r[0]));
    }

    [Fact]
    public void ExecuteSparql_ReadsANamedGraphOnlyInsideGraph()
    {
        using var db = CreateRdf();

        var named = Value(db.TryExecuteSparql("SELECT ?s ?n WHERE { GRAPH <http://ex/g1> { ?s <http://ex/name> ?n } }"));
        var carol = Value(db.TryExecuteSparql("SELECT ?n WHERE { <http://ex/carol> <http://ex/name> ?n }"));

        Assert.Equal<RdfTerm>([Iri("carol"), new RdfLiteral("Carol")], Assert.Single(named.Rows));
        // Outside GRAPH only the default graph is read, so Carol's name is not found.
        Assert.Empty(carol.Rows);
    }

    [Fact]
    public void ExecuteSparql_FiltersCountsFollowsPathsAndLeftJoins()
    {
        using var db = CreateRdf();

        var filtered = Value(db.TryExecuteSparql(
            "SELECT ?s WHERE { ?s <http://ex/age> ?a FILTER(?a > \"26\"^^<http://www.w3.org/2001/XMLSchema#integer>) }"));
        var counted = Value(db.TryExecuteSparql("SELECT (COUNT(*) AS ?c) WHERE { ?s <http://ex/age> ?a }"));
        var path = Value(db.TryExecuteSparql("SELECT ?n WHERE { <http://ex/alice> <http://ex/knows>/<http://ex/name> ?n }"));
        var optional = Value(db.TryExecuteSparql(
            "SELECT ?s ?a WHERE { ?s <http://ex/name> ?n OPTIONAL { ?s <http://ex/age> ?a } }"));
        var local = Value(db.TryExecuteSparql(
            "SELECT ?n WHERE { SERVICE <urn:lorrovex:local> { <http://ex/bob> <http://ex/name> ?n } }"));

        // Only Alice (30) is older than 26; Bob is 25 and Erin has no age.
        Assert.Equal<RdfTerm>([Iri("alice")], filtered.Rows.Select(r => r[0]));
        // COUNT(*) counts the two subjects that have an age and returns the number as a literal
        // with lexical form 2.
        Assert.Equal("2", Assert.IsType<RdfLiteral>(Assert.Single(counted.Rows)[0]).Lexical);
        // The path knows/name goes from Alice to Bob, then to Bob's English-tagged name.
        Assert.Equal<RdfTerm>([new RdfLiteral("Bob", Language: "en")], path.Rows.Select(r => r[0]));
        // OPTIONAL keeps Erin, who has no age, with a null in that column.
        Assert.Equal<RdfTerm?[]>(
            [
                [Iri("alice"), new RdfLiteral("30", Xsd + "integer")],
                [Iri("bob"), new RdfLiteral("25", Xsd + "integer")],
                [Iri("erin"), null],
            ],
            optional.Rows.Select(r => r.ToArray()));
        // The urn:lorrovex:local service is answered from this database, which was created without
        // a SparqlServiceClient.
        Assert.Equal<RdfTerm>([new RdfLiteral("Bob", Language: "en")], local.Rows.Select(r => r[0]));
    }

    [Fact]
    public void ExecuteSparql_BindsAComparisonAndFiltersOnABuiltInCall()
    {
        using var db = CreateRdf();

        var bound = Value(db.TryExecuteSparql(
            "SELECT ?s ?old WHERE { ?s <http://ex/age> ?a BIND(?a > \"26\"^^<http://www.w3.org/2001/XMLSchema#integer> AS ?old) }"));
        var filtered = Value(db.TryExecuteSparql("SELECT ?s WHERE { ?s <http://ex/name> ?n FILTER REGEX(?n, \"^A\") }"));

        // BIND stores the comparison as an xsd:boolean literal for each row: 30 > 26 gives true,
        // 25 > 26 gives false.
        Assert.Equal<RdfTerm?[]>(
            [
                [Iri("alice"), new RdfLiteral("true", Xsd + "boolean")],
                [Iri("bob"), new RdfLiteral("false", Xsd + "boolean")],
            ],
            bound.Rows.Select(r => r.ToArray()));
        // REGEX with ^A matches only Alice among the stored names.
        Assert.Equal<RdfTerm>([Iri("alice")], filtered.Rows.Select(r => r[0]));
    }

    [Fact]
    public void ExecuteSparql_FiltersTheWholeGroupAndOrdersUnboundFirst()
    {
        using var db = CreateRdf();

        // The FILTER comes before the triple but still applies to the whole group, once ?a is
        // bound.
        var filtered = Value(db.TryExecuteSparql(
            "SELECT ?s WHERE { FILTER(?a > \"26\"^^<http://www.w3.org/2001/XMLSchema#integer>) ?s <http://ex/age> ?a }"));
        var ordered = Value(db.TryExecuteSparql(
            "SELECT ?s WHERE { ?s <http://ex/name> ?n OPTIONAL { ?s <http://ex/age> ?a } } ORDER BY ?a"));

        Assert.Equal<RdfTerm>([Iri("alice")], filtered.Rows.Select(r => r[0]));
        // Erin's unbound ?a sorts first, then the ages 25 and 30.
        Assert.Equal<RdfTerm>([Iri("erin"), Iri("bob"), Iri("alice")], ordered.Rows.Select(r => r[0]));
    }

    [Fact]
    public void ExecuteSparql_ParsesALanguageTagWithASubtag()
    {
        using var db = CreateRdf();

        // The name contains embedded quotes, which the query text below escapes with backslashes.
        Assert.True(db.TryAddQuad(new RdfQuad(Iri("dave"), Iri("name"), new RdfLiteral("Dave \"D\""))).IsSuccess());

        var result = Value(db.TryExecuteSparql("SELECT ?s WHERE { ?s <http://ex/name> \"Dave\"@en-GB }"));
        var escaped = Value(db.TryExecuteSparql("SELECT ?s WHERE { ?s <http://ex/name> \"Dave \\\"D\\\"\" }"));

        // en-GB is parsed as a single language tag; no stored name is "Dave"@en-GB, so nothing
        // matches.
        Assert.Empty(result.Rows);
        Assert.Equal<RdfTerm>([Iri("dave")], escaped.Rows.Select(r => r[0]));
    }

    [Fact]
    public void AskSparql_AnswersWhetherThePatternMatches()
    {
        using var db = CreateRdf();

        Assert.True(Value(db.TryAskSparql("ASK { <http://ex/alice> <http://ex/knows> <http://ex/bob> }")));
        Assert.False(Value(db.TryAskSparql("ASK { <http://ex/bob> <http://ex/knows> <http://ex/alice> }")));
    }

    [Fact]
    public void ConstructSparql_BuildsTriplesFromTheTemplate()
    {
        using var db = CreateRdf();

        var result = Value(db.TryConstructSparql("CONSTRUCT { ?b <http://ex/knownBy> ?a } WHERE { ?a <http://ex/knows> ?b }"));
        var tagged = Value(db.TryConstructSparql("CONSTRUCT { ?s <http://ex/tag> _:t } WHERE { ?s <http://ex/age> ?a }"));

        Assert.Equal(new RdfQuad(Iri("bob"), Iri("knownBy"), Iri("alice")), Assert.Single(result.Triples));
        // The blank node _:t is fresh for each solution, so the two subjects that have an age get
        // two distinct objects.
        Assert.Equal(2, tagged.Triples.Select(t => t.Object).Distinct().Count());
    }

    [Fact]
    public void Sparql_ReturnsErrorsForBadTextAndTheWrongForm()
    {
        using var db = CreateRdf();

        // In order: a SELECT with no variables, an ASK sent to the SELECT call, a regex with a
        // lookahead, a SELECT sent to the ASK call, and a WHERE clause cut off mid-pattern.
        Assert.Equal("MGR_SPARQL", Error(db.TryExecuteSparql("SELECT WHERE { }")).Code);
        Assert.Equal("MGR_SPARQL", Error(db.TryExecuteSparql("ASK { ?s ?p ?o }")).Code);
        Assert.Equal("MGR_SPARQL", Error(db.TryExecuteSparql("SELECT ?s WHERE { ?s <http://ex/name> ?n FILTER REGEX(?n, \"^(?=A)\") }")).Code);
        Assert.Equal("MGR_SPARQL", Error(db.TryAskSparql("SELECT ?s WHERE { ?s ?p ?o }")).Code);
        Assert.Equal("MGR_SPARQL", Error(db.TryConstructSparql("CONSTRUCT { ?s ?p ?o } WHERE { ?s ?p")).Code);
    }
}
