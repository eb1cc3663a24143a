// Stand-in for the host's SDK (variable handle): not the host's own code.
using SDM.Variable.Models;

namespace SDM.Variable.Abstractions;

public interface IVariableHandle
{
    object? Value { get; }
    VarType Type { get; }
    WriteResult Set(object? value);
}
