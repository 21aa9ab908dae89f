using ALIVE.Core.Abstractions;

namespace ALIVE.Tests;

/// <summary>A log that keeps what it is told, for the tests to read.</summary>
public sealed class TestLog : IAliveLog
{
    public List<string> Lines { get; } = new();
    public List<string> Failures { get; } = new();

    public void Info(string message) { lock (Lines) Lines.Add(message); }
    public void Warning(string message) { lock (Lines) Lines.Add(message); }
    public void Failure(string message, Exception? exception = null) { lock (Lines) { Lines.Add(message); Failures.Add(message + " " + exception); } }

    /// <summary>The README's example pack, copied beside the tests by the build.</summary>
    public static void CopyExamplePack(string content)
    {
        string from = Path.Combine(AppContext.BaseDirectory, "examples", "packs");
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(content, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
    }
}
