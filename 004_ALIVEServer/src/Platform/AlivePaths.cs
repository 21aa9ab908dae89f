using System;
using System.IO;

namespace ALIVE.Server.Platform;

/// <summary>What lives under the root folder: the database (alive.db), the content tree the server scans,
/// backups and the validation report, the attestation folder, writer drafts, web pictures, the story memory
/// and debug output. The main folders are created on start.</summary>
public sealed class AlivePaths
{
    public AlivePaths(string root)
    {
        // A blank or whitespace root is rejected. GetFullPath makes a relative root absolute
        // against the current directory, so every path below is absolute.
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("A root folder is required.", nameof(root));
        Root = Path.GetFullPath(root);
        Database = Path.Combine(Root, "alive.db");
        Content = Path.Combine(Root, "content");
        Backups = Path.Combine(Root, "backups");
        ValidationReport = Path.Combine(Root, "validation-report.txt");
        Attestation = Path.Combine(Root, "attestation");
        Drafts = Path.Combine(Root, "drafts");
        Web = Path.Combine(Root, "web");
        // Pictures sits under Web, not directly under Root.
        Pictures = Path.Combine(Web, "pictures");
        StoryMemory = Path.Combine(Root, "story-memory.json");
        Debug = Path.Combine(Root, "debug");
    }

    public string Root { get; }
    public string Database { get; }
    public string Content { get; }
    public string Backups { get; }
    /// <summary>The validation report, next to the database.</summary>
    public string ValidationReport { get; }
    public string Attestation { get; }
    /// <summary>Writer drafts.</summary>
    public string Drafts { get; }
    /// <summary>Web files served to players, such as NPC dialogue portraits.</summary>
    public string Web { get; }
    public string Pictures { get; }
    /// <summary>story-memory.json — the running record of the story.</summary>
    public string StoryMemory { get; }
    public string Debug { get; }

    /// <summary>
    /// Only Root, Content, Backups and Attestation are created here. Drafts, Web, Pictures and
    /// Debug are not. CreateDirectory leaves existing folders alone, so repeated calls are
    /// harmless.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Content);
        Directory.CreateDirectory(Backups);
        Directory.CreateDirectory(Attestation);
    }
}
