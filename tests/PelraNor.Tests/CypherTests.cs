/*
 * Runs Cypher through a live database's execute and explain calls and checks columns, rows, plan
 * operators or the error code. Each test builds its own graph from the shared test data and
 * disposes it, so no test sees another's writes.
 */
using static PelraNor.Tests.TestData;

namespace PelraNor.Tests;

public sealed class CypherTests
{
    [Fact]
    public void ExecuteCypher_FiltersProjectsAndOrders()
    {
        using var db = CreateGraph();

        var result = Value(db.TryExecuteCypher("MATCH (p:Person) WHERE p.age > 30 RETURN p.name, p.age ORDER BY p.age"));

        Assert.Equal<string>(["p.name", "p.age"], result.Columns);
        // Rows come back in ascending age. The two "Ann" rows show that names are not unique, so
        // only the age tells them apart.
        Assert.Equal([Row(Text("Ann"), Int(34)), Row(Text("Bob"), Int(41)), Row(Text("Ann"), Int(52))], Rows(result));
    }

    [Fact]
    public void ExecuteCypher_OrdersANullPropertyFirst()
    {
        using var db = CreateGraph();
        // The cells follow the Person field order, name then age, and the age is a typed Int32
        // null. A plain null or another wire type would make TryAddVertex fail.
        Value(db.TryAddVertex("Person", Text("Eve"), LorrovexWire.LorrovexCellValue.NullOf(LorrovexWire.LorrovexWireType.Int32)));

        var result = Value(db.TryExecuteCypher("MATCH (p:Person) RETURN p.name ORDER BY p.age"));

        // The null age sorts ahead of every non-null age, so Eve comes first.
        Assert.Equal([Row(Text("Eve")), Row(Text("Cid")), Row(Text("Ann")), Row(Text("Bob")), Row(Text("Ann"))], Rows(result));
    }

    [Fact]
    public void ExecuteCypher_ExpandsVariableLengthPaths()
    {
        using var db = CreateGraph();

        var result = Value(db.TryExecuteCypher("MATCH (a:Person)-[:KNOWS*1..2]->(b:Person) WHERE a.age = 34 RETURN b.name"));

        Assert.Equal([Row(Text("Bob")), Row(Text("Cid"))], Rows(result));
    }

    [Fact]
    public void ExecuteCypher_GroupsCountsThenOrdersAndPages()
    {
        using var db = CreateGraph();

        var result = Value(db.TryExecuteCypher("MATCH (p:Person) RETURN p.name, count(p) AS n ORDER BY n DESC SKIP 0 LIMIT 1"));

        Assert.Equal<string>(["p.name", "n"], result.Columns);
        // count produces an Int64 cell, so the expected cell is built as Int64. Ann groups two
        // vertices, giving 2, the highest count.
        Assert.Equal([Row(Text("Ann"), LorrovexWire.LorrovexCellValue.Int64(2))], Rows(result));
    }

    [Fact]
    public void ExecuteCypher_AppliesTheRestOfWhereOnTheIndexSeekPath()
    {
        using var db = CreateGraph();

        var result = Value(db.TryExecuteCypher("MATCH (p:Person) WHERE p.name = 'Ann' AND p.age > 40 RETURN p.age"));

        // The name equality can use the index seek, but the age condition must still filter the
        // seek's rows. Of the two Anns (34 and 52), only the one aged 52 passes.
        Assert.Equal([Row(Int(52))], Rows(result));
    }

    [Fact]
    public void ExplainCypher_SeeksAnIndexedEqualityAndWarnsOnAScan()
    {
        using var db = CreateGraph();

        var seek = Value(db.TryExplainCypher("MATCH (p:Person) WHERE p.name = 'Ann' RETURN p"));
        var scan = Value(db.TryExplainCypher("MATCH (p:Person) WHERE p.age = 34 RETURN p"));

        Assert.Equal("IndexSeek", seek.Nodes[0].Operator);
        Assert.False(seek.HasScanWarning);
        // The explain plans show age has no index, so the query falls back to a label scan plus a
        // filter. That scan sets ScanSelected, and so HasScanWarning.
        Assert.Equal(["LabelScan", "Filter"], scan.Nodes.Select(n => n.Operator));
        Assert.True(scan.HasScanWarning);
    }

    /// <summary>
    /// Each case fails for its own reason: an undefined label, a string compared with an Int32
    /// field, a property Person lacks, an empty RETURN, and a path bound of 4294967298, which is
    /// beyond the 32-bit unsigned range.
    /// </summary>
    [Theory]
    [InlineData("MATCH (p:Robot) RETURN p")]
    [InlineData("MATCH (p:Person) WHERE p.age = 'x' RETURN p")]
    [InlineData("MATCH (p:Person) WHERE p.height = 3 RETURN p")]
    [InlineData("MATCH (p:Person) RETURN")]
    [InlineData("MATCH (a:Person)-[:KNOWS*1..4294967298]->(b:Person) RETURN b.name")]
    public void ExecuteCypher_RejectsUnknownNamesAndMismatchedLiterals(string cypher)
    {
        using var db = CreateGraph();

        Assert.Equal("MGR_CYPHER", Error(db.TryExecuteCypher(cypher)).Code);
    }
}
