/*
 * Computes a binary or unary arithmetic result from two parameter operands and an operator, can
 * store it in a variable, and outputs either the raw result or the variable's read-back value.
 * ResolveDouble turns both operands into doubles before the switch, even for unary operators,
 * which then ignore the right one. Division and remainder by zero produce 0 rather than infinity
 * or NaN, an out-of-range rounding digit count fails the node, and an unknown operator yields 0.
 * When ResultVariable is set, an unbound variable or a refused write fails the node.
 */
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Data.Nodes;

/// <summary>
/// 数学运算节点
/// </summary>
[Transient]
[FlowNode("Math", FlowNodeGroup.Data, "数学运算", Icon = "Math", IconAsset = "NodeFunction.png")]
public class MathNode : FlowNodeBase
{
    /// <summary>
    /// 左操作数（来源于流程或变量引用，字面量均按数字参与运算）
    /// </summary>
    [Param(Label = "左操作数", Kind = ParamKind.Any, TargetType = typeof(double), Group = "参数", Order = 0, Description = "支持常量 / 变量引用 / 节点输出")]
    public ParamValue Left { get; set; } = LiteralValue.OfDouble(0);

    /// <summary>
    /// 运算
    /// </summary>
    [Param(Label = "运算符", Kind = ParamKind.Enum, Group = "模式", Order = 1)]
    [ParamOption("+", "加")]
    [ParamOption("-", "减")]
    [ParamOption("*", "乘")]
    [ParamOption("/", "除")]
    [ParamOption("%", "取余")]
    [ParamOption("Pow", "幂")]
    [ParamOption("Min", "最小值")]
    [ParamOption("Max", "最大值")]
    [ParamOption("Abs", "绝对值")]
    [ParamOption("Sqrt", "平方根")]
    [ParamOption("Round", "四舍五入")]
    [ParamOption("Floor", "向下取整")]
    [ParamOption("Ceiling", "向上取整")]
    public string Operator { get; set; } = "+";

    /// <summary>
    /// 右操作数（来源于流程或变量引用，字面量均按数字参与运算）
    /// </summary>
    [Param(Label = "右操作数", Kind = ParamKind.Any, TargetType = typeof(double), Group = "参数", Order = 2, Description = "支持常量 / 变量引用 / 节点输出；单目运算可留空")]
    public ParamValue Right { get; set; } = LiteralValue.OfDouble(0);

    /// <summary>
    /// 结果变量
    /// </summary>
    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 3, Description = "运算结果写入该变量（可选）")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="logger">日志服务</param>
    public MathNode(ILogService? logger = null) : base(logger)
    {
        Name = "数学运算";
    }

    /// <summary>
    /// 执行数学运算
    /// </summary>
    /// <param name="context">流程上下文</param>
    /// <param name="ct">取消令牌</param>
    /// <returns>执行结果</returns>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, System.Threading.CancellationToken ct = default)
    {
        var leftVal = ResolveDouble(Left, context);
        var rightVal = ResolveDouble(Right, context);

        double result;
        // Operator strings are matched exactly and case-sensitively, so "pow" or "max" fall to the
        // default branch.
        switch (Operator)
        {
            case "+": result = leftVal + rightVal; break;
            case "-": result = leftVal - rightVal; break;
            case "*": result = leftVal * rightVal; break;
            // For example, 7 / 0 and 7 % 0 both give 0, while 7 % 3 gives 1 and -7 % 3 gives -1,
            // because the C# remainder keeps the sign of the left operand.
            case "/": result = rightVal != 0 ? leftVal / rightVal : 0; break;
            case "%": result = rightVal != 0 ? leftVal % rightVal : 0; break;
            // Pow can overflow to infinity, for example Pow(10, 400), and Sqrt of a negative
            // number gives NaN; these values flow to the output as they are.
            case "Pow": result = System.Math.Pow(leftVal, rightVal); break;
            case "Min": result = System.Math.Min(leftVal, rightVal); break;
            case "Max": result = System.Math.Max(leftVal, rightVal); break;
            // Abs, Sqrt, Floor and Ceiling use only the left operand, so the resolved Right value
            // has no effect on them.
            case "Abs": result = System.Math.Abs(leftVal); break;
            case "Sqrt": result = System.Math.Sqrt(leftVal); break;
            // The right operand is truncated to an int digit count, e.g. Round(3.14159, 2.9)
            // rounds to 2 digits giving 3.14. A digit count outside 0 to 15, or NaN, fails the node.
            case "Round":
                if (double.IsNaN(rightVal) || (int)rightVal is < 0 or > 15)
                {
                    return Task.FromResult(Failure($"小数位数超出范围(0-15): {rightVal}"));
                }
                result = System.Math.Round(leftVal, (int)rightVal); break;
            case "Floor": result = System.Math.Floor(leftVal); break;
            case "Ceiling": result = System.Math.Ceiling(leftVal); break;
            // An unrecognised operator is not reported as an error, and the node succeeds with 0.
            default: result = 0; break;
        }

        // The log is written before any variable write, so it shows the computed result even if
        // the write is later refused.
        Logger?.Debug($"数学运算: {leftVal} {Operator} {rightVal} = {result}");

        // 输出值：写入结果变量时返回变量实际值，否则返回计算结果
        object output = result;
        if (!ResultVariable.IsEmpty)
        {
            // 绑定结果变量句柄
            var handle = context.BindVariable(ResultVariable);
            if (handle is null)
            {
                return Task.FromResult(Failure($"变量不存在: {ResultVariable.Path}"));
            }
            var writeResult = handle.Set(result);
            if (!writeResult.Applied && writeResult.Verdict != WriteVerdict.NoAction)
            {
                return Task.FromResult(Failure($"写入变量被拒绝({writeResult.Verdict}): {ResultVariable.Path}"));
            }
            // When a result variable is set, the output is the value read back from it, which may
            // be converted or refused with NoAction, not the raw double.
            output = handle.Value!;
        }

        return Task.FromResult(Success(output, "Out"));
    }

    /// <summary>
    /// 解析参数值为双精度浮点数：常量直接读取、变量引用读取变量值、节点输出读取上游节点结果
    /// </summary>
    /// <param name="value">参数值</param>
    /// <param name="context">流程上下文</param>
    /// <returns>数值结果，未填写时按 0 处理</returns>
    private static double ResolveDouble(ParamValue? value, IFlowContext context)
    {
        // An empty or null operand counts as 0, so a binary operation with one side left blank
        // treats that side as 0; for example, "+" with only Left = 5 gives 5.
        if (value == null || value.IsEmpty)
            return 0;

        var resolved = value.Resolve(context, VarType.Double);
        // A null resolution also becomes 0 before the conversion to double.
        return (double)(VariableValueConverter.ConvertValue(VarType.Double, resolved ?? 0)!);
    }
}
