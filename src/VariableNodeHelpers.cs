/*
 * Evaluates a named calculation on two doubles and reports failure through a bool and an error
 * message instead of exceptions. The file also defines the operation names, with checks for which
 * operations may leave out an operand.
 */
namespace Plugin.FlowNodes.Data.Nodes;

/// <summary>变量节点共享辅助方法</summary>
internal static class VariableNodeHelpers
{
    /// <summary>
    /// 按指定运算计算变量值
    /// </summary>
    public static bool TryEvaluate(
        string operation,
        double left,
        double right,
        out double result,
        out string? error)
    {
        result = 0;
        error = null;

        // Inc and Add both add, and Dec and Sub both subtract, while Assign takes right alone; for
        // example, Inc with left 4 and right 1 gives 5.
        switch (operation)
        {
            case CalcOp.Assign:
                result = right;
                break;
            case CalcOp.Inc:
            case CalcOp.Add:
                result = left + right;
                break;
            case CalcOp.Dec:
            case CalcOp.Sub:
                result = left - right;
                break;
            case CalcOp.Mul:
                result = left * right;
                break;
            case CalcOp.Div:
                // Only an exact zero divisor is caught here; a tiny divisor can still overflow,
                // and the finiteness check below then catches it.
                if (right == 0)
                {
                    error = "变量计算未完成：除数为 0。";
                    return false;
                }
                result = left / right;
                break;
            default:
                error = "变量计算未完成：不支持的操作。";
                return false;
        }

        // This check catches overflow and NaN input; for example, Mul of 1e308 by 10 gives
        // infinity and returns false. In that case result keeps the non-finite value, while in the
        // other failure cases it stays 0.
        if (!double.IsFinite(result))
        {
            error = "变量计算未完成：结果不是有效数值。";
            return false;
        }

        return true;
    }

    /// <summary>
    /// 变量计算支持的运算
    /// </summary>
    internal static class CalcOp
    {
        public const string Assign = "Assign";
        public const string Inc = "Inc";
        public const string Dec = "Dec";
        public const string Add = "Add";
        public const string Sub = "Sub";
        public const string Mul = "Mul";
        public const string Div = "Div";

        /// <summary>判断运算是否允许省略操作数</summary>
        public static bool AllowsEmptyOperand(string operation)
        {
            // Operation names are compared exactly, so "inc" is treated as not allowing an empty
            // operand.
            return operation switch
            {
                Inc or Dec => true,
                _ => false
            };
        }

        /// <summary>判断运算是否完全不使用第一操作数（赋值/自增/自减）</summary>
        public static bool IgnoresLeftOperand(string operation)
        {
            return operation switch
            {
                Assign or Inc or Dec => true,
                _ => false
            };
        }
    }
}
