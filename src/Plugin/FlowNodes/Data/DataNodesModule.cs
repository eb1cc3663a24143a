/*
 * Registers this plugin's flow nodes and event service with the Prism container by filling a
 * Microsoft ServiceCollection and then populating the container from it.
 */
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Plugin.SDK.Registration;
using Plugin.FlowNodes.Data.Nodes;

namespace Plugin.FlowNodes.Data;

[AutoRegister]
public class DataNodesModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Each node type is registered transient, so every resolution gets a new instance.
        ServiceCollection services = [];
        services.AddTransient<CalcVarNode>();
        services.AddTransient<CompareNode>();
        services.AddTransient<CsvExcelNode>();
        services.AddTransient<ExpressionNode>();
        services.AddTransient<GetVarNode>();
        services.AddTransient<IncVarNode>();
        services.AddTransient<LogNode>();
        services.AddTransient<MathNode>();
        services.AddTransient<ResetEventNode>();
        services.AddTransient<SendEventNode>();
        services.AddTransient<SetVarNode>();
        services.AddTransient<WaitEventNode>();
        services.AddTransient<WaitVarNode>();
        services.AddTransient<YesNoNode>();
        // As a singleton, one FlowEventManager is shared by every resolution from this container.
        services.AddSingleton<IFlowEventService, FlowEventManager>();

        ((IContainerExtension)containerRegistry).Populate(services);
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
