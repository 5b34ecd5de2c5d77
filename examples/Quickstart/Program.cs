// Quickstart: one in-memory PelraNor database queried in Cypher, Gremlin and SPARQL.
using LorrovexWire;
using PelraNor;
using PelraNor.Rdf;
using PelraNor.Schema;

// With the using declaration, the database is disposed when the program ends, and that disposes
// its reader-writer gate.
using var db = PelraNorLiveDatabase.CreateInMemory();

// Person(name, age), indexed on name.
db.TryDefineLabel(new GraphLabelPropertySchema(
    "Person",
    new LorrovexRecordDescriptor([new("name", LorrovexWireType.Utf8String), new("age", LorrovexWireType.Int32)]),
    [new GraphIndexDescriptor(IsUnique: false, [new GraphIndexSortField(0, GraphIndexSortDirection.Ascending)])]));

// Cells go in the label's field order, name then age; a wrong count or wire type returns an error
// result and adds nothing.
var ann = db.TryAddVertex("Person", LorrovexCellValue.Utf8String("Ann"), LorrovexCellValue.Int32(34));
var bob = db.TryAddVertex("Person", LorrovexCellValue.Utf8String("Bob"), LorrovexCellValue.Int32(41));
// Vertex ids come from the vertex count plus one, so Ann gets 1 and Bob gets 2.
ann.IsSuccess(out var annId, out _);
bob.IsSuccess(out var bobId, out _);
// The add checks that both ids are existing vertices before it stores the out-edge from Ann to
// Bob.
db.TryAddEdge(annId, bobId, "KNOWS");

// Quads go to the RDF store, which is held apart from the vertices and edges; adding the same quad
// twice changes nothing.
db.TryAddQuad(new RdfQuad(new RdfIri("http://ex/alice"), new RdfIri("http://ex/knows"), new RdfIri("http://ex/bob")));
db.TryAddQuad(new RdfQuad(new RdfIri("http://ex/bob"), new RdfIri("http://ex/name"), new RdfLiteral("Bob", Language: "en")));

if (db.TryExecuteCypher("MATCH (a:Person)-[:KNOWS]->(b:Person) WHERE a.name = 'Ann' RETURN b.name, b.age").IsSuccess(out var cypher, out var error))
{
    foreach (var row in cypher.Rows)
    {
        Console.WriteLine($"Cypher:  Ann knows {row[0]}, aged {row[1]}");
    }
}
else
{
    Console.WriteLine($"Cypher failed: {error.Message}");
}

if (db.TryExecuteGremlin("g.V().hasLabel('Person').has('name','Bob').values('age')").IsSuccess(out var gremlin, out error))
{
    // AccessPath is LabelScan or IndexSeek; for a seek, IndexSignature is the label followed by
    // the index's field names, so the name index reads Person(name).
    Console.WriteLine($"Gremlin: Bob's age is {string.Join(", ", gremlin.Values!.Value)} ({gremlin.AccessPath} via {gremlin.IndexSignature})");
}
else
{
    Console.WriteLine($"Gremlin failed: {error.Message}");
}

// The path knows/name links alice to bob and then to bob's name, so the one row holds the literal
// "Bob".
if (db.TryExecuteSparql("SELECT ?n WHERE { <http://ex/alice> <http://ex/knows>/<http://ex/name> ?n }").IsSuccess(out var sparql, out error))
{
    foreach (var row in sparql.Rows)
    {
        // A literal prints its lexical text without the language tag; any other term prints as it
        // is.
        Console.WriteLine($"SPARQL:  alice knows someone named {(row[0] is RdfLiteral name ? name.Lexical : row[0])}");
    }
}
else
{
    Console.WriteLine($"SPARQL failed: {error.Message}");
}
