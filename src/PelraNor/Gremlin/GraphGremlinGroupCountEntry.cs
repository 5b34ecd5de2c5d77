/*
 * Pairs one grouped property value with the number of vertices holding it.
 */
using LorrovexWire;

namespace PelraNor.Gremlin;

public sealed record GraphGremlinGroupCountEntry(LorrovexCellValue Key, long Count);
