// Stand-in for the host's SDK (logging): not the host's own code.
namespace SDM.Core.Abstractions;

public interface ILogService
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}

/// <summary>Writes each message as a "[Level] message" line.</summary>
public class TextWriterLogService(TextWriter? writer = null) : ILogService
{
    private readonly TextWriter _writer = writer ?? Console.Out;

    public void Debug(string message) => _writer.WriteLine($"[Debug] {message}");
    public void Info(string message) => _writer.WriteLine($"[Info] {message}");
    public void Warn(string message) => _writer.WriteLine($"[Warn] {message}");
    public void Error(string message) => _writer.WriteLine($"[Error] {message}");
}
