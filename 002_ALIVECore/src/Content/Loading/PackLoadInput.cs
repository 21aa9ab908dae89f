namespace ALIVE.Core.Content.Loading;

using System;
using System.Collections.Generic;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json.Linq;

/// <summary>One pack's raw input for the load gate: the pack folder and its
/// relative-path → JSON-text map.</summary>
public sealed class PackSource
{
    public PackSource(string folder, IReadOnlyDictionary<string, string> files)
    {
        // The dictionary is kept by reference, not copied, so later changes by the caller show
        // through Files.
        Folder = folder ?? throw new ArgumentNullException(nameof(folder));
        Files = files ?? throw new ArgumentNullException(nameof(files));
    }

    public string Folder { get; }

    public IReadOnlyDictionary<string, string> Files { get; }
}

/// <summary>A loaded definition with its originating pack, pack id, pack-relative file,
/// and the original JSON object tree.</summary>
public sealed class LoadedDefinition
{
    internal LoadedDefinition(
        ContentDefinition definition,
        string pack,
        string packId,
        string file,
        JObject tree)
    {
        Definition = definition;
        Pack = pack;
        PackId = packId;
        File = file;
        Tree = tree;
    }

    public ContentDefinition Definition { get; }

    public string Pack { get; }

    public string PackId { get; }

    public string File { get; }

    /// <summary>
    /// Derived from Definition rather than stored, so the two cannot disagree.
    /// </summary>
    public AliveId Id => Definition.Id;

    // The original JSON object tree.
    internal JObject Tree { get; }
}

/// <summary>One cross-reference edge of the load graph: the pack/file/field where the
/// reference occurs and the target it names.</summary>
public sealed class ContentEdge
{
    internal ContentEdge(AliveId from, AliveId to, string pack, string file, string fieldPath)
    {
        From = from;
        To = to;
        Pack = pack;
        File = file;
        FieldPath = fieldPath;
    }

    public AliveId From { get; }

    public AliveId To { get; }

    public string Pack { get; }

    public string File { get; }

    public string FieldPath { get; }
}

/// <summary>The pack load gate's result: the validation report, accepted and failed packs,
/// published and quarantined definitions, and the cross-reference edges.</summary>
public sealed class PackLoadResult
{
    /// <summary>
    /// Every collection is stored as given; the result does not copy it.
    /// </summary>
    internal PackLoadResult(
        ValidationReport report,
        IReadOnlyList<ALIVE.Core.Content.Packs.PackManifest> packs,
        IReadOnlyList<string> failedPacks,
        IReadOnlyDictionary<AliveId, LoadedDefinition> published,
        IReadOnlyList<LoadedDefinition> quarantined,
        IReadOnlyList<ContentEdge> edges)
    {
        Report = report;
        Packs = packs;
        FailedPacks = failedPacks;
        // Published is keyed by id, so it holds at most one definition per id; Quarantined is a
        // list and enforces no such rule.
        Published = published;
        Quarantined = quarantined;
        Edges = edges;
    }

    public ValidationReport Report { get; }

    // Accepted packs.
    public IReadOnlyList<ALIVE.Core.Content.Packs.PackManifest> Packs { get; }

    // Folder identities of rejected packs.
    public IReadOnlyList<string> FailedPacks { get; }

    // The published definitions by id.
    public IReadOnlyDictionary<AliveId, LoadedDefinition> Published { get; }

    // Definitions of rejected packs.
    public IReadOnlyList<LoadedDefinition> Quarantined { get; }

    /// <summary>
    /// Each edge keeps pack, file and field path so a reference can be traced to where it was
    /// written.
    /// </summary>
    public IReadOnlyList<ContentEdge> Edges { get; }
}
