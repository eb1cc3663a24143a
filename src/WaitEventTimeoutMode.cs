/*
 * Chooses whether WaitEventNode waits with no limit or for TimeoutMs.
 */
namespace Plugin.FlowNodes.Data.Nodes;

public enum WaitEventTimeoutMode
{
    Infinite,
    Custom
}
