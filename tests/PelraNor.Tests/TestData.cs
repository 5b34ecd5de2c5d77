/*
 * Builds the fixtures the tests share: a property graph of Person and City vertices with edges,
 * the RDF quads, short constructors for cell values and IRIs, and helpers that unwrap a Result by
 * asserting success or failure. Each fixture asserts success on every write call, so a failed
 * write stops the test before any later assertion runs against partial data.
 */
using System.Collections.Immutable;
using LorrovexWire;
using PelraNor.Model;
using PelraNor.Rdf;
using PelraNor.Schema;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Tests;

/// <summary>Builds the issues' data through the database's own write calls.</summary>
internal static class TestData
{
    /// <summary>
    /// Prefix for XML Schema datatype IRIs; Xsd + "integer" gives the integer datatype.
    /// </summary>
    internal const string Xsd = "http://www.w3.org/2001/XMLSchema#";

    internal static LorrovexCellValue Text(string value) => LorrovexCellValue.Utf8String(value);

    internal static LorrovexCellValue Int(int value) => LorrovexCellValue.Int32(value);

    internal static RdfIri Iri(string name) => new("http://ex/" + name);

    /// <summary>Person(name, age) indexed on name, City(name); Ann 34, Bob 41, Cid 29, Ann 52, Oslo; KNOWS and LIVES_IN edges.</summary>
    internal static PelraNorLiveDatabase CreateGraph(PelraNorLiveOptions? options = null)
    {
        var db = PelraNorLiveDatabase.CreateInMemory(options);
        // The trailing 0 indexes field 0, name; age stays unindexed, and the access-path tests
        // rely on that.
        Assert.True(db.TryDefineLabel(Label("Person", [("name", LorrovexWireType.Utf8String), ("age", LorrovexWireType.Int32)], 0)).IsSuccess());
        Assert.True(db.TryDefineLabel(Label("City", [("name", LorrovexWireType.Utf8String)])).IsSuccess());
        GraphVertexId ann = Value(db.TryAddVertex("Person", Text("Ann"), Int(34)));
        GraphVertexId bob = Value(db.TryAddVertex("Person", Text("Bob"), Int(41)));
        GraphVertexId cid = Value(db.TryAddVertex("Person", Text("Cid"), Int(29)));
        // The second Ann is not kept in a variable; it exists so a name seek returns two vertices.
        Value(db.TryAddVertex("Person", Text("Ann"), Int(52)));
        GraphVertexId oslo = Value(db.TryAddVertex("City", Text("Oslo")));
        Assert.True(db.TryAddEdge(ann, bob, "KNOWS").IsSuccess());
        Assert.True(db.TryAddEdge(bob, cid, "KNOWS").IsSuccess());
        Assert.True(db.TryAddEdge(ann, oslo, "LIVES_IN").IsSuccess());
        return db;
    }

    /// <summary>
    /// Each entry of indexedFields is a field position and becomes its own non-unique index with
    /// one ascending sort field; with none given, the label has no index.
    /// </summary>
    internal static GraphLabelPropertySchema Label(string name, (string Name, LorrovexWireType Type)[] fields, params ushort[] indexedFields) =>
        new(
            name,
            new LorrovexRecordDescriptor([.. fields.Select(f => new LorrovexFieldDescriptor(f.Name, f.Type))]),
            [.. indexedFields.Select(f => new GraphIndexDescriptor(false, [new GraphIndexSortField(f, GraphIndexSortDirection.Ascending)]))]);

    /// <summary>The SPARQL issue's quads: alice, bob and erin in the default graph, carol in ex:g1.</summary>
    internal static void AddRdf(PelraNorLiveDatabase db)
    {
        RdfQuad[] quads =
        [
            new(Iri("alice"), Iri("name"), new RdfLiteral("Alice")),
            new(Iri("bob"), Iri("name"), new RdfLiteral("Bob", Language: "en")),
            new(Iri("alice"), Iri("knows"), Iri("bob")),
            new(Iri("alice"), Iri("age"), new RdfLiteral("30", Xsd + "integer")),
            new(Iri("bob"), Iri("age"), new RdfLiteral("25", Xsd + "integer")),
            new(Iri("erin"), Iri("name"), new RdfLiteral("Erin")),
            new(Iri("carol"), Iri("name"), new RdfLiteral("Carol"), Iri("g1")),
        ];
        foreach (RdfQuad quad in quads)
        {
            Assert.True(db.TryAddQuad(quad).IsSuccess());
        }
    }

    internal static T Value<T>(Result<T> result)
    {
        // Passes the error message to the assertion so a failed call shows why it failed.
        Assert.True(result.IsSuccess(out T? value, out IError? error), error?.Message);
        return value;
    }

    internal static IError Error<T>(Result<T> result)
    {
        // Asserts that the call failed and returns the error so the test can check its code or
        // message.
        Assert.False(result.IsSuccess(out _, out IError? error));
        return error;
    }

    internal static LorrovexCellValue[] Row(params LorrovexCellValue[] cells) => cells;

    /// <summary>
    /// Converts each result row to an array so rows compare element by element in Assert.Equal.
    /// </summary>
    internal static IEnumerable<LorrovexCellValue[]> Rows(PelraNor.Query.GraphQueryResult result) => result.Rows.Select(row => row.ToArray());
}
