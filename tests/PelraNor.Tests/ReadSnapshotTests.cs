/*
 * Opens a read snapshot over a database holding both the graph and the RDF quads. The snapshot
 * keeps the data committed when it was opened while the database moves on, answers explain,
 * index-advice, ASK and CONSTRUCT calls as the database does, and honours an already-cancelled
 * token.
 */
using LorrovexWire;
using PelraNor.Rdf;
using static PelraNor.Tests.TestData;

namespace PelraNor.Tests;

public sealed class ReadSnapshotTests
{
    /// <summary>
    /// Combines the property graph and the RDF data so Cypher, Gremlin and SPARQL can all run
    /// against one database.
    /// </summary>
    private static PelraNorLiveDatabase CreateBoth()
    {
        var db = CreateGraph();
        AddRdf(db);
        return db;
    }

    [Fact]
    public void Snapshot_KeepsTheStateCommittedWhenItWasTaken()
    {
        using var db = CreateBoth();
        GraphReadSnapshot snapshot = db.OpenReadSnapshot();

        // These writes land after the snapshot was opened, so only the live database should see
        // Dan.
        Value(db.TryAddVertex("Person", Text("Dan"), Int(45)));
        Assert.True(db.TryAddQuad(new RdfQuad(Iri("dan"), Iri("name"), new RdfLiteral("Dan"))).IsSuccess());

        const string count = "MATCH (p:Person) RETURN count(p) AS n";
        const string dan = "g.V().hasLabel('Person').has('name','Dan').count()";
        const string names = "SELECT ?n WHERE { ?s <http://ex/name> ?n }";
        // The Cypher count comes back as Int64: the snapshot still sees the four Person vertices
        // from TestData, the database five.
        Assert.Equal([Row(LorrovexCellValue.Int64(4))], Rows(Value(snapshot.TryExecuteCypher(count))));
        Assert.Equal([Row(LorrovexCellValue.Int64(5))], Rows(Value(db.TryExecuteCypher(count))));
        Assert.Equal(0, Value(snapshot.TryExecuteGremlin(dan)).Count);
        Assert.Equal(1, Value(db.TryExecuteGremlin(dan)).Count);
        Assert.DoesNotContain(new RdfLiteral("Dan"), Value(snapshot.TryExecuteSparql(names)).Rows.Select(r => r[0]));
        Assert.Contains(new RdfLiteral("Dan"), Value(db.TryExecuteSparql(names)).Rows.Select(r => r[0]));
    }

    [Fact]
    public void Snapshot_AnswersTheOtherCallsAsTheDatabaseDoes()
    {
        using var db = CreateBoth();
        GraphReadSnapshot snapshot = db.OpenReadSnapshot();

        // No writes happen in this test, so the snapshot and the database must produce the same
        // plan, node by node.
        Assert.Equal<PelraNor.Query.GraphExplainNode>(
            Value(db.TryExplainCypher("MATCH (p:Person) WHERE p.age = 34 RETURN p")).Nodes,
            Value(snapshot.TryExplainCypher("MATCH (p:Person) WHERE p.age = 34 RETURN p")).Nodes);
        Assert.Equal<PelraNor.Query.GraphExplainNode>(
            Value(db.TryExplainGremlin("g.V().hasLabel('Person').has('name','Ann')")).Nodes,
            Value(snapshot.TryExplainGremlin("g.V().hasLabel('Person').has('name','Ann')")).Nodes);
        Assert.Equal("City", Assert.Single(Value(snapshot.TrySuggestIndexesFromCypher("MATCH (c:City) WHERE c.name = 'Oslo' RETURN c")).Suggestions).LabelName);
        Assert.Equal("City", Assert.Single(Value(snapshot.TrySuggestIndexesFromGremlin("g.V().hasLabel('City').has('name','Oslo')")).Suggestions).LabelName);
        Assert.True(Value(snapshot.TryAskSparql("ASK { <http://ex/alice> <http://ex/knows> <http://ex/bob> }")));
        Assert.Single(Value(snapshot.TryConstructSparql("CONSTRUCT { ?b <http://ex/knownBy> ?a } WHERE { ?a <http://ex/knows> ?b }")).Triples);
    }

    [Fact]
    public void CancelledToken_StopsTheCallBeforeItRuns()
    {
        using var db = CreateBoth();
        GraphReadSnapshot snapshot = db.OpenReadSnapshot();
        using var cancelled = new CancellationTokenSource();
        // Cancelling before the call makes both the snapshot and the database throw
        // OperationCanceledException rather than return an error result.
        cancelled.Cancel();

        Assert.Throws<OperationCanceledException>(() => snapshot.TryExecuteCypher("MATCH (p:Person) RETURN p", cancelled.Token));
        Assert.Throws<OperationCanceledException>(() => db.TryExecuteCypher("MATCH (p:Person) RETURN p", cancelled.Token));
    }
}
