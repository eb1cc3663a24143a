/*
 * Compares two resolved values with a chosen operator and routes the flow to a True or False
 * output port. Text operators are handled here on the string forms of the values; every other
 * operator goes to ValueComparer with a VarType inferred from the two values, first from their
 * runtime types and then by parsing their text. The boolean result is optionally stored in a
 * variable before a port is chosen, and a rejected write fails the node instead of routing it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Data.Nodes;

[Transient]
[FlowNode("Compare", FlowNodeGroup.Compare, "比较判断", Icon = "Compare", IconAsset = "NodeJudge.png")]
public class CompareNode : FlowNodeBase
{
    [Param(Label = "左操作数", Kind = ParamKind.Value, TargetType = typeof(string), Group = "条件", Order = 0,
        Description = "支持常量 / 变量引用 / 节点输出")]
    public ParamValue Left { get; set; } = LiteralValue.OfString(string.Empty);

    [Param(Label = "比较运算符", Kind = ParamKind.Combo, Group = "条件", Order = 1)]
    [ParamOption("==", "等于")]
    [ParamOption("!=", "不等于")]
    [ParamOption(">", "大于")]
    [ParamOption("<", "小于")]
    [ParamOption(">=", "大于等于")]
    [ParamOption("<=", "小于等于")]
    [ParamOption("Contains", "包含")]
    [ParamOption("StartsWith", "以...开头")]
    [ParamOption("EndsWith", "以...结尾")]
    [ParamOption("IgnoreCase", "忽略大小写相等")]
    public string Operator { get; set; } = "==";

    [Param(Label = "右操作数", Kind = ParamKind.Value, TargetType = typeof(string), Group = "条件", Order = 2,
        Description = "支持常量 / 变量引用 / 节点输出")]
    public ParamValue Right { get; set; } = LiteralValue.OfString(string.Empty);

    /// <summary>
    /// 将比较结果写入的变量（可选）。
    /// </summary>
    [Param(Label = "结果变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 3,
        Description = "比较结果写入该变量（可选）")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public CompareNode(ILogService? logger = null) : base(logger)
    {
        Name = "比较判断";
    }

    /// <summary>
    /// With the automatic fail port off, InitializePorts declares the only outputs, True and False.
    /// </summary>
    protected override bool AutoAddFailPort => false;

    protected override void InitializePorts()
    {
        _inputPorts.Add(new FlowPort("In", typeof(object), true));
        _outputPorts.Add(new FlowPort("True"));
        _outputPorts.Add(new FlowPort("False"));
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // Unset operands come back as empty text rather than null, see ResolveValue.
        object? left = ResolveValue(Left, context);
        object? right = ResolveValue(Right, context);

        bool result = Compare(left, right, Operator);

        Logger?.Debug($"比较: {left} {Operator} {right} = {result}");

        if (!ResultVariable.IsEmpty)
        {
            WriteResult writeResult = context.SetVariable(ResultVariable, result);
            if (!writeResult.Applied &&
                writeResult.Verdict != WriteVerdict.NoAction)
            {
                return Task.FromResult(Failure($"写入变量被拒绝({writeResult.Verdict}): {ResultVariable.Path}"));
            }
        }

        // The port name passed to Success is one of the two output ports declared in
        // InitializePorts.
        string outputPort = result ? "True" : "False";
        return Task.FromResult(Success(result, outputPort));
    }

    private static bool Compare(object? left, object? right, string op)
    {
        // 字符串类专属操作，先处理
        switch (op)
        {
            case "Contains":
            case "StartsWith":
            case "EndsWith":
            case "IgnoreCase":
                // Null becomes empty text, so an empty right side makes Contains, StartsWith and
                // EndsWith true for any left value.
                string ls = Convert.ToString(left) ?? string.Empty;
                string rs = Convert.ToString(right) ?? string.Empty;
                // Contains compares ordinally, StartsWith and EndsWith use the current culture,
                // and IgnoreCase is an ordinal case-insensitive equality.
                return op switch
                {
                    "Contains" => ls.Contains(rs),
                    "StartsWith" => ls.StartsWith(rs),
                    "EndsWith" => ls.EndsWith(rs),
                    "IgnoreCase" => string.Equals(ls, rs, StringComparison.OrdinalIgnoreCase),
                    _ => false
                };
        }

        // 通用比较：统一委托到 SDM.Flow.Abstractions.Values.ValueComparer
        VarType type = InferVarType(left, right);
        // A fixed 0.0001 is passed alongside the inferred type; only IsMatched of the returned
        // comparison is used.
        return ValueComparer.Compare(left, right, op, type, 0.0001).IsMatched;
    }

    /// <summary>
    /// 推导两个操作数的变量类型，供 ValueComparer 选择正确的转换与比较语义。
    /// </summary>
    private static VarType InferVarType(object? left, object? right) => (left, right) switch
    {
        (bool, bool) => VarType.Bool,
        (int, int) => VarType.Int,
        (long, long) => VarType.Long,
        (double, double) or (float or decimal, _) or (_, float or decimal) => VarType.Double,
        _ => InferVarType(Convert.ToString(left) ?? string.Empty, Convert.ToString(right) ?? string.Empty)
    };

    /// <summary>
    /// 字符串形式推导变量类型（仅用于无原始数据的文本比较）。
    /// </summary>
    private static VarType InferVarType(string left, string right)
    {
        // Checks run from narrowest to widest, so "1" is Int, "3000000000" fails int but passes
        // long, "1.5" is Double, and anything unparsed on either side is String; mixed runtime
        // types land here too, e.g. int 5 against string "5" gives Int.
        if (bool.TryParse(left, out _) && bool.TryParse(right, out _)) return VarType.Bool;
        if (int.TryParse(left, out _) && int.TryParse(right, out _)) return VarType.Int;
        if (long.TryParse(left, out _) && long.TryParse(right, out _)) return VarType.Long;
        if (double.TryParse(left, out _) && double.TryParse(right, out _)) return VarType.Double;
        return VarType.String;
    }

    private static object? ResolveValue(ParamValue? value, IFlowContext context)
    {
        // An unset or missing operand becomes empty text, which parses as no boolean or number, so
        // comparisons against it fall back to VarType.String.
        if (value is null || value.IsEmpty)
            return string.Empty;

        return value.Resolve(context);
    }
}
