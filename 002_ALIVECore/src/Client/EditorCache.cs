using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client;

/// <summary>Answers kept as files in a cache folder, trimmed oldest first once the folder grows past <see cref="MostBytes"/>.</summary>
public sealed class EditorCache
{
    /// <summary>
    /// 512 MiB. A single answer may be at most an eighth of this (64 MiB), and trimming brings the
    /// folder back to three quarters of it (384 MiB).
    /// </summary>
    public const long MostBytes = 512L * 1024 * 1024;

    private readonly string _folder;
    private readonly object _gate = new();
    /// <summary>
    /// -1 means the folder size is not known yet. The first successful write sums the whole folder,
    /// and later writes add to that total.
    /// </summary>
    private long _bytes = -1;

    public EditorCache(string folder) => _folder = folder ?? throw new ArgumentNullException(nameof(folder));

    public string Folder => _folder;

    /// <summary>A name the game itself would have given a file: letters, digits, and . - _ only.</summary>
    public static bool IsSafeName(string name)
    {
        // Names made only of dots, such as "." or "..", are rejected, as are names over 160
        // characters.
        if (string.IsNullOrEmpty(name) || name.Length > 160 || name.Trim('.').Length == 0) return false;
        return name.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
            || c == '.' || c == '-' || c == '_');
    }

    public bool Has(string name)
    {
        if (!IsSafeName(name)) return false;
        // ArgumentException is caught too, so a folder path the platform will not accept counts as
        // a miss.
        try { return File.Exists(Path.Combine(_folder, name)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { return false; }
    }

    /// <summary>The cached answer, or null when there is none (or the name is not one the game could have written).</summary>
    public byte[]? Read(string name)
    {
        if (!IsSafeName(name)) return null;
        try
        {
            var path = Path.Combine(_folder, name);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Keep an answer for next time. Best effort: a cache that cannot be written is still a game.</summary>
    public void Write(string name, byte[] bytes)
    {
        // Empty answers and answers over MostBytes / 8 are dropped without notice.
        if (!IsSafeName(name) || bytes is null || bytes.Length == 0 || bytes.Length > MostBytes / 8) return;
        // The lock keeps the temp-file dance and the running byte total consistent between
        // writers.
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_folder);
                var path = Path.Combine(_folder, name);
                var temp = path + ".tmp";
                // The answer is written to a side file first, so a reader never sees a
                // half-written answer under the real name.
                File.WriteAllBytes(temp, bytes);
                // On .NET Standard 2.0, File.Move will not overwrite, so the old file has to go
                // first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);

                _bytes = _bytes < 0 ? new DirectoryInfo(_folder).GetFiles().Sum(f => f.Length) : _bytes + bytes.Length;
                if (_bytes > MostBytes) Trim();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* read-only cache folder */ }
        }
    }

    private void Trim()
    {
        // Files are deleted oldest-written first until the folder is at or below three quarters of
        // MostBytes.
        var files = new DirectoryInfo(_folder).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToList();
        var total = files.Sum(f => f.Length);
        foreach (var file in files)
        {
            if (total <= MostBytes * 3 / 4) break;
            try
            {
                total -= file.Length;
                file.Delete();
            }
            catch (IOException) { /* a deleted folder or a file still open cannot be trimmed this time */ }
        }
        // The byte count restarts from what the trim left behind.
        _bytes = total;
    }
}
