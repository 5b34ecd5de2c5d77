/*
 * Checks that the index advisor proposes a non-unique City(name) index only for equality filters
 * that scan, whether the query comes as Cypher, as Gremlin or from the slow-query log.
 */
using LorrovexWire;
using PelraNor.Diagnostics;
using static PelraNor.Tests.TestData;

namespace PelraNor.Tests;

public sealed class IndexAdvisorTests
{
    /// <summary>
    /// Every positive case expects the same result: exactly one suggestion, on City.name,
    /// non-unique, with a reason that mentions the property.
    /// </summary>
    private static void AssertCityName(GraphIndexSuggestionResult result)
    {
        GraphIndexSuggestion suggestion = Assert.Single(result.Suggestions);
        Assert.Equal("City", suggestion.LabelName);
        Assert.Equal<string>(["name"], suggestion.PropertyNames);
        Assert.False(suggestion.Descriptor.IsUnique);
        Assert.Contains("name", suggestion.Reason);
    }

    [Fact]
    public void SuggestFromCypher_SuggestsAnIndexForAScannedEqualityOnly()
    {
        using var db = CreateGraph();

        AssertCityName(Value(db.TrySuggestIndexesFromCypher("MATCH (c:City) WHERE c.name = 'Oslo' RETURN c")));
        // Person.name is already indexed, so an equality on it seeks and leaves nothing to
        // suggest.
        Assert.Empty(Value(db.TrySuggestIndexesFromCypher("MATCH (p:Person) WHERE p.name = 'Ann' RETURN p")).Suggestions);
    }

    [Fact]
    public void SuggestFromCypher_IgnoresRangePredicates()
    {
        using var db = PelraNorLiveDatabase.CreateInMemory();
        Assert.True(db.TryDefineLabel(Label("City", [("name", LorrovexWireType.Utf8String), ("pop", LorrovexWireType.Int32)])).IsSuccess());

        var range = Value(db.TrySuggestIndexesFromCypher("MATCH (c:City) WHERE c.pop > 1 AND c.pop < 9 RETURN c"));
        // The repeated c.name equality still yields a single suggestion, and the pop range adds
        // none.
        var mixed = Value(db.TrySuggestIndexesFromCypher("MATCH (c:City) WHERE c.name = 'Oslo' AND c.pop > 5 AND c.name = 'Oslo' RETURN c"));

        Assert.Empty(range.Suggestions);
        AssertCityName(mixed);
    }

    [Fact]
    public void SuggestFromGremlin_SuggestsAnIndexForAScannedHas()
    {
        using var db = CreateGraph();

        AssertCityName(Value(db.TrySuggestIndexesFromGremlin("g.V().hasLabel('City').has('name','Oslo')")));
    }

    [Fact]
    public void SuggestFromSlowQueryLog_UsesTheQueriesPastTheThreshold()
    {
        // A zero threshold logs every query, while a one-minute threshold keeps these fast queries
        // out of the log and so leaves no suggestions.
        using var logged = CreateGraph(new PelraNorLiveOptions { SlowQueryThreshold = TimeSpan.Zero });
        using var quick = CreateGraph(new PelraNorLiveOptions { SlowQueryThreshold = TimeSpan.FromMinutes(1) });

        foreach (var db in new[] { logged, quick })
        {
            Value(db.TryExecuteCypher("MATCH (c:City) WHERE c.name = 'Oslo' RETURN c"));
            Value(db.TryExecuteGremlin("g.V().hasLabel('City').has('name','Oslo')"));
        }

        // The Cypher and Gremlin queries filter the same property, and the advisor returns one
        // suggestion for both.
        AssertCityName(Value(logged.TrySuggestIndexesFromSlowQueryLog()));
        Assert.Empty(Value(quick.TrySuggestIndexesFromSlowQueryLog()).Suggestions);
    }
}
