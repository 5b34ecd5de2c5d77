// Stand-in for the outside library LorrovexWire, which no registry serves here: one typed, nullable cell.
using System.Globalization;

namespace LorrovexWire;

/// <summary>One typed value of a record field, or a typed null.</summary>
public readonly struct LorrovexCellValue : IEquatable<LorrovexCellValue>
{
    private readonly object? _value;

    private LorrovexCellValue(LorrovexWireType wireType, object? value)
    {
        WireType = wireType;
        _value = value;
    }

    /// <summary>The cell's wire type.</summary>
    public LorrovexWireType WireType { get; }

    /// <summary>True for a typed null.</summary>
    public bool IsNull => _value is null;

    public static LorrovexCellValue Utf8String(string value) => new(LorrovexWireType.Utf8String, value ?? throw new ArgumentNullException(nameof(value)));
    public static LorrovexCellValue Boolean(bool value) => new(LorrovexWireType.Boolean, value);
    public static LorrovexCellValue Int32(int value) => new(LorrovexWireType.Int32, value);
    public static LorrovexCellValue Int64(long value) => new(LorrovexWireType.Int64, value);
    public static LorrovexCellValue UInt32(uint value) => new(LorrovexWireType.UInt32, value);
    public static LorrovexCellValue UInt64(ulong value) => new(LorrovexWireType.UInt64, value);
    public static LorrovexCellValue Single(float value) => new(LorrovexWireType.Single, value);
    public static LorrovexCellValue Double(double value) => new(LorrovexWireType.Double, value);
    public static LorrovexCellValue Decimal(decimal value) => new(LorrovexWireType.Decimal, value);
    public static LorrovexCellValue NullOf(LorrovexWireType wireType) => new(wireType, null);

    public byte GetByte() => Get<byte>(LorrovexWireType.Byte);
    public sbyte GetSByte() => Get<sbyte>(LorrovexWireType.SByte);
    public short GetInt16() => Get<short>(LorrovexWireType.Int16);
    public ushort GetUInt16() => Get<ushort>(LorrovexWireType.UInt16);
    public int GetInt32() => Get<int>(LorrovexWireType.Int32);
    public uint GetUInt32() => Get<uint>(LorrovexWireType.UInt32);
    public long GetInt64() => Get<long>(LorrovexWireType.Int64);
    public ulong GetUInt64() => Get<ulong>(LorrovexWireType.UInt64);
    public float GetSingle() => Get<float>(LorrovexWireType.Single);
    public double GetDouble() => Get<double>(LorrovexWireType.Double);
    public decimal GetDecimal() => Get<decimal>(LorrovexWireType.Decimal);

    internal object? Raw => _value;

    private T Get<T>(LorrovexWireType expected)
    {
        if (WireType != expected || _value is null)
        {
            throw new InvalidOperationException($"Cell holds {(IsNull ? "null " : string.Empty)}{WireType}, not {expected}.");
        }

        return (T)_value;
    }

    /// <summary>Two cells are equal when they have the same wire type and the same value (or are both null).</summary>
    public bool Equals(LorrovexCellValue other) => WireType == other.WireType && Equals(_value, other._value);

    public override bool Equals(object? obj) => obj is LorrovexCellValue other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(WireType, _value);

    public override string ToString() => _value is null ? "null" : Convert.ToString(_value, CultureInfo.InvariantCulture)!;

    public static bool operator ==(LorrovexCellValue left, LorrovexCellValue right) => left.Equals(right);

    public static bool operator !=(LorrovexCellValue left, LorrovexCellValue right) => !left.Equals(right);
}
