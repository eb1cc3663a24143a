/*
 * Tests the variable nodes, which read and write FlowContext variables through ResourceValue
 * paths. Success cases check both the Output and the stored value, which the context converts to
 * the variable's declared type; failure cases check the Fail port, the error text and that the
 * variable keeps its declared value.
 */
using Plugin.FlowNodes.Data.Nodes;
using SDM.Flow.Abstractions.Values;
using SDM.Variable.Models;
using Xunit;

namespace Plugin.FlowNodes.Data.Tests;

public class VariableNodeTests
{
    private readonly PluginHost _host = new();

    [Fact]
    public async Task CalcVarWritesTheResultBack()
    {
        _host.Context.Declare("X", VarType.Int, 5);
        var node = _host.Node<CalcVarNode>();
        node.Target = new ResourceValue("X");
        node.Operation = "Mul";
        node.Operand = LiteralValue.OfString("3");

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal("Out", result.NextPortName);
        Assert.Equal(15, result.Output);
        Assert.Equal(15, _host.Context.Variables["X"]);
    }

    /// <summary>
    /// The cases are no target, a path with no variable, an empty Assign operand, division by 0, 5
    /// × 1e308 overflowing past double's maximum to infinity, and Pow, which this node is expected
    /// to reject.
    /// </summary>
    [Theory]
    [InlineData("", "Add", "2", "未指定目标变量")]
    [InlineData("Missing", "Add", "2", "变量不存在")]
    [InlineData("X", "Assign", "", "操作数未设置")]
    [InlineData("X", "Div", "0", "除数为 0")]
    [InlineData("X", "Mul", "1e308", "结果不是有效数值")]
    [InlineData("X", "Pow", "2", "不支持的操作")]
    public async Task CalcVarFailsAndLeavesTheVariable(string target, string operation, string operand, string error)
    {
        // X is Double, so the check after each failure compares against 5d.
        _host.Context.Declare("X", VarType.Double, 5);
        var node = _host.Node<CalcVarNode>();
        node.Target = new ResourceValue(target);
        node.Operation = operation;
        node.Operand = LiteralValue.OfString(operand);

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal("Fail", result.NextPortName);
        Assert.Contains(error, result.ErrorMessage);
        Assert.Equal(5d, _host.Context.Variables["X"]);
    }

    /// <summary>
    /// ParamValue.None holds null and counts as empty, so Inc falls back to a step of 1 and 5
    /// becomes 6.
    /// </summary>
    [Fact]
    public async Task CalcVarIncWithoutOperandStepsByOne()
    {
        _host.Context.Declare("X", VarType.Int, 5);
        var node = _host.Node<CalcVarNode>();
        node.Target = new ResourceValue("X");
        node.Operation = "Inc";
        node.Operand = ParamValue.None;

        await node.ExecuteAsync(_host.Context);

        Assert.Equal(6, _host.Context.Variables["X"]);
    }

    /// <summary>
    /// The Output keeps A's int 7, while B, a Double, stores 7.0.
    /// </summary>
    [Fact]
    public async Task GetVarOutputsTheSourceAndCopiesIt()
    {
        _host.Context.Declare("A", VarType.Int, 7);
        _host.Context.Declare("B", VarType.Double, 0);
        var node = _host.Node<GetVarNode>();
        node.Source = new ResourceValue("A");
        node.Target = new ResourceValue("B");

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal(7, result.Output);
        Assert.Equal(7d, _host.Context.Variables["B"]);
    }

    /// <summary>
    /// Dec with step 2 gives 5 - 2 = 3.
    /// </summary>
    [Fact]
    public async Task IncVarStepsDown()
    {
        _host.Context.Declare("X", VarType.Int, 5);
        var node = _host.Node<IncVarNode>();
        node.Target = new ResourceValue("X");
        node.Operation = "Dec";
        node.Step = LiteralValue.OfString("2");

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal(3, result.Output);
        Assert.Equal(3, _host.Context.Variables["X"]);
    }

    /// <summary>
    /// The text "2.5" is converted by the variable's Double type, using the invariant culture.
    /// </summary>
    [Fact]
    public async Task SetVarConvertsToTheVariablesType()
    {
        _host.Context.Declare("X", VarType.Double, 0);
        var node = _host.Node<SetVarNode>();
        node.Target = new ResourceValue("X");
        node.Value = LiteralValue.OfString("2.5");

        var result = await node.ExecuteAsync(_host.Context);

        Assert.True(result.Success);
        Assert.Equal(2.5, _host.Context.Variables["X"]);
    }

    /// <summary>
    /// Locked is refused before any conversion, and "abc" fails Int conversion as TypeMismatch;
    /// either way X stays 1.
    /// </summary>
    [Theory]
    [InlineData(true, "9", "Locked")]
    [InlineData(false, "abc", "TypeMismatch")]
    public async Task SetVarIsRefused(bool locked, string value, string verdict)
    {
        _host.Context.Declare("X", VarType.Int, 1, locked);
        var node = _host.Node<SetVarNode>();
        node.Target = new ResourceValue("X");
        node.Value = LiteralValue.OfString(value);

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal("Fail", result.NextPortName);
        Assert.Contains(verdict, result.ErrorMessage);
        Assert.Equal(1, _host.Context.Variables["X"]);
    }

    /// <summary>
    /// The node polls every 10 ms within a 5000 ms limit; the test sets X to 3 about 30 ms in and
    /// expects Success with Output 3.
    /// </summary>
    [Fact]
    public async Task WaitVarPollsUntilTheConditionHolds()
    {
        _host.Context.Declare("X", VarType.Int, 0);
        var node = _host.Node<WaitVarNode>();
        node.Target = new ResourceValue("X");
        node.ExpectedValue = LiteralValue.OfString("3");
        node.Timeout = LiteralValue.OfString("5000");
        node.CheckIntervalMs = 10;

        var waiting = node.ExecuteAsync(_host.Context);
        await Task.Delay(30);
        _host.Context.SetVariable(new ResourceValue("X"), 3);
        var result = await waiting;

        Assert.Equal("Success", result.NextPortName);
        Assert.Equal(3, result.Output);
    }

    /// <summary>
    /// With a 20 ms limit and X never reaching 3, the node ends on Fail with the last value read,
    /// 0.
    /// </summary>
    [Fact]
    public async Task WaitVarTimesOutToFail()
    {
        _host.Context.Declare("X", VarType.Int, 0);
        var node = _host.Node<WaitVarNode>();
        node.Target = new ResourceValue("X");
        node.ExpectedValue = LiteralValue.OfString("3");
        node.Timeout = LiteralValue.OfString("20");
        node.CheckIntervalMs = 10;

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal("Fail", result.NextPortName);
        Assert.Equal(0, result.Output);
    }
}
