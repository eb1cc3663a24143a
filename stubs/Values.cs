// Stand-in for the host's SDK (parameter values, conversion, comparison): not the host's own code.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using SDM.Variable.Models;

namespace SDM.Flow.Abstractions.Values;

public abstract class ParamValue
{
    public static ParamValue None { get; } = new LiteralValue(null);

    public abstract bool IsEmpty { get; }

    public abstract object? Resolve(IFlowContext context, VarType? type = null);
}

public class LiteralValue(object? value) : ParamValue
{
    public object? Value { get; } = value;

    public override bool IsEmpty => Value is null or "";

    public static LiteralValue OfString(string? value) => new(value);
    public static LiteralValue OfDouble(double value) => new(value);
    public static LiteralValue OfInt(int value) => new(value);
    public static LiteralValue OfBool(bool value) => new(value);

    /// <summary>The value as given, or converted to the type; null when it does not convert.</summary>
    public override object? Resolve(IFlowContext context, VarType? type = null)
    {
        if (type is null) return Value;
        return VariableValueConverter.TryConvertValue(type.Value, Value, out var converted) ? converted : null;
    }
}

/// <summary>A reference to a variable by its path.</summary>
public class ResourceValue(string path)
{
    public static ResourceValue Empty { get; } = new(string.Empty);

    public string Path { get; } = path;

    public bool IsEmpty => string.IsNullOrEmpty(Path);

    public object? Resolve(IFlowContext context) => context.BindVariable(this)?.Value;

    public string ResolveNameOrDisplay(IFlowContext context) => Path;
}

public class ExpressionValue
{
    public string Text { get; set; } = string.Empty;

    public bool IsEmpty => string.IsNullOrEmpty(Text);
}

public static class VariableValueConverter
{
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Invariant culture; null gives the type's default; throws when the value does not convert.
    /// A String takes other objects (rows, lists) as JSON text.</summary>
    public static object? ConvertValue(VarType type, object? value) => type switch
    {
        VarType.Bool => Convert.ToBoolean(value ?? false, CultureInfo.InvariantCulture),
        VarType.Int => Convert.ToInt32(value ?? 0, CultureInfo.InvariantCulture),
        VarType.Long => Convert.ToInt64(value ?? 0L, CultureInfo.InvariantCulture),
        VarType.Double => Convert.ToDouble(value ?? 0d, CultureInfo.InvariantCulture),
        _ => value is null or IConvertible
            ? Convert.ToString(value, CultureInfo.InvariantCulture)
            : JsonSerializer.Serialize(value, Json)
    };

    /// <summary>As ConvertValue, but false instead of throwing when the value does not convert.</summary>
    public static bool TryConvertValue(VarType type, object? value, out object? converted)
    {
        try
        {
            converted = ConvertValue(type, value);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            converted = null;
            return false;
        }
    }
}

public readonly record struct ComparisonResult(bool IsMatched);

public static class ValueComparer
{
    /// <summary>Both sides converted to the type; Double equal within the tolerance; strings ordinal.</summary>
    public static ComparisonResult Compare(object? left, object? right, string op, VarType type, double tolerance)
    {
        var l = VariableValueConverter.ConvertValue(type, left);
        var r = VariableValueConverter.ConvertValue(type, right);
        int order = type switch
        {
            VarType.Double when Math.Abs((double)l! - (double)r!) <= tolerance => 0,
            VarType.String => string.CompareOrdinal((string?)l, (string?)r),
            _ => ((IComparable)l!).CompareTo(r)
        };
        return new ComparisonResult(op switch
        {
            "==" or "=" => order == 0,
            "!=" or "<>" => order != 0,
            ">" => order > 0,
            "<" => order < 0,
            ">=" => order >= 0,
            "<=" => order <= 0,
            _ => false
        });
    }
}
