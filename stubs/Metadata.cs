// Stand-in for the host's SDK (node and parameter metadata read by the designer): not the host's own code.
namespace SDM.Flow.Abstractions.Metadata;

public enum FlowNodeGroup
{
    Data,
    Variable,
    Compare,
    Logic,
    Event,
    FlowControl
}

public enum ParamKind
{
    Any,
    Value,
    Variable,
    Resource,
    Enum,
    Combo,
    Expression
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class FlowNodeAttribute(string typeName, FlowNodeGroup group = FlowNodeGroup.Data, string? displayName = null) : Attribute
{
    public string TypeName { get; } = typeName;
    public FlowNodeGroup Group { get; set; } = group;
    public string? DisplayName { get; set; } = displayName;
    public string? Icon { get; set; }
    public string? IconAsset { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class ParamAttribute : Attribute
{
    public string? Label { get; set; }
    public ParamKind Kind { get; set; }
    public string? Group { get; set; }
    public int Order { get; set; }
    public bool Required { get; set; }
    public string? Description { get; set; }
    public string? Resource { get; set; }
    public string? OptionsProvider { get; set; }
    public string? VisibleWhen { get; set; }
    public Type? TargetType { get; set; }
    public string? TargetTypeFrom { get; set; }
    public string? EmptyLabel { get; set; }
}

[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public sealed class ParamOptionAttribute(string value, string label) : Attribute
{
    public string Value { get; } = value;
    public string Label { get; } = label;
    public string? Description { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class ParamRangeAttribute(double min, double max) : Attribute
{
    public double Min { get; } = min;
    public double Max { get; } = max;
    public double Step { get; set; }
    public string? Unit { get; set; }
}
