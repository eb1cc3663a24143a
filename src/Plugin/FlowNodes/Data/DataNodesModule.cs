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
        // The node types are collected in a plain service collection and then populated into the
        // Prism container, so each resolve yields a new node instance.
        ServiceCollection s = [];
        s.AddTransient<CalcVarNode>();
        s.AddTransient<CompareNode>();
        s.AddTransient<CsvExcelNode>();
        s.AddTransient<ExpressionNode>();
        s.AddTransient<GetVarNode>();
        s.AddTransient<IncVarNode>();
        s.AddTransient<LogNode>();
        s.AddTransient<MathNode>();
        s.AddTransient<ResetEventNode>();
        s.AddTransient<SendEventNode>();
        s.AddTransient<SetVarNode>();
        s.AddTransient<WaitEventNode>();
        s.AddTransient<WaitVarNode>();
        s.AddTransient<YesNoNode>();
        s.AddSingleton<IFlowEventService, FlowEventManager>();

        ((IContainerExtension)containerRegistry).Populate(s);
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
