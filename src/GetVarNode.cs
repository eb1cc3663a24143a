using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;

namespace Plugin.FlowNodes.Data.Nodes;

/// <summary>
/// 获取变量节点
/// </summary>
[Transient]
[FlowNode("GetVar", FlowNodeGroup.Variable, "获取变量", Icon = "Variable", IconAsset = "ImgGetVar.png")]
public class GetVarNode : FlowNodeBase
{
    /// <summary>
    /// 源变量来源
    /// </summary>
    [Param(Label = "源变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "读取", Order = 0, Required = true, Description = "要读取的系统变量路径")]
    public ResourceValue Source { get; set; } = ResourceValue.Empty;

    /// <summary>
    /// 目标变量来源（用于写入变量）
    /// </summary>
    [Param(Label = "目标变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "写入", Order = 1, Description = "将读取值写入该变量（可选）")]
    public ResourceValue Target { get; set; } = ResourceValue.Empty;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="logger">日志服务</param>
    public GetVarNode(ILogService? logger = null) : base(logger)
    {
        Name = "获取变量";
    }

    /// <summary>
    /// 执行获取变量
    /// </summary>
    /// <param name="context">流程上下文</param>
    /// <param name="ct">取消令牌</param>
    /// <returns>执行结果</returns>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, System.Threading.CancellationToken ct = default)
    {
        if (Source == null || Source.IsEmpty)
        {
            return Task.FromResult(Failure("未指定源变量"));
        }

        // 读取源系统变量
        object? sourceValue = Source.Resolve(context);
        // The value is logged before any write, so a rejected write still leaves this debug line
        // showing the value that was read.
        Logger?.Debug($"获取变量: {Source.ResolveNameOrDisplay(context)} = {sourceValue}");

        // 写入目标系统变量（写入可能被拒绝）
        if (Target != null && !Target.IsEmpty)
        {
            var setResult = context.SetVariable(Target, sourceValue);
            // A write the store reports as NoAction counts as success even though Applied is
            // false; any other unapplied verdict fails the node, and the source value read above
            // is then not passed on.
            if (!setResult.Applied && setResult.Verdict != SDM.Variable.Models.WriteVerdict.NoAction)
            {
                return Task.FromResult(Failure($"写入变量被拒绝({setResult.Verdict}): {Target.Path}"));
            }
        }

        // The output is the value read from the source, not the target's value after the write.
        return Task.FromResult(Success(sourceValue, "Out"));
    }
}
