using System.Collections.Immutable;
using PelraNor.Query;
using PelraNor.Schema;

namespace PelraNor.Diagnostics;

/// <summary>
/// The plan an index suggestion was drawn from, and the suggested indexes.
/// </summary>
public sealed record GraphIndexSuggestionResult(GraphExplainPlan Plan, ImmutableArray<GraphIndexSuggestion> Suggestions);

/// <summary>
/// One suggested secondary index on a label.
/// </summary>
public sealed record GraphIndexSuggestion(
    string LabelName,
    ImmutableArray<string> PropertyNames,
    GraphIndexDescriptor Descriptor,
    string Reason);

/// <summary>
/// The query languages the slow-query log records.
/// </summary>
internal enum GraphQueryLanguage
{
    Cypher,
    Gremlin,
}

/// <summary>
/// One query that took at least the slow-query threshold.
/// </summary>
internal sealed record GraphSlowQueryEntry(GraphQueryLanguage Language, string QueryText, TimeSpan Elapsed);

/// <summary>
/// The most recent slow queries, oldest first.
/// </summary>
internal sealed class GraphSlowQueryLog
{
    private const int Capacity = 256;
    private readonly Queue<GraphSlowQueryEntry> _entries = new();

    internal void Record(GraphSlowQueryEntry entry)
    {
        lock (_entries)
        {
            if (_entries.Count == Capacity)
            {
                _entries.Dequeue();
            }

            _entries.Enqueue(entry);
        }
    }

    internal ImmutableArray<GraphSlowQueryEntry> Snapshot()
    {
        lock (_entries)
        {
            return [.. _entries];
        }
    }
}
