// Stand-in for the host's SDK (node results and ports): not the host's own code.
namespace SDM.Flow.Models;

public class FlowNodeResult
{
    public bool Success { get; set; }
    public object? Output { get; set; }
    public string? NextPortName { get; set; }
    public string? ErrorMessage { get; set; }
}

public class FlowPort(string name, Type? type = null, bool isInput = false)
{
    public string Name { get; } = name;
    public Type Type { get; } = type ?? typeof(object);
    public bool IsInput { get; } = isInput;
}
