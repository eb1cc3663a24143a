/*
 * Evaluates a text expression with DataTable.Compute after replacing ${Name} placeholders with
 * variable values, and returns the computed object. The result can also be stored in
 * ResultVariable, where a rejected write fails the node; any exception during substitution,
 * evaluation or the write becomes a Failure carrying its message.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;

namespace Plugin.FlowNodes.Data.Nodes;

[Transient]
[FlowNode("Expression", FlowNodeGroup.Compare, "表达式计算", Icon = "Function", IconAsset = "NodeFunction.png")]
public class ExpressionNode : FlowNodeBase
{
    [Param(Label = "表达式", Kind = ParamKind.Expression, Group = "参数", Order = 0, Required = true, Description = "支持 ${Var} 占位，由 DataTable.Compute 求值")]
    public ExpressionValue Expression { get; set; } = new();

    /// <summary>
    /// 计算结果写入的变量（可选）。
    /// </summary>
    [Param(Label = "结果变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 1,
        Description = "表达式结果写入该变量（可选）")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;
    
    public ExpressionNode(ILogService? logger = null) : base(logger)
    {
        Name = "表达式计算";
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        if (Expression is null || Expression.IsEmpty)
        {
            return Task.FromResult(Failure("表达式不能为空"));
        }
        
        try
        {
            // 解析表达式中的变量
            string parsedExpression = ResolveVariables(Expression.Text, context);
            
            // 使用DataTable.Compute计算表达式
            DataTable dt = new DataTable();
            // Substitution is purely textual, so values become part of the expression, e.g. X set
            // to 3 turns "${X} * 2" into "3 * 2", which evaluates to 6; the null argument applies
            // no row filter.
            object? result = dt.Compute(parsedExpression, null);
            
            Logger?.Debug($"表达式计算: {Expression.Text} = {result}");
            
            // 将结果写入变量
            if (!ResultVariable.IsEmpty)
            {
                // The object Compute returned is passed as is; an unapplied write fails only when
                // its verdict is not NoAction.
                var writeResult = context.SetVariable(ResultVariable, result);
                if (!writeResult.Applied && writeResult.Verdict != SDM.Variable.Models.WriteVerdict.NoAction)
                {
                    return Task.FromResult(Failure($"写入变量被拒绝({writeResult.Verdict}): {ResultVariable.Path}"));
                }
            }
            
            return Task.FromResult(Success(result));
        }
        catch (Exception ex)
        {
            Logger?.Error($"表达式计算失败: {ex.Message}");
            return Task.FromResult(Failure(ex.Message));
        }
    }
    
    private string ResolveVariables(string? text, IFlowContext context)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;

        // 替换 ${VarName} 格式的变量
        foreach (var kv in context.Variables)
        {
            // Null values become empty text, and placeholders with no matching variable are left
            // in the text.
            text = text.Replace($"${{{kv.Key}}}", kv.Value?.ToString() ?? "");
        }

        return text;
    }
}
