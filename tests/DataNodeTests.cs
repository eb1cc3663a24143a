/*
 * Runs data nodes as a flow would: each test resolves a node from its own PluginHost, declares the
 * variables it needs, sets parameters and awaits ExecuteAsync, then checks the port, the Output
 * and the stored variable. xUnit makes a new instance per test, so hosts and variables are never
 * shared between tests.
 */
using Plugin.FlowNodes.Data.Nodes;
using SDM.Flow.Abstractions.Values;
using SDM.Variable.Models;
using Xunit;

namespace Plugin.FlowNodes.Data.Tests;

public class DataNodeTests
{
    private readonly PluginHost _host = new();

    /// <summary>
    /// Both sides are plain strings, so any number handling is the node's own; the result goes to
    /// R, which callers declare as Bool first.
    /// </summary>
    private Task<SDM.Flow.Models.FlowNodeResult> Compare(string left, string op, string right)
    {
        var node = _host.Node<CompareNode>();
        node.Left = LiteralValue.OfString(left);
        node.Operator = op;
        node.Right = LiteralValue.OfString(right);
        node.ResultVariable = new ResourceValue("R");
        return node.ExecuteAsync(_host.Context);
    }

    /// <summary>
    /// As ordinal text "10" sorts before "9", so taking the True port shows the values were
    /// compared as numbers.
    /// </summary>
    [Fact]
    public async Task CompareTakesTheTruePortAndWritesTheResult()
    {
        _host.Context.Declare("R", VarType.Bool, false);

        var result = await Compare("10", ">", "9");

        Assert.Equal("True", result.NextPortName);
        Assert.Equal(true, _host.Context.Variables["R"]);
    }

    /// <summary>
    /// "10" contains "1" only as text, "10.0" equals "10" only as numbers, and "b" &gt; "a" only as
    /// text, so each case pins down which type the node infers.
    /// </summary>
    [Theory]
    [InlineData("10", "Contains", "1", "True")]
    [InlineData("10.0", "==", "10", "True")]
    [InlineData("b", ">", "a", "True")]
    public async Task CompareInfersTheTypeOnlyForComparisons(string left, string op, string right, string port)
    {
        _host.Context.Declare("R", VarType.Bool, false);

        var result = await Compare(left, op, right);

        Assert.Equal(port, result.NextPortName);
    }

