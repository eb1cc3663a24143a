/*
 * Holds three flow nodes that pause or branch a running flow. WaitEventNode waits on the injected
 * event service for a named event, with or without a time limit, then optionally stores the
 * payload in a variable and clears the event. WaitVarNode re-reads a bound variable at a fixed
 * interval and compares it with an expected value until it matches, the timeout passes or
 * cancellation is requested. YesNoNode turns a condition into a bool, optionally writes it to a
 * variable and picks the Yes or No port. Each node declares its ports in InitializePorts, and each
 * result names the port the flow takes next.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Core.Abstractions;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Data.Nodes;

/// <summary>
/// 等待事件节点
/// </summary>
[Transient]
[FlowNode("WaitEvent", Group = FlowNodeGroup.FlowControl, DisplayName = "等待事件", Icon = "Wait", IconAsset = "NodeWaitEvent.png")]
public class WaitEventNode : FlowNodeBase
{
    /// <summary>
    /// Serves both WaitAsync and Reset for this node; the constructor rejects null, so it is always
    /// set.
    /// </summary>
    private readonly IFlowEventService _events;

    protected override void InitializePorts()
    {
        _inputPorts.Add(new FlowPort("In", typeof(object), isInput: true));
        _outputPorts.Add(new FlowPort("Triggered", typeof(object)));
    }

    [Param(Label = "事件名称", Kind = ParamKind.Enum, OptionsProvider = "FlowEvent", Group = "目标",
        Order = 0, Required = true)]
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
    /// Shown in the editor only when EventName is Custom; both values go to FlowEventNames.Resolve,
    /// which yields the name actually waited on.
    /// </summary>
    [Param(Label = "自定义事件", Group = "目标", Order = 1, VisibleWhen = "EventName=Custom", Description = "事件名称需与发送、等待、重置节点保持一致")]
    public string CustomEventName { get; set; } = string.Empty;

    [Param(Label = "超时模式", Kind = ParamKind.Enum, Group = "时间", Order = 2)]
    [ParamOption(nameof(WaitEventTimeoutMode.Infinite), "无限循环")]
    [ParamOption(nameof(WaitEventTimeoutMode.Custom), "自定义设置")]
    public WaitEventTimeoutMode TimeoutMode { get; set; } = WaitEventTimeoutMode.Custom;

    /// <summary>
    /// Used only in Custom mode; in Infinite mode ExecuteAsync ignores this value.
    /// </summary>
    [Param(Label = "超时(ms)", Group = "时间", Order = 3, VisibleWhen = $"TimeoutMode={nameof(WaitEventTimeoutMode.Custom)}")]
    [ParamRange(0, 3600000, Step = 100, Unit = "ms")]
    public int TimeoutMs { get; set; } = 30000;

    [Param(Label = "接收后重置", Group = "时间", Order = 4, Description = "事件触发并接收后，清除该事件状态和数据")]
    public bool ResetAfterReceive { get; set; }

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 5,
        Description = "事件负载写入该变量（可选）")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public WaitEventNode(IFlowEventService events, ILogService? logger = null) : base(logger)
    {
        _events = events ?? throw new ArgumentNullException(nameof(events));
        Name = "等待事件";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // An empty resolved name fails the node before any wait begins.
        var eventName = FlowEventNames.Resolve(EventName, CustomEventName);
        if (string.IsNullOrEmpty(eventName))
        {
            return Failure("事件名称不能为空");
        }

        // Infinite maps to Timeout.Infinite (-1), the standard "no limit" wait value; Custom
        // passes TimeoutMs through, so the default waits up to 30000 ms.
        var timeoutMs = TimeoutMode == WaitEventTimeoutMode.Infinite ? Timeout.Infinite : TimeoutMs;
        var timeoutText = TimeoutMode == WaitEventTimeoutMode.Infinite ? "无限循环" : $"{TimeoutMs}ms";

        Logger?.Debug($"等待事件: {eventName}, 超时: {timeoutText}");

        try
        {
            // A false flag is handled as a timeout; the payload is only used when the flag is
            // true.
            var (triggered, data) = await _events.WaitAsync(eventName, timeoutMs, ct);

            if (triggered)
            {
                Logger?.Info($"事件已触发: {eventName}");
                if (!ResultVariable.IsEmpty)
                {
                    // The payload is written before any reset, so a refused write returns early
                    // and leaves the event state untouched.
                    var write = context.SetVariable(ResultVariable, data);
                    // A NoAction verdict (the variable already holds the payload) is tolerated;
                    // any other refusal, a locked variable included, fails the node.
                    if (!write.Applied && write.Verdict != WriteVerdict.NoAction)
                    {
                        return Failure($"事件负载未写入({write.Verdict}): {ResultVariable.Path}");
                    }
                }
                if (ResetAfterReceive)
                {
                    // Runs only after a successful or NoAction write, so the event is cleared once
                    // its data has been kept.
                    _events.Reset(eventName);
                }
                return Success(data, "Triggered");
            }
            else
            {
                Logger?.Warn($"等待事件超时: {eventName}");
                // Built by hand so the result carries an error message and no output payload.
                return new FlowNodeResult
                {
                    Success = false,
                    NextPortName = "Fail",
                    ErrorMessage = $"等待事件超时: {eventName}"
                };
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation of ct ends the wait as an ordinary node failure instead of an exception
            // to the caller.
            return Failure("操作已取消");
        }
    }
}

/// <summary>
/// Polls a variable until a comparison holds, so it needs no event source, only the flow context.
/// </summary>
[Transient]
[FlowNode("WaitVar", Group = FlowNodeGroup.Variable, DisplayName = "等待变量", Icon = "Variable", IconAsset = "ImgWaitVar.png")]
public class WaitVarNode : FlowNodeBase
{
    protected override void InitializePorts()
    {
        _inputPorts.Add(new FlowPort("In", typeof(object), isInput: true));
        _outputPorts.Add(new FlowPort("Success", typeof(object)));
        _outputPorts.Add(new FlowPort("NG", typeof(object)));
    }

    /// <summary>目标变量（引用变量资产）</summary>
    [Param(Label = "目标变量",
        Kind = ParamKind.Resource,
        Resource = "Variable",
        Group = "条件", Order = 0, Required = true)]
    public ResourceValue Target { get; set; } = ResourceValue.Empty;

    /// <summary>
    /// Resolved against the target variable's own type, so the comparison sees both sides in one
    /// type.
    /// </summary>
    [Param(Label = "期望值", Kind = ParamKind.Value, TargetTypeFrom = nameof(Target),
        Group = "条件", Order = 1, Description = "常量 / 变量引用 / 节点输出")]
    public ParamValue ExpectedValue { get; set; } = ParamValue.None;

    [Param(Label = "比较运算符", Kind = ParamKind.Enum, Group = "条件", Order = 2, Description = "等待条件使用的比较方式")]
    [ParamOption("==", "等于")]
    [ParamOption("!=", "不等于")]
    [ParamOption(">", "大于")]
    [ParamOption("<", "小于")]
    [ParamOption(">=", "大于等于")]
    [ParamOption("<=", "小于等于")]
    public string Operator { get; set; } = "==";

    /// <summary>
    /// Passed to ValueComparer on every check; it appears in the log only for Double targets
    /// compared with equality operators.
    /// </summary>
    [Param(Label = "容差", Group = "条件", Order = 3, Description = "浮点变量在等于/不等于比较时允许的误差")]
    [ParamRange(0, 1000000, Step = 0.0001d)]
    public double Tolerance { get; set; } = 0.0001d;

    /// <summary>
    /// May be a constant or a variable reference; it is resolved once per execution, not on each
    /// poll.
    /// </summary>
    [Param(Label = "超时", Kind = ParamKind.Value, TargetType = typeof(int),
        Group = "时间", Order = 4, Description = "可为固定值或变量")]
    [ParamRange(0, 3600000, Step = 100, Unit = "ms")]
    public ParamValue Timeout { get; set; } = LiteralValue.OfInt(30000);

    [Param(Label = "检查间隔(ms)", Group = "时间", Order = 5)]
    [ParamRange(10, 10000, Step = 10, Unit = "ms")]
    public int CheckIntervalMs { get; set; } = 100;

    public WaitVarNode(ILogService? logger = null) : base(logger)
    {
        Name = "等待变量";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        if (Target.IsEmpty)
        {
            return Failure("未指定目标变量");
        }

        var target = context.BindVariable(Target);
        if (target is null)
        {
            return Failure($"变量不存在: {Target.Path}");
        }

        var varType = target.Type;
        // Resolved once before polling, so later changes to a referenced source are not seen; a
        // null ExpectedValue gives a null expected.
        var expected = ExpectedValue?.Resolve(context, varType);

        var targetName = Target.ResolveNameOrDisplay(context);
        Logger?.Debug($"等待变量: {targetName} {Operator} {expected}{BuildToleranceLogSuffix(varType)}");

        // Falls back to 30000 when the value is missing; a resolution error fails the node at
        // once.
        var (timeoutMs, timeoutError) = ResolveIntParameter(context, Timeout, 30000, "超时");
        if (timeoutError != null) return Failure(timeoutError);
        // A negative timeout is clamped to 0, which still allows one check: a value that already
        // matches succeeds, anything else times out.
        timeoutMs = Math.Max(0, timeoutMs);

        var startTime = DateTime.UtcNow;

        while (!ct.IsCancellationRequested)
        {
            // Read fresh on each pass so changes made elsewhere during the wait are seen.
            var current = target.Value;
            var comparison = ValueComparer.Compare(current, expected, Operator, varType, Tolerance);

            if (comparison.IsMatched)
            {
                Logger?.Debug($"变量条件满足: {targetName} = {current}");
                return Success(current, "Success");
            }

            // Checked after the comparison, so a match always wins over a timeout. With a 250 ms
            // timeout and a 100 ms interval, checks run near 0, 100, 200 and 300 ms, and the 300
            // ms check fails.
            if ((DateTime.UtcNow - startTime).TotalMilliseconds >= timeoutMs)
            {
                Logger?.Warn($"等待变量超时: 变量={targetName}, 条件={Operator} {expected}, 当前值={current}, 超时={timeoutMs}ms, 间隔={CheckIntervalMs}ms{BuildToleranceLogSuffix(varType)}");
                return new FlowNodeResult
                {
                    Success = false,
                    Output = current,
                    NextPortName = "Fail",
                    ErrorMessage = $"等待变量超时: {targetName} {Operator} {expected}"
                };
            }

            // If ct is cancelled during this delay, Task.Delay throws instead of the loop ending
            // at its condition.
            await Task.Delay(CheckIntervalMs, ct);
        }

        // Reached only when cancellation is seen at the loop condition between checks.
        return Failure("操作已取消");
    }

    private string BuildToleranceLogSuffix(VarType varType)
    {
        // Accepts the "=" and "<>" spellings as well as the listed "==" and "!=" options.
        return varType == VarType.Double && (Operator == "==" || Operator == "!=" || Operator == "=" || Operator == "<>")
            ? $", 容差={Tolerance}"
            : string.Empty;
    }
}

/// <summary>
/// 是否判断节点 — 对条件执行 真/假 分支并可选写入结果变量。
/// </summary>
[Transient]
[FlowNode("YesNo", Group = FlowNodeGroup.Logic, DisplayName = "是否判断", Icon = "Help", IconAsset = "NodeJudge.png")]
public class YesNoNode : FlowNodeBase
{
    /// <summary>
    /// Defaults to a literal false, so an unset node takes the No branch.
    /// </summary>
    [Param(Label = "判断条件", Kind = ParamKind.Value, TargetType = typeof(bool),
        Group = "条件", Order = 0, Description = "支持常量 / 变量引用 / 节点输出")]
    public ParamValue Condition { get; set; } = LiteralValue.OfBool(false);

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable",
        Group = "输出", Order = 1, Description = "判断结果写入该变量（可选）")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public YesNoNode(ILogService? logger = null) : base(logger)
    {
        Name = "是否判断";
    }

    protected override void InitializePorts()
    {
        _inputPorts.Add(new FlowPort("In", typeof(object), isInput: true));
        _outputPorts.Add(new FlowPort("Yes", typeof(object)));
        _outputPorts.Add(new FlowPort("No", typeof(object)));
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // Resolution never throws for a missing condition; see ResolveBool for the fallback.
        var result = ResolveBool(Condition, context);
        Logger?.Debug($"是否判断: {result}");

        if (!ResultVariable.IsEmpty)
        {
            var write = context.SetVariable(ResultVariable, result);
            // As in WaitEventNode, a variable that already holds the result does not block the branch.
            if (!write.Applied && write.Verdict != WriteVerdict.NoAction)
            {
                return Task.FromResult(Failure($"写入变量被拒绝({write.Verdict}): {ResultVariable.Path}"));
            }
        }

        // The bool is also the output, so later nodes can read the decision.
        var nextPort = result ? "Yes" : "No";
        return Task.FromResult(Success(result, nextPort));
    }

    private static bool ResolveBool(ParamValue? value, IFlowContext context)
    {
        // A null or empty parameter counts as false rather than as an error.
        if (value is null || value.IsEmpty) return false;
        var resolved = value.Resolve(context, VarType.Bool);
        // A null resolution falls back to false before conversion, so the cast receives a
        // converted bool.
        return (bool)VariableValueConverter.ConvertValue(VarType.Bool, resolved ?? false)!;
    }
}
