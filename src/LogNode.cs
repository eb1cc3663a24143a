/*
 * Writes a message to the logger at a chosen level after replacing ${name} placeholders with flow
 * variable values, then passes the resolved message on as the node output.
 */
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;

namespace Plugin.FlowNodes.Data.Nodes;

/// <summary>
/// 日志记录节点
/// </summary>
[Transient]
[FlowNode("Log", FlowNodeGroup.Data, "日志记录", Icon = "Data", IconAsset = "ImgMessage.png")]
public class LogNode : FlowNodeBase
{
    /// <summary>
    /// 日志级别
    /// </summary>
    [Param(Label = "日志级别", Kind = ParamKind.Enum, Group = "模式", Order = 0)]
    [ParamOption("Debug", "调试")]
    [ParamOption("Info", "信息")]
    [ParamOption("Warn", "警告")]
    [ParamOption("Error", "错误")]
    public string Level { get; set; } = "Info";

    /// <summary>
    /// 日志内容
    /// </summary>
    [Param(Label = "日志内容", Group = "参数", Order = 1, Description = "支持 ${VariableName} 占位")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="logger">日志服务</param>
    public LogNode(ILogService? logger = null) : base(logger)
    {
        Name = "日志记录";
    }

    /// <summary>
    /// 执行日志记录
    /// </summary>
    /// <param name="context">流程上下文</param>
    /// <param name="ct">取消令牌</param>
    /// <returns>执行结果</returns>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, System.Threading.CancellationToken ct = default)
    {
        var message = ResolveVariables(Message, context);

        // Level is matched exactly, and "Info" and any unrecognised value both log at Info. With
        // no logger nothing is written, but the node still succeeds.
        switch (Level)
        {
            case "Debug":
                Logger?.Debug(message);
                break;
            case "Warn":
                Logger?.Warn(message);
                break;
            case "Error":
                Logger?.Error(message);
                break;
            default:
                Logger?.Info(message);
                break;
        }

        return Task.FromResult(Success(message, "Out"));
    }

    /// <summary>
    /// 解析变量占位符
    /// </summary>
    /// <param name="text">原始文本</param>
    /// <param name="context">流程上下文</param>
    /// <returns>解析后的文本</returns>
    private string ResolveVariables(string text, IFlowContext context)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        // Each variable in context.Variables is replaced in turn, for example Count = 3 turns
        // "n=${Count}" into "n=3". A placeholder with no matching variable stays in the text, and
        // a null value becomes an empty string. A substituted value that itself contains a
        // placeholder can be expanded again by a later key.
        foreach (var kvp in context.Variables)
        {
            text = text.Replace($"${{{kvp.Key}}}", kvp.Value?.ToString() ?? "");
        }

        return text;
    }
}
