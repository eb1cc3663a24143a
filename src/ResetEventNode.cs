/*
 * Resets one named flow event through the injected event service, or clears all events when the
 * resolved name is empty. FlowEventNames.Resolve combines the selected option with the custom
 * name, and its result chooses between Reset and ClearAll. Both branches end in success with no
 * output value.
 */
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;

namespace Plugin.FlowNodes.Data.Nodes;

/// <summary>
/// 重置事件节点：重置指定事件状态，或对全部事件执行集中重置
/// </summary>
[Transient]
[FlowNode("ResetEvent", FlowNodeGroup.Event, "重置事件", Icon = "Reset", IconAsset = "NodeWaitEvent.png")]
public class ResetEventNode : FlowNodeBase
{
    /// <summary>
    /// This service is supplied through the constructor and is required, and both execution
    /// branches go through it.
    /// </summary>
    private readonly IFlowEventService _events;

    /// <summary>
    /// 事件名称，为空时重置所有事件
    /// </summary>
    [Param(Label = "事件名称", Kind = ParamKind.Enum, OptionsProvider = "FlowEvent", Group = "目标", Order = 0,
        Description = "选择全部事件时重置所有事件")]
    [ParamOption("", "全部事件", Description = "重置并清除当前所有事件")]
    [ParamOption("Start", "启动", Description = "流程或设备启动事件")]
    [ParamOption("Stop", "停止", Description = "流程或设备停止事件")]
    [ParamOption("Reset", "复位", Description = "复位流程或复位动作事件")]
    [ParamOption("Pause", "暂停", Description = "流程暂停事件")]
    [ParamOption("Resume", "恢复", Description = "流程恢复运行事件")]
    [ParamOption("CycleComplete", "循环完成", Description = "单次生产循环完成事件")]
    [ParamOption("AlarmRaised", "报警触发", Description = "报警产生或异常上报事件")]
    [ParamOption("Custom", "自定义事件", Description = "使用下方自定义事件名称")]
    public string EventName { get; set; } = string.Empty;

    /// <summary>
    /// 自定义事件名称
    /// </summary>
    [Param(Label = "自定义事件", Group = "目标", Order = 1,
        VisibleWhen = "EventName=Custom", Description = "事件名称需与发送、等待、重置节点保持一致")]
    public string CustomEventName { get; set; } = string.Empty;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="events">流程事件服务</param>
    /// <param name="logger">日志服务</param>
    public ResetEventNode(IFlowEventService events, ILogService? logger = null) : base(logger)
    {
        // A null service throws at construction, so ExecuteAsync can call it without a null check.
        _events = events ?? throw new System.ArgumentNullException(nameof(events));
        Name = "重置事件";
    }

    /// <summary>
    /// 执行重置事件
    /// </summary>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, System.Threading.CancellationToken ct = default)
    {
        // The default EventName is the empty "all events" option, so a node left unconfigured
        // clears every event when it runs.
        var eventName = FlowEventNames.Resolve(EventName, CustomEventName);
        // An empty name, including an empty custom name when Custom is chosen, triggers ClearAll
        // rather than failing, unlike the send node.
        if (string.IsNullOrEmpty(eventName))
        {
            _events.ClearAll();
            Logger?.Debug("重置所有事件");
        }
        else
        {
            // The resolved name is passed on unchanged, so it has to match the name that the
            // sending and waiting nodes use for the same event.
            _events.Reset(eventName);
            Logger?.Debug($"重置事件: {eventName}");
        }

        // Both branches report success with a null value on Out.
        return Task.FromResult(Success(null, "Out"));
    }
}
