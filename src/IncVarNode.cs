/*
 * Adds or subtracts a step on a numeric variable and writes the new value back to that same
 * variable. ExecuteAsync binds one handle for the target, reads the current value through
 * AsDouble, gets the step from ResolveStep, writes the sum or difference through the same handle,
 * and reads it back for the output. A missing target, an unbound variable or a refused write fails
 * the node before any output is produced.
 */
using System;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Data.Nodes;

/// <summary>
/// 变量自增自减节点：在现有数值变量上 +/- 指定步长，结果写回该变量本身
/// </summary>
[Transient]
[FlowNode("IncVar", FlowNodeGroup.Variable, "变量增减", Icon = "Variable", IconAsset = "NodeAction.png")]
public class IncVarNode : FlowNodeBase
{
    /// <summary>
    /// Operation is compared against these exact strings, and only "Dec" subtracts, so any other
    /// value, including a mistyped one, increments.
    /// </summary>
    private const string OperationIncrement = "Inc";
    private const string OperationDecrement = "Dec";
    /// <summary>
    /// This value is both the initial literal for Step and the fallback when Step is empty or
    /// resolves to null.
    /// </summary>
    private const double DefaultStep = 1d;

    /// <summary>
    /// 被增减的目标变量（必须为数值类型，结果写回该变量）
    /// </summary>
    [Param(Label = "目标变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "目标", Order = 0, Required = true,
        Description = "被增减的数值变量，新值写回该变量本身")]
    public ResourceValue Target { get; set; } = ResourceValue.Empty;

    /// <summary>
    /// 操作类型：Inc 自增 / Dec 自减，默认自增
    /// </summary>
    [Param(Label = "操作", Kind = ParamKind.Enum, Group = "参数", Order = 1,
        Description = "对目标变量执行自增或自减")]
    [ParamOption(OperationIncrement, "自增 (+)")]
    [ParamOption(OperationDecrement, "自减 (-)")]
    public string Operation { get; set; } = OperationIncrement;

    /// <summary>
    /// 增减步长，支持引用其它变量/节点输出；未填写默认 1
    /// </summary>
    [Param(Label = "步长", Kind = ParamKind.Any, TargetType = typeof(double), Group = "参数", Order = 2,
        Description = "每次增减的幅度，支持常量 / 变量引用 / 节点输出，默认 1")]
    public ParamValue Step { get; set; } = LiteralValue.OfDouble(DefaultStep);

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="logger">日志服务</param>
    public IncVarNode(ILogService? logger = null) : base(logger)
    {
        Name = "变量增减";
    }

    /// <summary>
    /// 执行变量自增自减
    /// </summary>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, System.Threading.CancellationToken ct = default)
    {
        if (Target.IsEmpty)
        {
            return Task.FromResult(Failure("未指定目标变量"));
        }

        // 绑定目标变量句柄：读取与写回使用同一句柄
        var handle = context.BindVariable(Target);
        if (handle is null)
        {
            return Task.FromResult(Failure($"变量不存在: {Target.Path}"));
        }

        double current = AsDouble(handle.Value);
        double step = ResolveStep(context);
        // For example, a current value of 5 with a step of 2 and Operation "Dec" gives 3, and a
        // negative step with "Inc" also lowers the value.
        double result = Operation == OperationDecrement ? current - step : current + step;

        var writeResult = handle.Set(result);
        if (!writeResult.Applied && writeResult.Verdict != WriteVerdict.NoAction)
        {
            return Task.FromResult(Failure($"写入变量被拒绝({writeResult.Verdict}): {Target.Path}"));
        }

        // The output is re-read from the handle after the write, so it shows what the variable
        // actually holds, which can differ from result when the write was a NoAction.
        var final = handle.Value;
        Logger?.Debug($"变量增减: {Target.ResolveNameOrDisplay(context)} {(Operation == OperationDecrement ? "-" : "+")}= {step} => {final}");
        return Task.FromResult(Success(final, "Out"));
    }

    /// <summary>
    /// 解析步长：常量、变量引用或节点输出，未填写时取默认 1
    /// </summary>
    private double ResolveStep(IFlowContext context)
    {
        if (Step == null || Step.IsEmpty)
        {
            return DefaultStep;
        }
        var resolved = Step.Resolve(context, VarType.Double);
        // A null resolution falls back to 1 rather than 0, so an unresolved reference still moves
        // the variable by one.
        return AsDouble(resolved ?? DefaultStep);
    }

    /// <summary>
    /// 将值转换为双精度浮点数
    /// </summary>
    private static double AsDouble(object? value)
    {
        return (double)VariableValueConverter.ConvertValue(VarType.Double, value)!;
    }
}
