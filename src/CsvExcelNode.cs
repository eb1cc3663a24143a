/*
 * Reads a delimited text file into rows keyed by its header, or writes or appends raw text to a
 * file, according to Mode. ExecuteAsync substitutes ${Name} placeholders in the path from the
 * flow's variables, dispatches to the read or write routine, and turns any exception from either
 * into a Failure with its message. Reading splits each line on the Delimiter string and can store
 * the row list in ResultVariable; writing uses Data with its placeholders substituted and does not
 * use Delimiter.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
[FlowNode("CsvExcel", FlowNodeGroup.Compare, "CSV/Excel", Icon = "Data", IconAsset = "ImgMessage.png")]
public class CsvExcelNode : FlowNodeBase
{
    [Param(Label = "操作模式", Kind = ParamKind.Combo, Group = "模式", Order = 0)]
    [ParamOption("Read", "读取")]
    [ParamOption("Write", "写入")]
    [ParamOption("Append", "追加")]
    public string Mode { get; set; } = "Read";

    [Param(Label = "文件路径", Group = "目标", Order = 1, Required = true, Description = "支持 ${Var} 占位")]
    public string FilePath { get; set; } = string.Empty;
    
    [Param(Label = "数据内容", Group = "参数", Order = 2, Description = "写入/追加时使用，支持 ${Var} 占位", VisibleWhen = "Mode!=Read")]
    public string Data { get; set; } = string.Empty;
    
    [Param(Label = "分隔符", Group = "参数", Order = 3)]
    public string Delimiter { get; set; } = ",";

    /// <summary>
    /// 读取结果写入的变量（可选）。
    /// </summary>
    [Param(Label = "结果变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 4,
        VisibleWhen = "Mode=Read", Description = "读取结果写入该变量（可选）")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public CsvExcelNode(ILogService? logger = null) : base(logger)
    {
        Name = "CSV/Excel";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // The emptiness check runs on the raw path, before placeholders are substituted.
        if (string.IsNullOrEmpty(FilePath))
        {
            return Failure("文件路径不能为空");
        }
        
        string filePath = ResolveVariables(FilePath, context);
        
        try
        {
            switch (Mode)
            {
                case "Read":
                    return await ReadCsvAsync(filePath, context, ct);
                case "Write":
                    return await WriteCsvAsync(filePath, context, false, ct);
                case "Append":
                    return await WriteCsvAsync(filePath, context, true, ct);
                default:
                    return Failure($"不支持的操作模式: {Mode}");
            }
        }
        catch (Exception ex)
        {
            Logger?.Error($"CSV/Excel操作失败: {ex.Message}");
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// Both routines do their file work synchronously and return an already completed task.
    /// </summary>
    private Task<FlowNodeResult> ReadCsvAsync(string filePath, IFlowContext context, CancellationToken ct)
    {
        if (!File.Exists(filePath))
        {
            return Task.FromResult(Failure($"文件不存在: {filePath}"));
        }
        
        // 简单的CSV读取实现
        var lines = File.ReadAllLines(filePath);
        var result = new List<Dictionary<string, string>>();
        
        // An empty file returns an empty list before ResultVariable is touched, whereas a
        // header-only file also yields an empty list but is still written to the variable.
        if (lines.Length == 0)
        {
            Logger?.Warn("CSV文件为空");
            return Task.FromResult(Success(result));
        }
        
        // 读取表头
        var headers = lines[0].Split([Delimiter], System.StringSplitOptions.None);
        
        // 读取数据行
        for (int i = 1; i < lines.Length; i++)
        {
            var values = lines[i].Split([Delimiter], System.StringSplitOptions.None);
            var row = new Dictionary<string, string>();
            
            for (int j = 0; j < System.Math.Min(headers.Length, values.Length); j++)
            {
                // Keys and values are trimmed, so " a " and "a" name the same column.
                row[headers[j].Trim()] = values[j].Trim();
            }
            
            result.Add(row);
        }
        
        Logger?.Info($"读取CSV文件: {filePath}, 行数: {result.Count}");

        // 将结果写入变量
        if (!ResultVariable.IsEmpty)
        {
            var writeResult = context.SetVariable(ResultVariable, result);
            if (!writeResult.Applied && writeResult.Verdict != SDM.Variable.Models.WriteVerdict.NoAction)
            {
                return Task.FromResult(Failure($"写入变量被拒绝({writeResult.Verdict}): {ResultVariable.Path}"));
            }
        }

        return Task.FromResult(Success(result));
    }

    private Task<FlowNodeResult> WriteCsvAsync(string filePath, IFlowContext context, bool append, CancellationToken ct)
    {
        string data = ResolveVariables(Data, context);
        
        // 确保目录存在
        string? directory = Path.GetDirectoryName(filePath);
        // Creates any missing parent folders first; a bare file name has no directory part and
        // skips this.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        
        if (append)
        {
            // Append adds a line break after each chunk, while Write replaces the whole file with
            // Data exactly, adding none.
            File.AppendAllText(filePath, data + System.Environment.NewLine);
            Logger?.Info($"追加数据到CSV文件: {filePath}");
        }
        else
        {
            File.WriteAllText(filePath, data);
            Logger?.Info($"写入CSV文件: {filePath}");
        }
        
        return Task.FromResult(Success(null));
    }
    
    private string ResolveVariables(string? text, IFlowContext context)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;

        foreach (var kv in context.Variables)
        {
            // Replaces each ${Key} with the variable's ToString text, or empty text for null, e.g.
            // "${Name}.csv" with Name set to run1 becomes "run1.csv"; placeholders with no
            // matching variable stay as written.
            text = text.Replace($"${{{kv.Key}}}", kv.Value?.ToString() ?? "");
        }

        return text;
    }
}
