namespace ALIVE.Core.Client;

/// <summary>Remembers delivered grant ids in a small text file, one id per line, newest last.</summary>
public sealed class FileDeliveredSet : IDeliveredSet
{
    /// <summary>
    /// On load, only the newest 5000 ids are kept.
    /// </summary>
    public const int Keep = 5000;

    private readonly string _path;
    private readonly HashSet<string> _ids = new(StringComparer.Ordinal);

    public FileDeliveredSet(string path)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        if (!File.Exists(path)) return;

        var lines = File.ReadAllLines(path).Where(l => l.Length > 0).ToList();
        if (lines.Count > Keep)
        {
            lines = lines.Skip(lines.Count - Keep).ToList();
            File.WriteAllLines(path, lines); // trim rather than keep a file that only ever grows
        }
        // Lines are trimmed before they are added, so stray whitespace in the file does not hide
        // an id.
        foreach (var line in lines) _ids.Add(line.Trim());
    }

    public bool Contains(string grantId) => _ids.Contains(grantId ?? string.Empty);

    public void Add(string grantId)
    {
        // An id already held is not appended again, so each id appears in the file only once per
        // session.
        if (string.IsNullOrEmpty(grantId) || !_ids.Add(grantId)) return;
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
        using var writer = new StreamWriter(stream);
        writer.WriteLine(grantId);
        writer.Flush();
        // The id is flushed to disk before Add returns, because GrantInbox acknowledges a delivery
        // only after this call.
        stream.Flush(flushToDisk: true); // the id is the delivery's receipt and must not outlive a crash
    }
}
