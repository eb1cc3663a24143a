using Plugin.FlowNodes.Data;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;

namespace Plugin.FlowNodes.Data.Tests;

/// <summary>Joins the plug-in as the host does: module registered on the container, nodes resolved from it.</summary>
internal sealed class PluginHost
{
    public ServiceCollectionContainer Container { get; } = new();
    public FlowContext Context { get; } = new();
    public StringWriter Log { get; } = new();

    public PluginHost()
    {
        Container.RegisterInstance(typeof(ILogService), new TextWriterLogService(Log));
        var module = new DataNodesModule();
        module.RegisterTypes(Container);
        module.OnInitialized(Container);
    }

    public T Node<T>() where T : FlowNodeBase => (T)Container.Resolve(typeof(T));
}
