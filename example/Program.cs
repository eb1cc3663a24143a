// Example host: loads the plug-in as the flow designer would and runs the nodes of a flow file.
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Plugin.FlowNodes.Data;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Models;

// Any argument count but one exits with 2; errors inside the flow file exit with 1 through Fail.
if (args.Length != 1)
{
    Console.Error.WriteLine("用法: dotnet run --project example -- <流程文件>");
    return 2;
}

var container = new ServiceCollectionContainer();
container.RegisterInstance(typeof(ILogService), new TextWriterLogService());
var assembly = typeof(DataNodesModule).Assembly;
// Only IModule classes marked AutoRegister are loaded, each through its parameterless constructor,
// with RegisterTypes called before OnInitialized.
foreach (var type in assembly.GetTypes().Where(t => typeof(IModule).IsAssignableFrom(t) && t.GetCustomAttribute<AutoRegisterAttribute>() is not null))
{
    var module = (IModule)Activator.CreateInstance(type)!;
    module.RegisterTypes(container);
    module.OnInitialized(container);
}
FlowRuntimeState.Publisher = new ConsolePublisher();

// Keys are the TypeName strings that start a flow line; a duplicate TypeName makes ToDictionary
// throw.
var nodeTypes = assembly.GetTypes()
    .Select(t => (Type: t, Node: t.GetCustomAttribute<FlowNodeAttribute>()))
    .Where(x => x.Node is not null)
    .ToDictionary(x => x.Node!.TypeName, x => x.Type);
var context = new FlowContext();
var lines = File.ReadAllLines(args[0]);

for (int n = 1; n <= lines.Length; n++)
{
    var line = lines[n - 1].Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    // This check runs before tokenizing because the token pattern silently skips a quote that has
    // no partner.
    if (line.Count(c => c == '"') % 2 != 0) return Fail(n, $"引号不成对: {line}");
    // Tokens are runs of non-space text that may include quoted spans, so Message="hi there" stays
    // one token.
    var tokens = Regex.Matches(line, "(?:[^\\s\"]+|\"[^\"]*\")+").Select(m => m.Value).ToArray();

    // The form is var Name Type Value [locked], e.g. var X Int 5 locked; Type must parse as a
    // VarType.
    if (tokens[0] == "var")
    {
        if (tokens.Length is < 4 or > 5 || (tokens.Length == 5 && tokens[4] != "locked")
            || !Enum.TryParse<VarType>(tokens[2], out var varType))
            return Fail(n, $"变量声明格式错误: {line}");
        // Declare converts the start value at once, so var X Int abc is rejected here.
        try
        {
            context.Declare(tokens[1], varType, Unquote(tokens[3]), tokens.Length == 5);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return Fail(n, $"变量 {tokens[1]} 的初值无效: {tokens[3]}");
        }
        continue;
    }

    if (!nodeTypes.TryGetValue(tokens[0], out var nodeType)) return Fail(n, $"未知节点类型: {tokens[0]}");
    var node = (FlowNodeBase)container.Resolve(nodeType);
    foreach (var token in tokens.Skip(1))
    {
        // Rejects tokens without '=' or starting with it, so names are never empty; empty values
        // are allowed.
        int eq = token.IndexOf('=');
        if (eq <= 0) return Fail(n, $"参数格式错误: {token}");
        var name = token[..eq];
        var text = Unquote(token[(eq + 1)..]);
        // GetProperty matches public properties case-sensitively, so the file must spell the
        // node's property exactly.
        var property = nodeType.GetProperty(name);
        if (property is null) return Fail(n, $"{tokens[0]} 没有参数 {name}");
        var t = property.PropertyType;
        try
        {
            // A ParamValue always gets a string literal, never a variable reference; other types
            // use the invariant culture, so 2.5 means two and a half.
            property.SetValue(node, t == typeof(ParamValue) ? LiteralValue.OfString(text)
                : t == typeof(ResourceValue) ? new ResourceValue(text)
                : t == typeof(ExpressionValue) ? new ExpressionValue { Text = text }
                : t.IsEnum ? Enum.Parse(t, text)
                : Convert.ChangeType(text, t, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException)
        {
            return Fail(n, $"参数 {name} 的值无效: {text}");
        }
    }

    // A node that throws is reported and the run goes on, whereas the format errors above end it.
    try
    {
        var result = await node.ExecuteAsync(context);
        Console.WriteLine($"{tokens[0]}: success={result.Success} port={result.NextPortName} output={ConsolePublisher.Show(result.Output)} error={result.ErrorMessage}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{tokens[0]}: success=False error={ex.Message}");
    }
}

foreach (var (name, value) in context.Variables)
    Console.WriteLine($"{name} = {ConsolePublisher.Show(value)}");
return 0;

// Reports the 1-based flow file position on stderr and yields exit code 1.
static int Fail(int line, string message)
{
    Console.Error.WriteLine($"第 {line} 行: {message}");
    return 1;
}

// Removes one surrounding pair of quotes only; a lone " or a quote at one end is kept.
static string Unquote(string text) => text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;

/// <summary>Prints each event state change.</summary>
internal sealed class ConsolePublisher : IFlowEventStatePublisher
{
    public void PublishEventState(string eventName, bool isSet, object? data = null)
        => Console.WriteLine($"事件 {eventName}: {(isSet ? "set" : "reset")} {Show(data)}");

    /// <summary>A value as text; rows and lists as JSON.</summary>
    internal static string? Show(object? value) => value is null ? "null" : (string?)VariableValueConverter.ConvertValue(VarType.String, value);
}
