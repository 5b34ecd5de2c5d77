// Stand-in for the outside library LorrovexWire, which no registry serves here.
// It holds only the members that PelraNor calls: wire types, typed cells, record descriptors and key ordering.
using System.Collections.Immutable;

namespace LorrovexWire;

/// <summary>The scalar kinds a Lorrovex cell can carry.</summary>
public enum LorrovexWireType : byte
{
    Boolean,
    Byte,
    SByte,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Int64,
    UInt64,
    Single,
    Double,
    Decimal,
    Utf8String,
}

/// <summary>One named, typed field of a record.</summary>
public sealed record LorrovexFieldDescriptor(string NameUtf8, LorrovexWireType WireType);

/// <summary>The ordered fields of a record type.</summary>
public sealed record LorrovexRecordDescriptor(ImmutableArray<LorrovexFieldDescriptor> Fields);

/// <summary>What a wire type supports.</summary>
public readonly record struct LorrovexWireTypeInfo(LorrovexWireType WireType, bool SupportsSecondaryIndexKeys);

/// <summary>Looks up the capabilities of each wire type.</summary>
public static class LorrovexWireTypeCatalog
{
    /// <summary>Gets the capabilities of <paramref name="type"/>; false for an unknown type.</summary>
    public static bool TryGet(LorrovexWireType type, out LorrovexWireTypeInfo info)
    {
        info = new LorrovexWireTypeInfo(type, type is not (LorrovexWireType.Single or LorrovexWireType.Double));
        return Enum.IsDefined(type);
    }
}
