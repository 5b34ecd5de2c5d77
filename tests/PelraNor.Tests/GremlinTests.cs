/*
 * Runs Gremlin traversals against the shared TestData graph and checks returned values, counts,
 * ordering, group counts, the access path chosen and explain output. Each test builds a fresh
 * in-memory graph, and the expected ids follow insertion order: Ann 34 is 1, Bob 2, Cid 3, Ann 52
 * is 4 and Oslo 5.
 */
using static PelraNor.Tests.TestData;

namespace PelraNor.Tests;

public sealed class GremlinTests
{
    [Fact]
    public void ExecuteGremlin_ReadsValuesThroughTheIndex()
    {
        using var db = CreateGraph();

        var result = Value(db.TryExecuteGremlin("g.V().hasLabel('Person').has('name','Ann').values('age')"));

        Assert.Equal<LorrovexWire.LorrovexCellValue>([Int(34), Int(52)], result.Values!.Value);
        // Person is indexed on field 0 (name), so the label-plus-name filter becomes a seek whose
        // signature names that index.
        Assert.Equal(PelraNor.Schema.GraphAccessPathKind.IndexSeek, result.AccessPath);
        Assert.Equal("Person(name)", result.IndexSignature);
    }

    [Fact]
    public void ExecuteGremlin_CountsOrdersAndGroupCounts()
    {
        using var db = CreateGraph();

        var count = Value(db.TryExecuteGremlin("g.V().has('age', 41).count()"));
        var ordered = Value(db.TryExecuteGremlin("g.V().hasLabel('Person').has('name','Ann').order().by('age', desc)"));
        var groups = Value(db.TryExecuteGremlin("g.V().hasLabel('Person').has('name','Ann').groupCount().by('age')"));

        Assert.Equal(1, count.Count);
        // Only Bob is 41, so the count is 1, and this traversal has no label-plus-name filter to
        // seek on.
        Assert.Equal(PelraNor.Schema.GraphAccessPathKind.LabelScan, count.AccessPath);
        // Descending age puts Ann 52 (id 4) before Ann 34 (id 1).
        Assert.Equal([4UL, 1UL], ordered.Vertices.Select(v => v.Value));
        Assert.Equal<PelraNor.Gremlin.GraphGremlinGroupCountEntry>([new(Int(34), 1), new(Int(52), 1)], groups.GroupCounts!.Value);
    }

    [Fact]
    public void ExecuteGremlin_OrdersANullPropertyFirst()
    {
        using var db = CreateGraph();
        Value(db.TryAddVertex("Person", Text("Ann"), LorrovexWire.LorrovexCellValue.NullOf(LorrovexWire.LorrovexWireType.Int32)));

        var ordered = Value(db.TryExecuteGremlin("g.V().hasLabel('Person').has('name','Ann').order().by('age')"));

        // The added Ann gets id 6 and a null age, which sorts before 34 and 52 in ascending order.
        Assert.Equal([6UL, 1UL, 4UL], ordered.Vertices.Select(v => v.Value));
    }

    [Fact]
    public void ExplainGremlin_SeeksAnIndexedPropertyAndWarnsOnAScan()
    {
        using var db = CreateGraph();

        var scan = Value(db.TryExplainGremlin("g.V().hasLabel('City').has('name','Oslo')"));
        var seek = Value(db.TryExplainGremlin("g.V().hasLabel('Person').has('name','Ann')"));

        // City has no index, so its name filter falls back to a label scan and sets the scan
        // warning.
        Assert.Equal("LabelScan", scan.Nodes[0].Operator);
        Assert.True(scan.HasScanWarning);
        Assert.Equal("IndexSeek", seek.Nodes[0].Operator);
        Assert.False(seek.HasScanWarning);
    }

    [Theory]
    [InlineData("g.V().count()")]
    [InlineData("g.V().has('nope', 1)")]
    [InlineData("g.V().has('age', 'old')")]
    [InlineData("g.V().hasLabel('Person').hasLabel('City').has('name','Oslo')")]
    [InlineData("g.V().has('name','Ann').limit(1).limit(2)")]
    public void ExecuteGremlin_RejectsMissingUnknownOrRepeatedSteps(string gremlin)
    {
        using var db = CreateGraph();

        // Each input lacks a filter, names an unknown property, compares the Int32 age with text,
        // or repeats hasLabel or limit.
        Assert.Equal("MGR_GREMLIN", Error(db.TryExecuteGremlin(gremlin)).Code);
    }
}