    [Fact]
    public async Task CsvExcelWritesAppendsAndReadsRowsByHeader()
    {
        // The directory does not exist yet, so the first Write must create it; its path reaches
        // the node only through the ${Dir} placeholder.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        _host.Context.Declare("Dir", VarType.String, dir);
        _host.Context.Declare("Rows", VarType.String, "");
        async Task<SDM.Flow.Models.FlowNodeResult> Run(string mode, string data = "")
        {
            var node = _host.Node<CsvExcelNode>();
            node.Mode = mode;
            node.FilePath = "${Dir}/t.csv";
            node.Data = data;
            node.ResultVariable = new ResourceValue("Rows");
            return await node.ExecuteAsync(_host.Context);
        }

        // The second Write replaces the first, so "old" is gone; Append adds B as a row with only
        // the first column, which Read keys by header without an empty Qty.
        await Run("Write", "old\n");
        await Run("Write", "Name,Qty\nA,1\n");
        await Run("Append", "B");
        var result = await Run("Read");

        var rows = Assert.IsType<List<Dictionary<string, string>>>(result.Output);
        Assert.Equal([new() { ["Name"] = "A", ["Qty"] = "1" }, new() { ["Name"] = "B" }], rows);
        // Rows is a String variable, so the stored value is the rows' JSON text while Output keeps
        // the list itself.
        Assert.Equal("""[{"Name":"A","Qty":"1"},{"Name":"B"}]""", _host.Context.Variables["Rows"]);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// An empty path, a missing file and an unknown mode must each end on Fail with the matching
    /// message.
    /// </summary>
    [Theory]
    [InlineData("Read", "", "文件路径不能为空")]
    [InlineData("Read", "no-such-dir/none.csv", "文件不存在")]
    [InlineData("Copy", "t.csv", "不支持的操作模式")]
    public async Task CsvExcelFails(string mode, string path, string error)
    {
        var node = _host.Node<CsvExcelNode>();
        node.Mode = mode;
        node.FilePath = path;

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal("Fail", result.NextPortName);
        Assert.Contains(error, result.ErrorMessage);
    }

    [Fact]
    public async Task ExpressionReplacesVariablesAndWritesTheResult()
    {
        // A is Int and R is Double: 3 * 2 + 1 = 7, and the write stores it in R as 7.0.
        _host.Context.Declare("A", VarType.Int, 3);
        _host.Context.Declare("R", VarType.Double, 0);
        var node = _host.Node<ExpressionNode>();
        node.Expression = new ExpressionValue { Text = "${A} * 2 + 1" };
        node.ResultVariable = new ResourceValue("R");

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal(7, Convert.ToInt32(result.Output));
        Assert.Equal(7d, _host.Context.Variables["R"]);
    }

    [Fact]
    public async Task ExpressionFailsWhenTheResultWriteIsRefused()
    {
        // The expression evaluates, but the locked R refuses the write, and that alone must send
        // the node to Fail.
        _host.Context.Declare("R", VarType.Int, 0, locked: true);
        var node = _host.Node<ExpressionNode>();
        node.Expression = new ExpressionValue { Text = "1 + 1" };
        node.ResultVariable = new ResourceValue("R");

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal("Fail", result.NextPortName);
    }

    [Theory]
    [InlineData("")]
    [InlineData("1 +")]
    public async Task ExpressionFailsOnEmptyOrInvalidText(string text)
    {
        var node = _host.Node<ExpressionNode>();
        node.Expression = new ExpressionValue { Text = text };

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal("Fail", result.NextPortName);
    }

    [Fact]
    public async Task LogWritesTheMessageAtItsLevel()
    {
        _host.Context.Declare("Name", VarType.String, "张三");
        var node = _host.Node<LogNode>();
        node.Level = "Warn";
        node.Message = "你好 ${Name}";

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal("你好 张三", result.Output);
        Assert.Contains("[Warn] 你好 张三", _host.Log.ToString());
    }

    /// <summary>
    /// R starts at -1 so that a written 0 shows up; dividing 5 by 0 is expected to output and store
    /// 0.
    /// </summary>
    [Theory]
    [InlineData("Pow", "7", "2", 49)]
    [InlineData("/", "5", "0", 0)]
    public async Task MathWritesTheResultVariable(string op, string left, string right, int expected)
    {
        _host.Context.Declare("R", VarType.Int, -1);
        var node = _host.Node<MathNode>();
        node.Left = LiteralValue.OfString(left);
        node.Operator = op;
        node.Right = LiteralValue.OfString(right);
        node.ResultVariable = new ResourceValue("R");

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal(expected, result.Output);
        Assert.Equal(expected, _host.Context.Variables["R"]);
    }

    /// <summary>
    /// On the second run R is already true, so the write reports NoAction with Applied false; the
    /// node must still take Yes.
    /// </summary>
    [Fact]
    public async Task YesNoTakesTheSamePortWhenTheVariableAlreadyHoldsTheResult()
    {
        _host.Context.Declare("R", VarType.Bool, false);
        foreach (var _ in new[] { 1, 2 })
        {
            var node = _host.Node<YesNoNode>();
            node.Condition = LiteralValue.OfString("true");
            node.ResultVariable = new ResourceValue("R");

            var result = await node.ExecuteAsync(_host.Context);

            Assert.Equal("Yes", result.NextPortName);
            Assert.Equal(true, _host.Context.Variables["R"]);
        }
    }

    /// <summary>
    /// The refused write's verdict name, Locked, is expected in the error text.
    /// </summary>
    [Fact]
    public async Task YesNoFailsOnALockedResultVariable()
    {
        _host.Context.Declare("R", VarType.Bool, false, locked: true);
        var node = _host.Node<YesNoNode>();
        node.Condition = LiteralValue.OfString("true");
        node.ResultVariable = new ResourceValue("R");

        var result = await node.ExecuteAsync(_host.Context);

        Assert.Equal("Fail", result.NextPortName);
        Assert.Contains("Locked", result.ErrorMessage);
    }
}
