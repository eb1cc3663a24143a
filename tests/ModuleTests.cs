/*
 * Expects exactly 14 [FlowNode] classes in the plug-in assembly, each resolving from the container
 * to its own type and to a new instance on every call.
 */
using System.Reflection;
using SDM.Flow.Abstractions.Metadata;
using Xunit;

namespace Plugin.FlowNodes.Data.Tests;

public class ModuleTests
{
    [Fact]
    public void EveryFlowNodeResolvesAsANewInstance()
    {
        var host = new PluginHost();
        var nodeTypes = typeof(DataNodesModule).Assembly.GetTypes()
            .Where(t => t.GetCustomAttribute<FlowNodeAttribute>() is not null).ToList();

        Assert.Equal(14, nodeTypes.Count);
        foreach (var type in nodeTypes)
        {
            Assert.IsType(type, host.Container.Resolve(type));
            Assert.NotSame(host.Container.Resolve(type), host.Container.Resolve(type));
        }
    }
}
