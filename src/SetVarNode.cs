/*
 * Writes a value to a system variable by binding a handle to Target, resolving Value toward that
 * handle's type, and setting it. A missing target, an unbound variable or a refused write fails
 * the node; otherwise the resolved value becomes the output.
 */
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;

namespace Plugin.FlowNodes.Data.Nodes;

/// <summary>
/// 设置变量节点
/// </summary>
[Transient]
[FlowNode("SetVar", FlowNodeGroup.Variable, "设置变量", Icon = "Variable", IconAsset = "ImgSetVar.png")]
public class SetVarNode : FlowNodeBase
{
    /// <summary>
    /// 目标变量来源
    /// </summary>
    [Param(Label = "目标变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "目标", Order = 0, Required = true, Description = "被写入的系统变量路径")]
    public ResourceValue Target { get; set; } = ResourceValue.Empty;

    /// <summary>
    /// 要设置的值（字面量/变量引用/节点输出）
    /// </summary>
    [Param(Label = "值", Kind = ParamKind.Any, TargetTypeFrom = nameof(Target), Group = "赋值", Order = 1, Description = "字面量 / 变量引用 / 节点输出 三选一")]
    public ParamValue Value { get; set; } = ParamValue.None;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="logger">日志服务</param>
    public SetVarNode(ILogService? logger = null) : base(logger)
    {
        Name = "设置变量";
    }

    /// <summary>
    /// 执行设置变量
    /// </summary>
    /// <param name="context">流程上下文</param>
    /// <param name="ct">取消令牌</param>
    /// <returns>执行结果</returns>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, System.Threading.CancellationToken ct = default)
    {
        // The target is checked before binding, so an unset target gives its own message instead
        // of a failed lookup.
        if (Target.IsEmpty)
        {
            return Task.FromResult(Failure("未指定目标变量"));
        }

        // 绑定目标变量句柄
        var handle = context.BindVariable(Target);
        if (handle is null)
        {
            return Task.FromResult(Failure($"变量不存在: {Target.Path}"));
        }

        // The handle's type is passed to Resolve so the value is produced for that variable's
        // type. A null Value property leaves value null, which is then written as it is.
        object? value = Value?.Resolve(context, handle.Type);

        // 将值写入变量（写入可能被拒绝）
        var writeResult = handle.Set(value);
        // A NoAction verdict is accepted as success; the node then still outputs the resolved
        // value.
        if (!writeResult.Applied && writeResult.Verdict != SDM.Variable.Models.WriteVerdict.NoAction)
        {
            return Task.FromResult(Failure($"写入变量被拒绝({writeResult.Verdict}): {Target.Path}"));
        }

        Logger?.Debug($"设置变量: {Target.ResolveNameOrDisplay(context)} = {value}");
        // The output is the resolved value rather than a read-back from the handle, unlike the
        // increment and math nodes.
        return Task.FromResult(Success(value, "Out"));
    }
}
