/*
 * Applies one arithmetic operation to a numeric variable and writes the result back. ExecuteAsync
 * first binds Target to a handle and reads its value as a double. It then resolves the left
 * operand, falling back to that value, and the right operand, falling back to a step of 1 where
 * allowed. Both go with Operation to VariableNodeHelpers.TryEvaluate, and the result is written
 * through the same handle. The first step that fails stops the node with a Failure carrying its
 * message.
 */
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Data.Nodes;

[Transient]
[FlowNode("CalcVar", FlowNodeGroup.Variable, "变量计算", Icon = "Math", IconAsset = "NodeFunction.png")]
public class CalcVarNode : FlowNodeBase
{
    /// <summary>
    /// Serves both as the initial literal for Operand and as the fallback in TryResolveOperand, so
    /// an empty operand on an operation that accepts one acts as a step of 1.
    /// </summary>
    private const double DefaultStep = 1;

    /// <summary>
    /// 目标变量（计算并写回的数值变量，资源选择器）
    /// </summary>
    [Param(Label = "目标变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "目标", Order = 0, Required = true,
        Description = "被计算并写回的数值变量，例如当前操作槽位")]
    public ResourceValue Target { get; set; } = ResourceValue.Empty;

    /// <summary>
    /// 计算操作
    /// </summary>
    [Param(Label = "操作", Kind = ParamKind.Combo, Group = "计算", Order = 1,
        Description = "赋值、递增递减或加减乘除，结果写回目标变量")]
    [ParamOption("Assign", "赋值 (=)")]
    [ParamOption("Inc", "递增 (+=)")]
    [ParamOption("Dec", "递减 (-=)")]
    [ParamOption("Add", "加 (+)")]
    [ParamOption("Sub", "减 (-)")]
    [ParamOption("Mul", "乘 (*)")]
    [ParamOption("Div", "除 (/)")]
    public string Operation { get; set; } = "Assign";

    /// <summary>
    /// 左操作数（加减乘除默认取目标变量当前值；赋值与递增递减忽略）
    /// </summary>
    [Param(Label = "左操作数", Kind = ParamKind.Value, TargetType = typeof(double), Group = "计算", Order = 2,
        Description = "加减乘除时可选。留空则用目标变量当前值；赋值与递增递减忽略此项",
        EmptyLabel = "用目标变量")]
    public ParamValue Left { get; set; } = ParamValue.None;

    /// <summary>
    /// 操作数（赋值为新值；递增递减默认 1；加减乘除为右操作数）
    /// </summary>
    [Param(Label = "操作数", Kind = ParamKind.Value, TargetType = typeof(double), Group = "计算", Order = 3,
        Description = "常量 / 变量引用 / 节点输出。赋值时作为新值；递增递减默认 1；加减乘除作为右操作数")]
    public ParamValue Operand { get; set; } = LiteralValue.OfDouble(DefaultStep);

    public CalcVarNode(ILogService? logger = null) : base(logger)
    {
        Name = "变量计算";
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // Checked before binding, so an unset target fails with its own message instead of a
        // missing-variable one.
        if (Target.IsEmpty)
        {
            return Task.FromResult(Failure("未指定目标变量"));
        }

        IVariableHandle? handle = context.BindVariable(Target);
        if (handle is null)
        {
            return Task.FromResult(Failure($"变量不存在: {Target.Path}"));
        }

        // The target is read once here and passed to TryResolveLeft as the default left operand.
        double current = AsDouble(handle.Value);

        if (!TryResolveLeft(context, current, out double left, out string? leftError))
        {
            return Task.FromResult(Failure(leftError));
        }

        if (!TryResolveOperand(context, out double operand, out string? operandError))
        {
            return Task.FromResult(Failure(operandError));
        }

        if (!VariableNodeHelpers.TryEvaluate(Operation, left, operand, out double result, out string? evaluateError))
        {
            return Task.FromResult(Failure(evaluateError));
        }

        WriteResult writeResult = handle.Set(result);
        // A write that was not applied still counts as success when its verdict is NoAction; any
        // other unapplied verdict fails the node and names the verdict.
        if (!writeResult.Applied &&
            writeResult.Verdict != WriteVerdict.NoAction)
        {
            return Task.FromResult(Failure($"写入变量被拒绝({writeResult.Verdict}): {Target.Path}"));
        }

        // Reads the handle again instead of reusing result, so the output and the log show what
        // the variable holds after Set.
        object? final = handle.Value;
        Logger?.Debug($"变量计算: {Target.ResolveNameOrDisplay(context)} {FormatOperation(left, operand)} => {final}");

        return Task.FromResult(Success(final));
    }

    /// <summary>
    /// 解析左操作数：用户若显式提供则按常量/变量/节点输出解析，否则取目标变量当前值。
    /// </summary>
    private bool TryResolveLeft(IFlowContext context, double current, out double left, out string? error)
    {
        // Preset to the target's current value so every early return of true yields it, e.g. with
        // the target at 5 and Left empty, left is 5.
        left = current;
        error = null;

        if (VariableNodeHelpers.CalcOp.IgnoresLeftOperand(Operation) || Left is null || Left.IsEmpty)
        {
            return true;
        }

        // A Left that is set but resolves to null fails rather than falling back to the current
        // value.
        object? raw = Left.Resolve(context, VarType.Double);
        if (raw is null)
        {
            error = "变量计算未完成：左操作数未设置。";
            return false;
        }

        left = AsDouble(raw);
        return true;
    }

    /// <summary>
    /// 解析操作数；为空时对递增递减回退默认步长 1，其他操作要求必须提供。
    /// </summary>
    private bool TryResolveOperand(IFlowContext context, out double operand, out string? error)
    {
        operand = DefaultStep;
        error = null;

        if (Operand is null || Operand.IsEmpty)
        {
            if (VariableNodeHelpers.CalcOp.AllowsEmptyOperand(Operation))
            {
                return true;
            }

            error = "变量计算未完成：操作数未设置。";
            return false;
        }

        object? raw = Operand.Resolve(context, VarType.Double);
        if (raw is null)
        {
            error = "变量计算未完成：操作数未设置。";
            return false;
        }

        operand = AsDouble(raw);
        return true;
    }

    /// <summary>
    /// Builds only the log text; Assign omits the left side and an unrecognised operation is shown
    /// by name, e.g. Mul with left 3 and operand 2 gives "3 * 2".
    /// </summary>
    private string FormatOperation(double left, double operand)
    {
        return Operation switch
        {
            "Assign" => $"= {operand}",
            "Inc" => $"{left} += {operand}",
            "Dec" => $"{left} -= {operand}",
            "Add" => $"{left} + {operand}",
            "Sub" => $"{left} - {operand}",
            "Mul" => $"{left} * {operand}",
            "Div" => $"{left} / {operand}",
            _ => Operation
        };
    }

    /// <summary>
    /// 按数值变量语义将变量值转换为 double（统一复用框架转换器）。
    /// </summary>
    private static double AsDouble(object? value)
    {
        // The target value and both operands all go through this converter, so they share its
        // rules for turning stored values into doubles; its result is unboxed straight to double.
        return (double)VariableValueConverter.ConvertValue(VarType.Double, value)!;
    }
}
