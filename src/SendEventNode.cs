/*
 * Raises a named flow event with a payload through the injected event service.
 * FlowEventNames.Resolve builds the name from the selected option and the custom name, and an
 * empty result fails the node. Otherwise the payload is resolved from EventData, logged at Info
 * and passed to Trigger. The node outputs no value.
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
/// 发送事件节点
/// </summary>
[Transient]
[FlowNode("SendEvent", FlowNodeGroup.Event, "发送事件", Icon = "Bell", IconAsset = "NodeSendEvent.png")]
public class SendEventNode : FlowNodeBase
{
    /// <summary>
    /// This is a required constructor dependency that ExecuteAsync uses to trigger the event.
    /// </summary>
    private readonly IFlowEventService _events;

    /// <summary>
    /// 事件名称
    /// </summary>
    [Param(Label = "事件名称", Kind = ParamKind.Enum, OptionsProvider = "FlowEvent", Group = "目标", Order = 0, Required = true)]
    [ParamOption("Start", "启动", Description = "流程或设备启动事件")]
    [ParamOption("Stop", "停止", Description = "流程或设备停止事件")]
    [ParamOption("Reset", "复位", Description = "复位流程或复位动作事件")]
    [ParamOption("Pause", "暂停", Description = "流程暂停事件")]
    [ParamOption("Resume", "恢复", Description = "流程恢复运行事件")]
    [ParamOption("CycleComplete", "循环完成", Description = "单次生产循环完成事件")]
    [ParamOption("AlarmRaised", "报警触发", Description = "报警产生或异常上报事件")]
    [ParamOption("Custom", "自定义事件", Description = "使用下方自定义事件名称")]
    public string EventName { get; set; } = "Start";

    /// <summary>
    /// 自定义事件名称
    /// </summary>
    [Param(Label = "自定义事件", Group = "目标", Order = 1,
        VisibleWhen = "EventName=Custom", Description = "事件名称需与发送、等待、重置节点保持一致")]
    public string CustomEventName { get; set; } = string.Empty;

    /// <summary>
    /// 事件数据来源
    /// </summary>
    [Param(Label = "事件数据", Kind = ParamKind.Any, TargetType = typeof(string), Group = "参数", Order = 2, Description = "事件负载；可为固定值、全局/流程变量或上游节点输出")]
    public ParamValue EventData { get; set; } = LiteralValue.OfString(string.Empty);

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="events">流程事件服务</param>
    /// <param name="logger">日志服务</param>
    public SendEventNode(IFlowEventService events, ILogService? logger = null) : base(logger)
    {
        // A null service throws at construction rather than when the node runs.
        _events = events ?? throw new System.ArgumentNullException(nameof(events));
        Name = "发送事件";
    }

    /// <summary>
    /// 执行发送事件
    /// </summary>
    /// <param name="context">流程上下文</param>
    /// <param name="ct">取消令牌</param>
    /// <returns>执行结果</returns>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, System.Threading.CancellationToken ct = default)
    {
        var eventName = FlowEventNames.Resolve(EventName, CustomEventName);
        // Unlike the reset node, an empty resolved name is an error here rather than meaning every
        // event.
        if (string.IsNullOrEmpty(eventName))
        {
            return Task.FromResult(Failure("事件名称不能为空"));
        }

        // The payload is resolved without a target type, so it is passed on as resolved, and an
        // empty literal string is the default.
        var eventData = EventData.Resolve(context);

        Logger?.Info($"触发事件: {eventName}, 数据: {eventData}");
        // The log line is written before Trigger, so it appears even if triggering throws.
        _events.Trigger(eventName, eventData);

        // Success carries a null value, so Out does not forward the payload.
        return Task.FromResult(Success(null, "Out"));
    }
}
