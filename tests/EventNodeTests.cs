/*
 * Tests the event nodes against the event service from the host's container and the static
 * FlowRuntimeState publisher, which each test instance replaces with itself so that every
 * published change is recorded. Each test uses event names of its own, so events left set by
 * another test cannot affect it.
 */
using Plugin.FlowNodes.Data.Nodes;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Variable.Models;
using Xunit;

namespace Plugin.FlowNodes.Data.Tests;

/// <summary>The event table and the publisher are static, so all event tests stay in this one class.</summary>
public class EventNodeTests : IFlowEventStatePublisher
{
    private readonly PluginHost _host = new();
    private readonly List<(string Name, bool IsSet, object? Data)> _published = [];

    /// <summary>
    /// xUnit runs a class's tests one at a time, so the latest instance is the publisher while its
    /// test runs.
    /// </summary>
    public EventNodeTests() => FlowRuntimeState.Publisher = this;

    void IFlowEventStatePublisher.PublishEventState(string eventName, bool isSet, object? data) => _published.Add((eventName, isSet, data));

    private IFlowEventService Events => (IFlowEventService)_host.Container.Resolve(typeof(IFlowEventService));

    /// <summary>
    /// A zero timeout makes the wait report whether the event is already set.
    /// </summary>
    private async Task<bool> IsSet(string eventName) => (await Events.WaitAsync(eventName, 0, default)).Received;

    /// <summary>
    /// An EventName of Custom makes the node use CustomEventName as the event.
    /// </summary>
    private WaitEventNode WaitFor(string eventName, int timeoutMs)
    {
        var node = _host.Node<WaitEventNode>();
        node.EventName = "Custom";
        node.CustomEventName = eventName;
        node.TimeoutMs = timeoutMs;
        return node;
    }

    /// <summary>
    /// Expects exactly one publish, set with data "42", and the data still held by the event
    /// afterwards.
    /// </summary>
    [Fact]
    public async Task SendEventTriggersAndPublishesANamedEvent()
    {
        var node = _host.Node<SendEventNode>();
        node.EventName = "CycleComplete";
        node.EventData = LiteralValue.OfString("42");

        var result = await node.ExecuteAsync(_host.Context);

        Assert.True(result.Success);
        Assert.Equal(("CycleComplete", true, (object?)"42"), Assert.Single(_published));
        Assert.Equal("42", (await Events.WaitAsync("CycleComplete", 0, default)).Data);
    }

    /// <summary>
    /// The event is set before the node waits, so it is found set; ResetAfterReceive then clears
    /// it, and a second 20 ms wait times out to Fail.
    /// </summary>
    [Fact]
    public async Task WaitEventReceivesThePayloadAndResetsAfterReceive()
    {
        _host.Context.Declare("P", VarType.String, "");
        Events.Trigger("wait-job", "ok");
        var node = WaitFor("wait-job", 1000);
        node.ResultVariable = new ResourceValue("P");
        node.ResetAfterReceive = true;

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal("Triggered", result.NextPortName);
        Assert.Equal("ok", result.Output);
        Assert.Equal("ok", _host.Context.Variables["P"]);
        Assert.False(await IsSet("wait-job"));
        Assert.Equal("Fail", (await WaitFor("wait-job", 20).ExecuteAsync(_host.Context)).NextPortName);
    }

    /// <summary>
    /// A token that is already cancelled, with an infinite timeout, must end on Fail rather than
    /// hang or throw.
    /// </summary>
    [Fact]
    public async Task WaitEventTakesFailWhenCancelled()
    {
        var node = WaitFor("wait-cancel", 0);
        node.TimeoutMode = WaitEventTimeoutMode.Infinite;

        var result = await node.ExecuteAsync(_host.Context, new CancellationToken(true));

        Assert.Equal("Fail", result.NextPortName);
    }

    /// <summary>
    /// Only the named event is cleared, and the reset is published with isSet false and null data.
    /// </summary>
    [Fact]
    public async Task ResetEventResetsOneEvent()
    {
        Events.Trigger("reset-one");
        Events.Trigger("reset-other");
        var node = _host.Node<ResetEventNode>();
        node.EventName = "Custom";
        node.CustomEventName = "reset-one";

        await node.ExecuteAsync(_host.Context);

        Assert.False(await IsSet("reset-one"));
        Assert.True(await IsSet("reset-other"));
        Assert.Contains(("reset-one", false, (object?)null), _published);
    }

    [Fact]
    public async Task ResetEventWithoutANameResetsAll()
    {
        Events.Trigger("reset-all-a");
        Events.Trigger("reset-all-b");
        var node = _host.Node<ResetEventNode>();
        node.EventName = string.Empty;

        await node.ExecuteAsync(_host.Context);

        Assert.False(await IsSet("reset-all-a"));
        Assert.False(await IsSet("reset-all-b"));
    }
}
