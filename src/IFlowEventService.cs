/*
 * Named events: triggered with optional data, awaited with a timeout and cancellation, reset one
 * or all.
 */
namespace Plugin.FlowNodes.Data.Nodes;

/// <summary>
/// 流程事件服务：发送、等待与重置命名事件
/// </summary>
public interface IFlowEventService
{
    void Trigger(string eventName, object? data = null);

    Task<(bool Received, object? Data)> WaitAsync(string eventName, int timeoutMs, CancellationToken ct);

    void Reset(string eventName);

    void ClearAll();
}
