// Stand-in for the host's SDK (variable types and write results): not the host's own code.
namespace SDM.Variable.Models;

public enum VarType
{
    Bool,
    Int,
    Long,
    Double,
    String
}

public enum WriteVerdict
{
    Applied,
    NoAction,
    Locked,
    TypeMismatch,
    NotFound
}

public readonly record struct WriteResult(bool Applied, WriteVerdict Verdict);
