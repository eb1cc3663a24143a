// Stand-in for the host's SDK (node base class, flow context, runtime state): not the host's own code.
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace SDM.Flow.Abstractions;

public abstract class FlowNodeBase
{
    protected readonly List<FlowPort> _inputPorts = [];
    protected readonly List<FlowPort> _outputPorts = [];

    protected FlowNodeBase(ILogService? logger = null)
    {
        Logger = logger;
        InitializePorts();
        if (AutoAddFailPort)
            _outputPorts.Add(new FlowPort("Fail", typeof(object)));
    }

    public string Name { get; set; } = string.Empty;
    public IReadOnlyList<FlowPort> InputPorts => _inputPorts;
    public IReadOnlyList<FlowPort> OutputPorts => _outputPorts;
    protected ILogService? Logger { get; }
    protected virtual bool AutoAddFailPort => true;

    protected virtual void InitializePorts()
    {
        _inputPorts.Add(new FlowPort("In", typeof(object), isInput: true));
        _outputPorts.Add(new FlowPort("Out", typeof(object)));
    }

    public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

    protected FlowNodeResult Success(object? output, string port = "Out")
        => new() { Success = true, Output = output, NextPortName = port };

    protected FlowNodeResult Failure(string? message)
        => new() { Success = false, NextPortName = "Fail", ErrorMessage = message };

    /// <summary>Empty gives the fallback; otherwise the value as int, or an error naming the label.</summary>
    protected (int Value, string? Error) ResolveIntParameter(IFlowContext context, ParamValue? value, int fallback, string label)
    {
        if (value is null || value.IsEmpty) return (fallback, null);
        return value.Resolve(context, VarType.Int) is int converted
            ? (converted, null)
            : (fallback, $"{label}参数无效: {value.Resolve(context)}");
    }
}

public interface IFlowContext
{
    /// <summary>Variable name to current value, for ${Name} placeholders.</summary>
    IReadOnlyDictionary<string, object?> Variables { get; }
    IVariableHandle? BindVariable(ResourceValue resource);
    WriteResult SetVariable(ResourceValue resource, object? value);
}

/// <summary>The host's plain flow context: variables declared by name, type, start value and lock.</summary>
public class FlowContext : IFlowContext
{
    private readonly Dictionary<string, FlowVariable> _variables = [];

    public void Declare(string name, VarType type, object? value, bool locked = false)
        => _variables[name] = new FlowVariable(type, VariableValueConverter.ConvertValue(type, value), locked);

    public IReadOnlyDictionary<string, object?> Variables => _variables.ToDictionary(v => v.Key, v => v.Value.Value);

    public IVariableHandle? BindVariable(ResourceValue resource) => _variables.GetValueOrDefault(resource.Path);

    public WriteResult SetVariable(ResourceValue resource, object? value)
        => BindVariable(resource)?.Set(value) ?? new WriteResult(false, WriteVerdict.NotFound);

    private sealed class FlowVariable(VarType type, object? value, bool locked) : IVariableHandle
    {
        public object? Value { get; private set; } = value;
        public VarType Type { get; } = type;

        public WriteResult Set(object? value)
        {
            if (locked) return new WriteResult(false, WriteVerdict.Locked);
            // Only a String variable takes null (as ""); a value that does not convert is refused.
            if ((value is null && Type != VarType.String) || !VariableValueConverter.TryConvertValue(Type, value, out var converted))
                return new WriteResult(false, WriteVerdict.TypeMismatch);
            if (Equals(converted, Value)) return new WriteResult(false, WriteVerdict.NoAction);
            Value = converted;
            return new WriteResult(true, WriteVerdict.Applied);
        }
    }
}

public interface IFlowEventStatePublisher
{
    void PublishEventState(string eventName, bool isSet, object? data = null);
}

public static class FlowRuntimeState
{
    /// <summary>Told of each event state change, when set.</summary>
    public static IFlowEventStatePublisher? Publisher { get; set; }
}
