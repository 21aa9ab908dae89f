using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Creatures;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Dialogue;
using ALIVE.Core.Content.Economy;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Packs;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Content.Shops;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Loading
{
    /// <summary>
    /// Reads a set of pack folders into the definitions a server can serve, and reports every
    /// problem found on the way.
    ///
    /// 1. Read pack.json in every folder, in folder-name order. A pack whose manifest will not load is
    ///    reported and skipped; every other pack still loads.
    ///
    /// 2. Work out which packs can load: every required dependency must be installed, in range and
    ///    loadable itself, and packs may not depend on each other in a loop. Packs that can load are
    ///    put in load order.
    ///
    /// 3. In load order, read every content file of every loadable pack and register its id. Two
    ///    definitions with the same id are reported as VE_S2-001 and the second is not registered,
    ///    unless it sets "allow_override" and its pack depends on the pack holding the id.
    ///
    /// 4. Extract the references between definitions as an edge list, and report references to
    ///    definitions that do not exist and flags that nothing reads.
    ///
    /// 5. Check what only the whole set can settle (shops and their owners, quests and their givers,
    ///    lairs, jobs, boards, talks, named parts, loops), and, when a game is given, ask it whether the
    ///    creatures and items named exist.
    ///
    /// 6. Partition: a definition is served only if its file has no errors and, for an atomic pack,
    ///    the pack has none. A served definition that needs one that is held back is held back too,
    ///    transitively.
    /// </summary>
    public static class PackLoader
    {
        /// <summary>
        /// The most files a pack may hold, pack.json aside. Every file counts, not only the ones the
        /// manifest declares; a pack with more is refused before any of its content is read.
        /// </summary>
        public const int MaxFilesPerPack = 4096;

        /// <summary>
        /// Loads without asking the running game anything about creatures or items.
        /// </summary>
        public static PackLoadResult Load(IEnumerable<PackSource> sources)
        {
            return Load(sources, null);
        }

        /// <summary>
        /// With <paramref name="game"/> the loader also asks whether the creatures and items the packs
        /// name exist in the running game, and reports those that do not.
        /// </summary>
        public static PackLoadResult Load(IEnumerable<PackSource> sources, IGamePrefabs game)
        {
            if (sources == null)
            {
                throw new ArgumentNullException(nameof(sources));
            }

            // failed collects folders. First come those whose manifest did not load or repeats a
            // pack id, then those whose dependencies fail.
            var report = new ValidationReport();
            var failed = new List<string>();

            // Phase 1.
            var packs = ReadManifests(sources, report, failed);

            // Phase 2.
            var ready = ResolveDependencies(packs, report, failed);

            // Phase 3.
            var registry = new Dictionary<AliveId, LoadedDefinition>();
            var loaded = new List<LoadedDefinition>();
            // ready is in load order, so a pack's content is registered after the content of every
            // pack it depends on. allow_override relies on this: the definition it replaces must
            // already be in the registry.
            foreach (Pack pack in ready)
            {
                foreach (LoadedDefinition def in ReadPackContent(pack, report))
                {
                    loaded.Add(def);
                    Register(def, registry, ready, report);
                }
            }

            // Phase 4: the relationship graph, captured before anything is held back.
            var edges = CheckReferences(registry, report);

            // Phase 5: checks that read across files and so must wait for the whole set.
            CheckCrossFileRules(registry, edges, report);

            // With no game nothing is asked, and no VE_S3-001 is reported.
            if (game != null)
            {
                CheckGamePrefabs(registry, report, game);
            }

            // Phase 6.
            //
            // "Came through clean" is recorded by folder and file together, never by file path on its
            // own: a file's path is relative to its pack, so a path alone would let one pack's bad file
            // accuse another pack's file of the same name. An atomic pack with any error is held back
            // whole.
            var bad = new HashSet<string>(
                report.Diagnostics
                    .Where(d => d.Severity == Severity.Error)
                    .Select(d => d.Pack + "\n" + d.File),
                StringComparer.Ordinal);
            // Every error counts against its pack here, whatever file it names; only atomic packs
            // read this set. Keys are folders, the value this loader passes as the pack of every
            // diagnostic it makes and stores as LoadedDefinition.Pack.
            var badPacks = new HashSet<string>(
                report.Diagnostics
                    .Where(d => d.Severity == Severity.Error)
                    .Select(d => d.Pack),
                StringComparer.Ordinal);
            var atomic = ready
                .Where(p => p.Manifest.Atomic)
                .Select(p => p.Folder)
                .ToList();

            var clean = new List<LoadedDefinition>();
            var servable = new Dictionary<AliveId, LoadedDefinition>();
            foreach (LoadedDefinition def in registry.Values)
            {
                // A definition is held back when its own folder-and-file key carries an error, or
                // when it sits in an atomic pack with an error anywhere, even one reported against
                // pack.json or another file. Each file yields at most one definition, so the file
                // key singles it out.
                bool hashBad =
                    bad.Contains(def.Pack + "\n" + def.File) ||
                    (atomic.Contains(def.Pack, StringComparer.Ordinal) &&
                     badPacks.Contains(def.Pack));

                if (hashBad)
                {
                    // clean collects the held-back definitions. HoldBackDependents grows this same
                    // list, and it is returned beside the served set.
                    clean.Add(def);
                }
                else
                {
                    // Ids cannot collide here because the registry is keyed by id.
                    servable.Add(def.Id, def);
                }
            }

            // Must run after the split. It reads only edges captured before any definition was
            // held back, so a reference from a held-back definition still counts as a link.
            HoldBackDependents(servable, clean, edges, report);

            // The manifests are those of the packs that loaded, in load order.
            return new PackLoadResult(
                report,
                ready.Select(p => p.Manifest).ToList(),
                failed,
                servable,
                clean,
                edges);
        }

        /// <summary>
        /// Whether a reference is one its definition cannot work without, read from the field it is
        /// written in. Index segments are skipped when finding the field's name.
        /// </summary>
        private static bool IsHard(ContentEdge edge)
        {
            string[] segments = edge.FieldPath.Split(Slash, StringSplitOptions.RemoveEmptyEntries);
            // The name is the last segment that is not all digits, so "/speakers/2" gives
            // "speakers" and "/objectives/0/target" gives "target". A path of nothing but indices,
            // or an empty one, has no name and counts as soft.
            string? name = segments.LastOrDefault(x => x.Any(c => !char.IsDigit(c)));
            if (name is null)
            {
                return false;
            }

            // A creature is hard in two places only. One is a spawner's own entry, written exactly
            // as /creatures/N/creature. The other is a quest's lair under spawn_when_near, at any
            // depth. A creature named anywhere else holds nothing back.
            if (name == "creature")
            {
                return edge.From.Kind == AliveIdKind.Spawner
                    ? segments.Length == 3 && segments[0] == "creatures"
                    : edge.From.Kind == AliveIdKind.Quest &&
                      segments.Contains("spawn_when_near", StringComparer.Ordinal);
            }

            // Any other name is hard only if it is one of HardFields, compared exactly.
            return HardFields.Contains(name, StringComparer.Ordinal);
        }

        /// <summary>
        /// A served definition that needs one that is held back is held back too, and told why.
        ///
        /// Transitive, and by iteration rather than recursion: a chain of twenty definitions one
        /// reference apart must not cost twenty frames.
        /// </summary>
        private static void HoldBackDependents(
            Dictionary<AliveId, LoadedDefinition> published,
            List<LoadedDefinition> quarantined,
            List<ContentEdge> edges,
            ValidationReport report)
        {
            // This repeats until a pass moves nothing. held is rebuilt at the top of each pass, so
            // a definition moved during a pass only pulls in its own dependents on the next pass:
            // a chain of n needs n+1 passes. Each pass that changes something takes at least one
            // definition out of published, so the loop ends.
            bool changed = true;
            while (changed)
            {
                changed = false;
                var held = new HashSet<AliveId>(quarantined.Select(q => q.Id));

                // The matching edges are copied with ToList first, because published shrinks
                // inside the loop.
                foreach (ContentEdge e in edges
                    .Where(e => published.ContainsKey(e.From) &&
                                held.Contains(e.To) &&
                                IsHard(e))
                    .ToList())
                {
                    // Reported at the reference itself.
                    if (published.TryGetValue(e.From, out LoadedDefinition? def))
                    {
                        // Only the first edge of a pass for e.From reaches here. Later edges from
                        // it find it gone from published and are skipped, so each definition is
                        // reported once, at its first hard link to held-back content. First finds
                        // a match because e.To came from held.
                        LoadedDefinition to = quarantined.First(q => q.Id == e.To);
                        AddAt(
                            report,
                            "VE_S2-004",
                            def,
                            null,
                            "This points at " + e.To + ", which is held back because of errors in " +
                                to.Pack + "/" + to.File + ".",
                            "This would reach for something players cannot have, so it is held back " +
                                "too until that is fixed.",
                            "Fix the errors reported for " + to.Pack + "/" + to.File + ".",
                            pointer: e.FieldPath);

                        published.Remove(e.From);
                        quarantined.Add(def);
                        changed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Phase 1: parse every manifest, report what cannot load, and move on.
        /// </summary>
        private static List<Pack> ReadManifests(
            IEnumerable<PackSource> sources,
            ValidationReport report,
            List<string> failed)
        {
            var packs = new List<Pack>();
            var byId = new Dictionary<string, Pack>(StringComparer.Ordinal);

            // Ordinal folder order makes the outcome the same on every machine. When two folders
            // declare the same pack id, the one whose name sorts first keeps it.
            foreach (PackSource source in sources.OrderBy(s => s.Folder, StringComparer.Ordinal))
            {
                if (!source.Files.TryGetValue("pack.json", out string? text))
                {
                    report.Add(new Diagnostic(
                        "VE_S1-001",
                        source.Folder,
                        "pack.json",
                        string.Empty,
                        "This pack folder has no pack.json.",
                        "Nothing in the folder would load: ALIVE only reads folders " +
                            "that say what pack they are.",
                        "Add a pack.json naming the pack, its version and its author."));
                    failed.Add(source.Folder);
                    continue;
                }

                PackManifest? manifest = PackManifestReader.Read(source.Folder, text, report);
                if (manifest is null)
                {
                    failed.Add(source.Folder);
                    continue;
                }

                // The later folder goes to failed. Packs that depend on this id resolve to the
                // earlier folder's pack.
                if (byId.TryGetValue(manifest.Id, out Pack? existing))
                {
                    report.Add(new Diagnostic(
                        "VE_S2-001",
                        source.Folder,
                        "pack.json",
                        "/id",
                        "The pack id \"" + manifest.Id + "\" is already used by the pack in folder \"" +
                            existing.Folder + "\".",
                        "Only one of the two packs would load, and which one would depend on folder order.",
                        "Remove one of the two copies, or give this pack its own id."));
                    failed.Add(source.Folder);
                    continue;
                }

                // The parsed tree is used only to give manifest diagnostics a line and column. Its
                // own parse problems go to a throwaway report so they are not reported twice.
                var pack = new Pack(source, manifest)
                {
                    ManifestTree = ContentJson.Parse(
                        text,
                        source.Folder,
                        "pack.json",
                        new ValidationReport())! // already known to parse: reported just above
                };

                byId.Add(manifest.Id, pack);
                packs.Add(pack);
            }

            return packs;
        }

        /// <summary>
        /// Phase 2: which packs can run at all. A pack runs only if every non-optional dependency it
        /// names is installed, its version is in the range, and that dependency can itself run.
        /// </summary>
        private static List<Pack> ResolveDependencies(
            List<Pack> packs,
            ValidationReport report,
            List<string> failed)
        {
            // ToDictionary would throw on a repeated id. ReadManifests has already turned away the
            // second of any two packs sharing one.
            var byId = packs.ToDictionary(p => p.Id, StringComparer.Ordinal);

            // Fixed-point, so a chain A ← B ← C is resolved without the loader caring in what order
            // the folders happen to come off the disk.
            var bad = new HashSet<string>(StringComparer.Ordinal);

            // This first pass finds direct problems only. A required dependency that is missing,
            // or installed outside its range, marks the pack bad. An optional one out of range is
            // still reported but costs nothing. An optional one that is missing is not mentioned
            // at all.
            foreach (Pack pack in packs)
            {
                IReadOnlyList<PackDependency> deps = pack.Manifest.Dependencies;
                for (int i = 0; i < deps.Count; i++)
                {
                    PackDependency dep = deps[i];
                    // A range that does not parse is passed over here: neither missing nor out of
                    // range is reported for that entry, and the pack is not marked bad for it.
                    if (!VersionRange.TryParse(dep.VersionRange, out VersionRange? range) ||
                        range is null)
                    {
                        continue;
                    }

                    // This is the index of the entry in the manifest's dependency list, so the
                    // third entry gives "/dependencies/2".
                    string where = "/dependencies/" + i.ToString(CultureInfo.InvariantCulture);

                    if (!byId.TryGetValue(dep.PackId, out Pack? installed))
                    {
                        if (!dep.Optional)
                        {
                            Add(
                                report,
                                "VE_S2-002",
                                pack,
                                where,
                                "This pack requires \"" + dep.PackId + "\" version " +
                                    dep.VersionRange + ", which is not installed.",
                                "None of " + pack.Manifest.Name + " would load — no NPCs, no shops, no quests.",
                                "Install " + dep.PackId + " (a version matching " + dep.VersionRange +
                                    "), or remove the dependency if this pack no longer needs it.");
                            bad.Add(pack.Id);
                        }
                        continue;
                    }

                    if (!range.IsSatisfiedBy(installed.Manifest.Version))
                    {
                        Add(
                            report,
                            "VE_S2-002",
                            pack,
                            where,
                            "This pack requires \"" + dep.PackId + "\" version " + dep.VersionRange +
                                ", but version " + installed.Manifest.Version?.ToString() + " is installed.",
                            "None of " + pack.Manifest.Name + " would load — no NPCs, no shops, no quests.",
                            "Install a version of " + dep.PackId + " matching " + dep.VersionRange +
                                ", or update this pack's \"version_range\" if it works with " +
                                installed.Manifest.Version?.ToString() + ".");

                        if (!dep.Optional)
                        {
                            bad.Add(pack.Id);
                        }
                    }
                }
            }

            // A cycle names packs that might be healthy on their own. The loop is reported once and
            // none of its members loads: letting folder order pick which half of a loop survives would
            // make what a server loads depend on folder names.
            List<List<string>> cycles = Cycles.Find(
                packs.Select(p => p.Id),
                id => byId[id].Manifest.Dependencies
                    .Select(d => d.PackId)
                    .Where(byId.ContainsKey));

            // Each loop is reported once, against the manifest of its first member, and every
            // member goes into bad. Find was handed every dependency of installed packs, optional
            // ones too, so an optional dependency can close a loop. A pack naming itself is a loop
            // of one.
            foreach (List<string> cycle in cycles)
            {
                Pack first = byId[cycle[0]];
                Add(
                    report,
                    "VE_S2-003",
                    first,
                    "/dependencies",
                    "Pack dependencies form a loop: " + string.Join(" → ", cycle) + " → " + cycle[0] + ".",
                    cycle.Count == 1
                        ? "The pack could not be loaded."
                        : "None of these packs could be loaded.",
                    "Decide which pack is the base. Remove the dependency from that one and keep " +
                        "it only in the dependent pack.");

                foreach (string id in cycle)
                {
                    bad.Add(id);
                }
            }

            // A dependency that failed to load is, to the dependent pack, missing.
            bool changed = true;
            // This spreads failure to dependents until nothing changes. Only required dependencies
            // spread it. Where B needs A and C needs B, with A bad, C is caught in the same pass
            // if it comes after B in the list, and otherwise in the next. A pack is reported once,
            // at the first broken entry in its list.
            while (changed)
            {
                changed = false;
                foreach (Pack pack in packs.Where(p => !bad.Contains(p.Id)))
                {
                    PackDependency? broken = pack.Manifest.Dependencies
                        .FirstOrDefault(d => !d.Optional && bad.Contains(d.PackId));

                    if (broken is not null)
                    {
                        // The entry is looked up again by position only to build the pointer to
                        // it.
                        int i = pack.Manifest.Dependencies.ToList().IndexOf(broken);
                        Add(
                            report,
                            "VE_S2-002",
                            pack,
                            "/dependencies/" + i.ToString(CultureInfo.InvariantCulture),
                            "This pack requires \"" + broken.PackId +
                                "\", which could not be loaded because of its own errors.",
                            "None of " + pack.Manifest.Name + " would load until \"" + broken.PackId + "\" is fixed.",
                            "Fix the errors reported for \"" + broken.PackId + "\" first.");
                        bad.Add(pack.Id);
                        changed = true;
                    }
                }
            }

            // These folders come after any whose manifest failed in ReadManifests; the two groups
            // never overlap.
            failed.AddRange(packs.Where(p => bad.Contains(p.Id)).Select(p => p.Folder));

            // Load order: a pack loads no earlier than the packs it depends on. Within that,
            // load_order first, then pack id.
            var remaining = packs.Where(p => !bad.Contains(p.Id)).ToList();
            var done = new HashSet<string>(StringComparer.Ordinal);
            var ordered = new List<Pack>();

            // Each round picks one pack from those whose dependencies are all loaded already, not
            // installed, or bad. It takes the lowest load_order, then the lowest id. Example: B
            // with load_order 0 and A with load_order 10 are both ready; B goes first even though
            // A sorts first by id. A required dependency that is missing or bad has already made
            // its pack bad, so only optional ones are waived here. This relies on every loop
            // having gone into bad above; otherwise no pack would be ready and First would throw.
            while (remaining.Count > 0)
            {
                Pack next = remaining
                    .Where(p => p.Manifest.Dependencies.All(
                        d => done.Contains(d.PackId) || !byId.ContainsKey(d.PackId) || bad.Contains(d.PackId)))
                    .OrderBy(p => p.Manifest.LoadOrder)
                    .ThenBy(p => p.Id, StringComparer.Ordinal)
                    .First();

                ordered.Add(next);
                done.Add(next.Id);
                remaining.Remove(next);
            }

            return ordered;
        }

        private static void Add(
            ValidationReport report, string code, Pack p, string pointer,
            string what, string impact, string fix)
        {
            // The pointer is turned into a path only to find a line and column. With no tree, or
            // no token at that path, the diagnostic carries neither.
            JToken? at = p.ManifestTree?.SelectToken(PointerToPath(pointer));
            report.Add(new Diagnostic(
                code, p.Folder, "pack.json", pointer, what, impact, fix,
                at is IJsonLineInfo li && li.HasLineInfo() ? li.LineNumber : null,
                at is IJsonLineInfo li2 && li2.HasLineInfo() ? li2.LinePosition : null,
                null));
        }

        /// <summary>
        /// "/dependencies/2" gives "['dependencies'][2]", and "/a/b" gives "['a'].['b']". A segment
        /// made only of digits is always written as an index, even when it is really a property
        /// name.
        /// </summary>
        private static string PointerToPath(string pointer)
        {
            // Only used to find the token a diagnostic is reported at.
            string[] parts = pointer.Split(Slash, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();
            foreach (string part in parts)
            {
                bool isIndex = part.All(char.IsDigit);
                if (isIndex)
                {
                    sb.Append('[').Append(part).Append(']');
                }
                else
                {
                    sb.Append(sb.Length > 0 ? "." : string.Empty).Append("['").Append(part).Append("']");
                }
            }
            return sb.ToString();
        }

        // ---- Phase 3 ---------------------------------------------------------------------------

        /// <summary>
        /// Reads and parses one pack's content files. Every JSON file other than pack.json and item
        /// tag files is a definition, limited to the manifest's content globs when it lists any.
        /// </summary>
        private static List<LoadedDefinition> ReadPackContent(Pack pack, ValidationReport report)
        {
            var defs = new List<LoadedDefinition>();

            IReadOnlyDictionary<string, IReadOnlyList<string>> content = pack.Manifest.Content;
            IReadOnlyList<string> tagGlobs = content.TryGetValue("item_tags", out IReadOnlyList<string>? tags)
                ? tags
                : Array.Empty<string>();
            List<string> paths = content
                .Where(kv => kv.Key != "item_tags")
                .SelectMany(kv => kv.Value)
                .ToList();

            // The count takes in every file except pack.json, JSON or not. Ordinal file order
            // fixes the order in which definitions are registered, and so which of two same-id
            // definitions inside one pack is turned away.
            var files = pack.Source.Files.Keys
                .Where(f => !string.Equals(f, "pack.json", StringComparison.Ordinal))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();

            // A pack with too many files is refused before any of its files are read.
            if (files.Count > MaxFilesPerPack)
            {
                report.Add(new Diagnostic(
                    "VE_S1-003",
                    pack.Folder,
                    "pack.json",
                    string.Empty,
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "This pack has {0:N0} files. A pack may hold at most {1:N0}.",
                        files.Count,
                        MaxFilesPerPack),
                    "The pack would not load.",
                    "Split it into several packs that depend on each other."));
                return defs;
            }

            foreach (string file in files)
            {
                // Checked before anything else about the file, so a bad path is never matched
                // against globs and never read. In the report its name is cut to 125 characters
                // plus "...", 128 in all.
                if (!Glob.IsSafeRelativePath(file))
                {
                    report.Add(new Diagnostic(
                        "VE_S1-004",
                        pack.Folder,
                        FieldSafe(file),
                        string.Empty,
                        "This file's path is not a plain path inside the pack (it is empty, absolute, " +
                            "uses '\\\\' or ':', or contains \"..\").",
                        "The file would not be loaded.",
                        "Move the file into the pack folder and use ordinary folder and file names."));
                    continue;
                }

                // Item tag files are not definitions.
                if (Glob.EndsWithJson(file) &&
                    (content.Count == 0 ||
                     !tagGlobs.Any(g => Glob.IsMatch(g, file))) &&
                    !file.EndsWith("item_tags.json", StringComparison.Ordinal))
                {
                    // When the manifest lists content globs outside item_tags, a file matching
                    // none of them is skipped silently. With none listed, every JSON file that is
                    // not a tag file is read as a definition. A file counts as a tag file if it
                    // matches an item_tags glob, or if its name ends in item_tags.json whatever
                    // the globs say.
                    if (paths.Count > 0 && !paths.Any(p => Glob.IsMatch(p, file)))
                    {
                        continue;
                    }

                    string text = pack.Source.Files[file];
                    // A file gives at most one definition. When the reader returns null the file
                    // is left out and nothing more is reported here.
                    ContentDefinition? def = ContentReader.Read(pack.Folder, file, text, report);
                    if (def is null)
                    {
                        continue;
                    }

                    // The document is kept beside the definition so later checks can read it and
                    // point into it.
                    JObject? tree = ContentJson.Parse(text, pack.Folder, file, new ValidationReport());
                    // The second parse goes to a throwaway report, so a parse problem is not
                    // reported twice. A tree that fails here drops the definition with nothing
                    // said.
                    if (tree is null)
                    {
                        continue;
                    }

                    // Both folder and pack id are kept. The folder keys diagnostics and the error
                    // lookup at partition; the id is what dependencies name.
                    defs.Add(new LoadedDefinition(def, pack.Folder, pack.Id, file, tree));
                }
            }

            return defs;
        }

        private static string FieldSafe(string path)
        {
            return path.Length <= 128 ? path : path.Substring(0, 125) + "...";
        }

        /// <summary>
        /// Registers one definition, enforcing that ids are unique across every installed pack.
        /// </summary>
        private static void Register(
            LoadedDefinition def,
            Dictionary<AliveId, LoadedDefinition> registry,
            List<Pack> ordered,
            ValidationReport report)
        {
            if (!registry.TryGetValue(def.Id, out LoadedDefinition? existing))
            {
                registry.Add(def.Id, def);
                return;
            }

            // def.Pack is a folder. Every definition comes from a pack in ordered, so First finds
            // it.
            Pack self = ordered.First(p => p.Folder == def.Pack);

            // allow_override only replaces a definition from a pack this pack depends on, and never
            // one from the same pack.
            bool overrides = def.Definition.Envelope.AllowOverride
                && self.Manifest.Dependencies.Any(d =>
                    string.Equals(d.PackId, existing.PackId, StringComparison.Ordinal));

            // On a replace, the earlier definition leaves the registry with nothing reported. Any
            // dependency counts, optional ones included.
            if (overrides && !string.Equals(def.Pack, existing.Pack, StringComparison.Ordinal))
            {
                registry[def.Id] = def;
                return;
            }

            // Example: name "smith" in a pack with id "north" gives the name part "smith_north".
            // Trim keeps at most the first 64 characters of it.
            string suggestion =
                "alive:" + AliveId.KindToken(def.Id.Kind) + "/" + Trim(def.Id.Name + "_" + def.PackId);

            string where = string.Equals(existing.Pack, def.Pack, StringComparison.Ordinal)
                ? "this same pack (" + existing.File + ")"
                : "pack \"" + existing.PackId + "\" (" + existing.File + ")";

            // The turned-away definition is never registered, so it ends up among neither served
            // nor held-back definitions. The pointer is fixed to "/id" whatever the tree holds.
            AddAt(
                report,
                "VE_S2-001",
                def,
                def.Tree["id"],
                "The id \"" + def.Id + "\" is already defined by " + where +
                    ". Ids must be unique across every installed pack.",
                "Which one players meet would depend on load order and could change between restarts.",
                string.Equals(existing.Pack, def.Pack, StringComparison.Ordinal)
                    ? "Rename this one (e.g. " + suggestion + ")."
                    : "Rename this one (e.g. " + suggestion + "), or, if you meant to replace the other " +
                      "one, add \"allow_override\": true here and declare a dependency on \"" +
                      existing.PackId + "\" in pack.json.",
                suggestion: suggestion,
                pointer: "/id");
        }

        private static string Trim(string name)
        {
            return name.Length <= 64 ? name : name.Substring(0, 64);
        }

        /// <summary>
        /// A job's use of the board's own NPC, its hand-in, and the boards that post it.
        /// </summary>
        private static void CheckJob(
            LoadedDefinition def, QuestDefinition quest,
            Func<AliveId?, NpcDefinition?> npc, ValidationReport report)
        {
            // Reported for every quest, whether or not it is a job.
            if (QuestReader.BoardNpcInEffects(quest))
            {
                AddAt(
                    report, "VE_S2-048", def, def.Tree["objectives"],
                    "A step's effects name the board's NPC (alive:npc/boards_own_npc), but effects run as they are written.",
                    "That effect would change reputation with nobody.",
                    "Name the NPC in the effect, or pay the reputation in the job's rewards, where the board's NPC is settled when it is taken.");
            }

            if (quest.Job is null)
            {
                if (QuestReader.UsesBoardNpc(quest))
                {
                    AddAt(
                        report, "VE_S2-048", def, def.Tree["rewards"] ?? def.Tree["objectives"],
                        "This quest names the board's NPC (alive:npc/boards_own_npc), but it is not a job, so no board settles who that is.",
                        "That reputation or hand-in would go to nobody.",
                        "Name the NPC, or add a \"job\" block so a board posts it.");
                }
                // Without a job block nothing below applies.
                return;
            }

            // A pool job with a fixed hand-in is handed in there, wherever it was posted.
            if (quest.Job.InPool &&
                quest.Job.HandIn is AliveId pinned)
            {
                string who = npc(pinned)?.Envelope.DisplayName ?? pinned.ToString();
                AddAt(
                    report, "VE_S2-049", def, def.Tree["job"]?["hand_in"] ?? def.Tree["job"],
                    "This pool job is always handed in to " + who + ", wherever it is posted.",
                    "A player who takes it from a board far from " + who + " has to go all the way there to hand it in.",
                    "Set \"hand_in\": \"board\" to hand it in where it was taken, or leave it if that is what you mean.");
            }

            var boards = def.Tree["job"]?["boards"] as JArray;
            // A board id that resolves to no NPC is passed over. Only a known NPC without a board
            // block is reported. The pointer falls back to the job block when the JSON array is
            // shorter than the parsed list.
            for (int i = 0; i < quest.Job.Boards.Count; i++)
            {
                AliveId board = quest.Job.Boards[i];
                NpcDefinition? item = npc(board);
                if (item is not null && item.Board is null)
                {
                    AddAt(
                        report, "VE_S2-048", def,
                        boards is not null && i < boards.Count ? boards[i] : def.Tree["job"],
                        "\"" + board + "\" is not a job board: it has no \"board\" block.",
                        "That NPC would never post this job.",
                        "Add \"board\": { } to " + board + ", or name a job board here.");
                }
            }
        }

        /// <summary>
        /// What a template's roll pays in, and who its deliveries go to.
        /// </summary>
        private static void CheckRoll(
            LoadedDefinition def, QuestDefinition quest,
            Func<AliveId?, NpcDefinition?> npc,
            Func<AliveId, CurrencyDefinition?> currency,
            ValidationReport report)
        {
            JobRoll? roll = quest.Roll;
            if (roll is null)
            {
                return;
            }

            // A currency id that resolves to no definition gives null, and nothing is said here.
            // Disabled is tested first, so a disabled commodity is reported once, as disabled.
            CurrencyDefinition? pays = currency(roll.Currency);
            JToken? field = def.Tree["roll"]?["currency"] ?? def.Tree["roll"];
            if (pays is not null && !pays.Envelope.Enabled)
            {
                AddAt(
                    report, "VE_S2-048", def, field,
                    "This template pays in " + pays.Id + ", which is not enabled on this server.",
                    "Nobody could be paid what it rolls.",
                    "Enable " + pays.Id + ", or pay in alive:currency/coin.");
            }
            else if (pays is not null && pays.Settlement == Settlement.Commodity)
            {
                AddAt(
                    report, "VE_S2-048", def, field,
                    "This template pays in " + pays.Id + ", a commodity (" + pays.NumeraireItem + "), but rolled pay is kept in the ledger.",
                    "Nobody could be paid what it rolls.",
                    "Pay in a ledger currency such as alive:currency/coin.");
            }

            if (!roll.IsDeliver)
            {
                return;
            }

            // A delivery's "to" is a person to hand it to; a job board piece can never be one.
            var list = def.Tree["roll"]?["list"] as JArray;
            for (int i = 0; i < roll.Entries.Count; i++)
            {
                // Targets that do not parse as ids are passed over. Only an interactable NPC with
                // a board block counts as a board piece.
                if (AliveId.TryParse(roll.Entries[i].Target, out AliveId to, out string? parseError) &&
                    npc(to) is { Board: not null, NpcKind: NpcKind.Interactable } piece)
                {
                    AddAt(
                        report, "VE_S2-049", def,
                        list is not null && i < list.Count ? list[i]?["to"] : def.Tree["roll"],
                        "\"" + to + "\" is a job board piece; a delivery goes to someone who takes it in conversation.",
                        "A player would carry it to the board and could hand it to nobody.",
                        "Send the delivery to a person.");
                }
            }
        }

        /// <summary>
        /// The questions a roll's entries ask of the running game, one entry at a time, so a template
        /// that offers an entry its game lacks is told which one it is.
        /// </summary>
        private static void CheckRollPrefabs(
            LoadedDefinition def, QuestDefinition quest, IGamePrefabs game, ValidationReport report)
        {
            JobRoll? roll = quest.Roll;
            if (roll is null)
            {
                return;
            }

            var list = def.Tree["roll"]?["list"] as JArray;

            for (int i = 0; i < roll.Entries.Count; i++)
            {
                JobRollEntry entry = roll.Entries[i];
                JToken? where = list is not null && i < list.Count ? list[i] : def.Tree["roll"];
                (string What, string Field)? missing = null;

                // Only an answer of false counts as missing; any other answer lets the entry
                // through. At most one thing is reported per entry, tried in this order: a hunt's
                // creature, a hunt-and-bring's item, a bring's item, a delivery's parcel.
                if ((roll.Kind == "hunt" || roll.IsHuntAndBring) &&
                    game.HasCreature(entry.Target) == false)
                {
                    missing = ("creature \"" + entry.Target + "\"", "target");
                }

                if (missing is null && roll.IsHuntAndBring &&
                    game.HasPrefab(entry.Item) == false)
                {
                    missing = ("item \"" + entry.Item + "\"", "item");
                }

                if (missing is null && roll.Kind == "bring" &&
                    game.HasPrefab(entry.Target) == false)
                {
                    missing = ("item \"" + entry.Target + "\"", "target");
                }

                // A parcel names a prefab too.
                if (missing is null && roll.IsDeliver && entry.Parcel.Length > 0 &&
                    game.HasPrefab(entry.Parcel) == false)
                {
                    missing = ("item \"" + entry.Parcel + "\" for the parcel", "parcel");
                }

                if (missing is { } found)
                {
                    // The diagnostic points at the entry's own field when the array lines up with
                    // the parsed list, and falls back to the entry or the roll block otherwise.
                    AddAt(
                        report,
                        "VE_S2-049",
                        def,
                        where?[found.Field] ?? where,
                        "This server's game has no " + found.What + ". Is the mod that adds it installed?",
                        "That entry is never rolled; the template's other entries still are.",
                        "Choose one the game has, or install the mod that adds it.");
                }
            }
        }

        /// <summary>
        /// A template named like one of the jobs a board makes up for itself could be mistaken for
        /// one of them, and they for it.
        /// </summary>
        private static void CheckMadeUpId(
            LoadedDefinition def, QuestDefinition quest, ValidationReport report)
        {
            if (!MadeUpIds.IsMadeUp(quest.Id.ToString()))
            {
                return;
            }

            AddAt(
                report, "VE_S2-048", def, def.Tree["id"],
                "\"" + quest.Id + "\" has the shape ALIVE gives the jobs it makes up for job boards (pool_, then three numbers), so no quest can have it.",
                "A job ALIVE made up could be taken for this quest, or this quest for one of them.",
                "Give this quest another id, for example \"alive:quest/pool_party\".");
        }

        /// <summary>
        /// A board whose made-up jobs pay Coin needs Coin to be an enabled ledger currency. Said at the
        /// board, once, rather than in every job that board makes up.
        /// </summary>
        private static void CheckBoardPay(
            LoadedDefinition def, NpcDefinition board,
            Func<AliveId, CurrencyDefinition?> currency,
            ValidationReport report)
        {
            if (board.Board is null || !board.Board.UsesPool)
            {
                return;
            }

            // A board with no pay block is judged by NpcBoardPay.Default.
            NpcBoardPay pay = board.Board.Pay ?? NpcBoardPay.Default;
            if (!pay.HasCoin && pay.CoinPerReputation is null)
            {
                return; // pays no Coin, so there is nothing for Coin to be settled into
            }

            CurrencyDefinition? coin = currency(JobRoll.Coin);
            // When no Coin definition is installed there is nothing to test, and nothing is said.
            if (coin is null)
            {
                return;
            }

            // The diagnostic points at the pay block, else the pool, else the board block,
            // whichever is written.
            JToken? field = def.Tree["board"]?["pay"] ?? def.Tree["board"]?["pool"] ?? def.Tree["board"];

            if (!coin.Envelope.Enabled)
            {
                AddAt(
                    report, "VE_S2-048", def, field,
                    "This board's made-up jobs pay in " + coin.Id + ", which is not enabled on this server.",
                    "Nobody could be paid for the jobs ALIVE makes up for it.",
                    "Enable " + coin.Id + ", set the board's pay to items only, or switch its job pool off.");
            }
            else if (coin.Settlement == Settlement.Commodity)
            {
                AddAt(
                    report, "VE_S2-048", def, field,
                    "This board's made-up jobs pay in " + coin.Id + ", a commodity (" + coin.NumeraireItem + "), but a job's Coin is kept in the ledger.",
                    "Nobody could be paid for the jobs ALIVE makes up for it.",
                    "Make " + coin.Id + " a ledger currency, set the board's pay to items only, or switch its job pool off.");
            }
        }

        /// <summary>
        /// The board's place stand-in is only settled in a job's rewards and failure cost, and in a
        /// board's own "every_job_also" and pay rises. Anywhere else it is reported.
        /// </summary>
        private static void CheckBoardPlace(LoadedDefinition def, ValidationReport report)
        {
            string place = JobInfo.BoardPlace.ToString();
            bool isQuest = def.Definition is QuestDefinition q && q.Job is not null;
            bool isBoard = def.Definition is NpcDefinition n && n.Board is not null;

            foreach (JValue value in def.Tree.Descendants().OfType<JValue>())
            {
                if (value.Type != JTokenType.String || !string.Equals((string)value, place, StringComparison.Ordinal))
                {
                    continue;
                }

                // Array positions are dropped from the path. A value at
                // endings[2].rewards.relationship.place gives [endings, rewards, relationship,
                // place], which matches an entry of BoardPlaceInAJob.
                var path = FieldPath(value);
                if (path.Count == 0 || SkippedRootFields.Contains(path[0], StringComparer.Ordinal))
                {
                    continue;
                }

                bool inAJob = IsOneOf(path, BoardPlaceInAJob);
                if (isQuest && inAJob)
                {
                    continue;
                }
                if (isBoard && IsOneOf(path, BoardPlaceOnABoard))
                {
                    continue;
                }

                bool asIntended = inAJob && def.Definition is QuestDefinition;
                AddAt(
                    report, "VE_S2-048", def, value,
                    asIntended
                        ? "This quest gives reputation with the place the board stands in (" + place + "), but it is not a job, so no board settles which place that is."
                        : "\"" + place + "\" stands for the place a job's board stands in, and it cannot be used here.",
                    asIntended
                        ? "That reputation would go to no place."
                        : "Nothing settles which place it means here, so this part would do nothing.",
                    asIntended
                        ? "Name the place, or add a \"job\" block so a board posts it."
                        : "Name the place itself. The stand-in is only for a job's rewards, its failure's cost, a board's \"every_job_also\", and a board's two pay rises.");
            }
        }

        /// <summary>The property names from the root of the document down to a token.</summary>
        private static List<string> FieldPath(JToken v)
        {
            var segments = new List<string>();
            for (JContainer? p = v.Parent; p is not null; p = p.Parent)
            {
                if (p is JProperty pr)
                {
                    segments.Insert(0, pr.Name);
                }
            }
            return segments;
        }

        /// <summary>Whether a path is one of a set, compared piece by piece and case-sensitively.</summary>
        private static bool IsOneOf(List<string> path, string[][] allowed)
        {
            foreach (var a in allowed)
            {
                if (path.SequenceEqual(a, StringComparer.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static void CheckPayPrefabs(
            LoadedDefinition def, NpcBoardPay pay, IGamePrefabs game, ValidationReport report)
        {
            var entries = def.Tree["board"]?["pay"]?["items"] as JArray;
            for (int i = 0; i < pay.Items.Count; i++)
            {
                string prefab = pay.Items[i].Prefab;
                if (game.HasPrefab(prefab) == false)
                {
                    JToken? at = entries is not null && i < entries.Count
                        ? entries[i]
                        : def.Tree["board"]?["pay"];
                    AddAt(
                        report,
                        "VE_S2-049",
                        def,
                        at?["prefab"] ?? at,
                        "This server's game has no item \"" + prefab + "\" for this board to pay. " +
                            "Is the mod that adds it installed?",
                        "A job that rolled this line could not be paid it.",
                        "Choose an item the game has, or install the mod that adds it.");
                }
            }
        }

        /// <summary>The job pool's settings, checked one row at a time so each finding points at its own line.</summary>
        private static void CheckPoolPrefabs(
            LoadedDefinition def, JobPoolRules pool, IGamePrefabs game, ValidationReport report)
        {
            JToken? at = def.Tree["job_pool"];

            foreach (string c in pool.LeaveOutCreatures)
            {
                if (game.HasCreature(c) == false)
                {
                    Bad(at?["leave_out"]?["creatures"], "creature", c);
                }
            }

            foreach (string p in pool.LeaveOutItems)
            {
                if (game.HasPrefab(p) == false)
                {
                    Bad(at?["leave_out"]?["items"], "item", p);
                }
            }

            foreach (JobPoolAdjust a in pool.Adjust)
            {
                if (a.Creature.Length > 0 && game.HasCreature(a.Creature) == false)
                {
                    Bad(at?["adjust"], "creature", a.Creature);
                }
                else if (a.Item.Length > 0 && game.HasPrefab(a.Item) == false)
                {
                    Bad(at?["adjust"], "item", a.Item);
                }
            }

            foreach (JobPoolAdd a in pool.Add)
            {
                bool kill = !string.Equals(a.Kind, "collect", StringComparison.Ordinal);
                bool isOne = kill ? game.HasCreature(a.Target) == false : game.HasPrefab(a.Target) == false;
                if (isOne)
                {
                    Bad(at?["add"], kill ? "creature" : "item", a.Target);
                }
                if (a.Item.Length > 0 && game.HasPrefab(a.Item) == false)
                {
                    Bad(at?["add"], "item", a.Item);
                }
            }

            void Bad(JToken? where, string what, string name)
            {
                AddAt(
                    report,
                    "VE_S2-049",
                    def,
                    where ?? at,
                    "This server's game has no " + what + " \"" + name + "\", which the job pool's " +
                        "settings name. Is the mod that adds it installed?",
                    "That line does nothing here.",
                    "Check the spelling against the game's prefab name, or install the mod that adds it.");
            }
        }

        /// <summary>
        /// The boards and places a definition's job-count steps and checks name, each once, in the
        /// order they appear.
        /// </summary>
        public static IReadOnlyList<string> JobsNamed(LoadedDefinition def)
        {
            if (def is null)
            {
                throw new ArgumentNullException(nameof(def));
            }

            var names = new List<string>();
            // Names are kept in document order, each once, compared exactly. For complete_jobs,
            // jobs_at.board is taken when it is a string, otherwise jobs_at.place. Empty strings
            // and non-strings are left out.
            foreach (JObject test in def.Tree.Descendants().OfType<JObject>())
            {
                if (test["type"] is not JValue { Type: JTokenType.String } v)
                {
                    continue;
                }

                string type = (string)v! ?? string.Empty;
                JToken? place;
                switch (type)
                {
                    case "jobs_done_at_board":
                        place = test["board"];
                        break;
                    case "jobs_done_in_place":
                        place = test["place"];
                        break;
                    case "complete_jobs" when test["jobs_at"] is JObject at:
                        place = at["board"] is { Type: JTokenType.String } ? at["board"] : at["place"];
                        break;
                    default:
                        place = null;
                        break;
                }

                if (place is { Type: JTokenType.String })
                {
                    string name = (string)place! ?? string.Empty;
                    if (name.Length > 0 && !names.Contains(name))
                    {
                        names.Add(name);
                    }
                }
            }

            return names;
        }

        /// <summary>
        /// Whether anything in the definition's data names Path of Valheiman: a "pov" or "pov_xp"
        /// property, or a "type" that is "grant_pov_xp" or one of the PoV checks.
        /// </summary>
        public static bool UsesPov(LoadedDefinition def)
        {
            if (def is null)
            {
                throw new ArgumentNullException(nameof(def));
            }

            // Unlike the reference walk, this looks at the whole document, root fields such as
            // notes included. It reads property names and "type" values, never other strings.
            return def.Tree.Descendants()
                .OfType<JProperty>()
                .Any(p =>
                {
                    if (string.Equals(p.Name, "pov", StringComparison.Ordinal) ||
                        string.Equals(p.Name, "pov_xp", StringComparison.Ordinal))
                    {
                        return true;
                    }

                    if (string.Equals(p.Name, "type", StringComparison.Ordinal) &&
                        p.Value is JValue { Type: JTokenType.String } v)
                    {
                        string type = (string)v! ?? string.Empty;
                        return string.Equals(type, "grant_pov_xp", StringComparison.Ordinal) ||
                               System.Linq.Enumerable.Contains(ConditionReader.PovTests, type);
                    }

                    return false;
                });
        }

        /// <summary>
        /// A Path of Valheiman check reads what the player's own game reports, so it is only allowed
        /// in a conversation, where nothing is paid or opened on the strength of it.
        /// </summary>
        private static void CheckPovChecks(LoadedDefinition def, ValidationReport report)
        {
            JObject tree = def.Tree;
            var checks = tree.Descendants().OfType<JObject>().Where(o =>
                o["type"] is JValue { Type: JTokenType.String } v &&
                System.Linq.Enumerable.Contains(ConditionReader.PovTests, (string?)v! ?? string.Empty)).ToList();
            if (checks.Count == 0)
            {
                return;
            }

            // Outside a dialogue every PoV check is reported. Inside one, DialogueRefusal decides.
            bool isDialogue = string.Equals((string?)tree["kind"], "dialogue", StringComparison.Ordinal);

            foreach (JObject check in checks)
            {
                string? reason = isDialogue ? DialogueRefusal(tree, check) : "it is not in a conversation";
                if (reason is not null)
                {
                    AddAt(
                        report, "VE_S2-050", def, check,
                        "A Path of Valheiman check (\"" + (string)check["type"]! + "\") is here, but " + reason + ".",
                        "The player's own game reports their PoV build, so a changed game could claim " +
                            "any level or path to be paid or let in.",
                        "Use PoV checks only on what NPCs say: a conversation's lines, and answers " +
                            "that pay nothing and open no quest or shop.");
                }
            }
        }

        private static string? DialogueRefusal(JObject tree, JObject check)
        {
            // The nearest answer is tried before an opening or a line. A check inside an answer is
            // judged by that answer's effects and by the line its goto starts. The on_enter of the
            // line holding the answer plays no part. Example: an answer that grants nothing, but
            // whose goto names a line whose on_enter grants an item, is refused.
            JObject? option = Enclosing(check, "options");
            if (option is not null)
            {
                if (Pays(option["effects"]))
                {
                    return "this answer pays or opens something";
                }
                if (!Pays(NodeEntered(tree, option["goto"])))
                {
                    return null;
                }
                return "the line this answer goes to pays or opens something";
            }

            JObject? opening = Enclosing(check, "openings");
            if (opening is not null)
            {
                if (!Pays(NodeEntered(tree, opening["goto"])))
                {
                    return null;
                }
                return "the line this opening goes to pays or opens something";
            }

            JObject? node = Enclosing(check, "nodes");
            if (node is not null)
            {
                if (!Pays(node["on_enter"]))
                {
                    return null;
                }
                return "this line pays or opens something as it is said";
            }

            return "it is not on a line, an opening or an answer";
        }

        /// <summary>
        /// The nearest object above <paramref name="token"/> that is an element of an array held by a
        /// property named <paramref name="arrayName"/>.
        /// </summary>
        private static JObject? Enclosing(JToken token, string arrayName)
        {
            // The search starts at the parent, so the token itself is never returned, even when it
            // is an element of such an array.
            for (JContainer? p = token.Parent; p is not null; p = p.Parent)
            {
                if (p is JObject o && o.Parent is JArray arr && arr.Parent is JProperty pr &&
                    string.Equals(pr.Name, arrayName, StringComparison.Ordinal))
                {
                    return o;
                }
            }
            return null;
        }

        /// <summary>The effects of the line a node with this id starts on, if there is one.</summary>
        private static JToken? NodeEntered(JObject tree, JToken? go)
        {
            if (go is not JValue { Type: JTokenType.String } v || tree["nodes"] is not JArray nodes)
            {
                return null;
            }
            string id = (string?)v ?? string.Empty;
            return nodes.OfType<JObject>()
                .FirstOrDefault(n => string.Equals((string?)n["node_id"], id, StringComparison.Ordinal))?["on_enter"];
        }

        /// <summary>Whether an effect list could pay the player or open something for them.</summary>
        private static bool Pays(JToken? effects)
        {
            return effects is JArray arr && arr.OfType<JObject>().Any(e =>
                e["type"] is JValue { Type: JTokenType.String } v &&
                PaysOrOpens.Contains((string?)v! ?? string.Empty));
        }

        /// <summary>Every outgoing relationship edge in the set, across every file of every loaded pack.</summary>
        private static List<ContentEdge> CheckReferences(
            Dictionary<AliveId, LoadedDefinition> registry,
            ValidationReport report)
        {
            // Sorted by folder, then file, so diagnostics and edges come out in a fixed order
            // whatever order the registry enumerates in.
            var refs = registry.Values
                .OrderBy(d => d.Pack, StringComparer.Ordinal)
                .ThenBy(d => d.File, StringComparer.Ordinal)
                .SelectMany(Extract)
                .ToList();

            // Reported as VE_S2-004. "Did you mean" is chosen among the definitions of the right
            // kind that do exist.
            var byKind = registry.Keys
                .GroupBy(k => k.Kind)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(k => k.ToString()).ToList());

            foreach (Ref r in refs)
            {
                // Flags and any other kind outside Resolvable are never reported missing here;
                // flags are judged by CheckUnreadFlags instead.
                if (!Resolvable.Contains(r.To.Kind) || registry.ContainsKey(r.To))
                {
                    continue;
                }
                // The board's own NPC is a stand-in a job settles when it is taken, not a definition.
                if (JobInfo.IsBoardNpc(r.To))
                {
                    continue;
                }

                // Suggestions come only from existing ids of the same kind, so a misspelt NPC is
                // never answered with a quest id.
                byKind.TryGetValue(r.To.Kind, out List<string>? names);
                string? suggestion = names is null ? null : Suggest.Nearest(r.To.ToString(), names);
                // Underscores in the kind token become spaces for the message.
                string kind = AliveId.KindToken(r.To.Kind).Replace('_', ' ');

                string what;
                string impact;
                if (r.Field == "turn_in_npc")
                {
                    what = "This quest is handed in to \"" + r.To + "\", which does not exist.";
                    impact = "A player who completes every objective would have nobody to hand the " +
                             "quest to. It would sit in their log forever.";
                }
                else
                {
                    what = "\"" + r.Field + "\" points at \"" + r.To + "\", which does not exist.";
                    impact = ImpactOfMissing(r.To.Kind);
                }

                AddAt(
                    report,
                    "VE_S2-004",
                    r.From,
                    r.Token,
                    what + (suggestion is null ? string.Empty : " Did you mean \"" + suggestion + "\"?"),
                    impact,
                    suggestion is not null
                        ? "Set \"" + r.Field + "\": \"" + suggestion + "\"."
                        : "Create the " + kind + " \"" + r.To + "\", or point \"" + r.Field +
                            "\" at one that exists.",
                    suggestion: suggestion);
            }

            // This runs on the same refs, so reads and writes are weighed across every registered
            // definition at once.
            CheckUnreadFlags(refs, report);

            // Only the links are kept. Holding back the definition that names a missing one needs
            // exactly this and none of the definitions themselves.
            return refs
                .Select(r => new ContentEdge(r.From.Id, r.To, r.From.Pack, r.From.File, JsonPointer.For(r.Token)))
                .ToList();
        }

        /// <summary>What players would miss when a reference of this kind points at nothing.</summary>
        private static string ImpactOfMissing(AliveIdKind kind)
        {
            switch (kind)
            {
                case AliveIdKind.Npc:
                    return "The part of this content that needs that NPC would do nothing: nobody would offer it, take it in or say it.";
                case AliveIdKind.Dialogue:
                    return "The NPC would have nothing to say.";
                case AliveIdKind.Shop:
                    return "The trade window would never open.";
                case AliveIdKind.Quest:
                    return "Whatever points at that quest would do nothing, and a player could be left with a step they can never take.";
                case AliveIdKind.Currency:
                    return "Prices and payments in that currency could never be made.";
                case AliveIdKind.TradeRecipe:
                    return "The trade would be missing from the merchant's window.";
                case AliveIdKind.Creature:
                    return "Nothing could make that creature appear, and a step waiting for it could never be done.";
                case AliveIdKind.Spawner:
                    return "Nothing would appear there.";
                case AliveIdKind.NpcTalk:
                    return "Nothing would start the talk; the story would go on without it.";
                // PriceRule is the only kind in Resolvable with no case above, so it takes this
                // default.
                default:
                    return "The discount or surcharge would not apply.";
            }
        }

        /// <summary>Every string in a definition's data that reads as an id, outside the skipped root fields.</summary>
        private static IEnumerable<Ref> Extract(LoadedDefinition def)
        {
            // Only top-level properties are skipped. An "id" nested deeper, inside an objective
            // for instance, is still scanned.
            foreach (JProperty property in def.Tree.Properties())
            {
                if (SkippedRootFields.Contains(property.Name, StringComparer.Ordinal))
                {
                    continue;
                }

                foreach (JValue value in Strings(property.Value))
                {
                    string text = (string?)value ?? string.Empty;
                    // This is a cheap filter before parsing: anything shorter than 8 characters or
                    // not starting with "alive:" is never parsed. A string that does not parse as
                    // an id is not a reference and is dropped silently.
                    if (text.Length >= 8 &&
                        text.StartsWith("alive:", StringComparison.Ordinal) &&
                        AliveId.TryParse(text, out AliveId id, out _))
                    {
                        yield return new Ref(
                            def,
                            id,
                            value,
                            FieldOf(value),
                            id.Kind == AliveIdKind.Flag ? FlagDirection(value) : null);
                    }
                }
            }
        }

        /// <summary>Every string value in a token, depth first.</summary>
        private static IEnumerable<JValue> Strings(JToken token)
        {
            if (token is JValue value)
            {
                if (value.Type == JTokenType.String)
                {
                    yield return value;
                }
                yield break;
            }

            foreach (JToken child in token.Children())
            {
                // Property values are walked directly, so a property's name is never taken for a
                // string.
                foreach (JValue s in Strings(child is JProperty p ? p.Value : child))
                {
                    yield return s;
                }
            }
        }

        /// <summary>The name of the nearest property a token is written under.</summary>
        private static string FieldOf(JToken v)
        {
            // For an array entry this is the property that holds the array: "flags_set":
            // ["alive:flag/x"] gives "flags_set".
            for (JContainer? p = v.Parent; p is not null; p = p.Parent)
            {
                if (p is JProperty pr)
                {
                    return pr.Name;
                }
            }
            return "id";
        }

        /// <summary>
        /// For a reference to a flag: whether the place naming it reads it (<see langword="true"/>),
        /// writes it (<see langword="false"/>), or cannot tell (<see langword="null"/>).
        /// </summary>
        private static bool? FlagDirection(JValue v)
        {
            // Only a value written directly as a property of an object with a "type" is judged by
            // that type. For example, {"type": "set_flag", "flag": "alive:flag/x"} is a write.
            // Other types fall through to the list test below.
            if (v.Parent is JProperty p && p.Parent is JObject o)
            {
                JToken? type = o["type"];
                if (type is not null && type.Type == JTokenType.String)
                {
                    switch ((string?)type)
                    {
                        case "set_flag":
                        case "clear_flag":
                            return false;
                        case "player_flag":
                        case "custom_manual":
                            return true;
                    }
                }
            }

            // An entry of a list of flags that are switched on or off.
            if (v.Parent is JArray &&
                (FieldOf(v) == "flags_set" || FieldOf(v) == "flags_cleared"))
            {
                return false;
            }
            // null means the direction is unknown; CheckUnreadFlags counts it as a read.
            return null;
        }

        /// <summary>
        /// A flag that is written but that nothing in any installed pack reads, most often a
        /// misspelling of one that is read.
        /// </summary>
        private static void CheckUnreadFlags(List<Ref> refs, ValidationReport report)
        {
            List<Ref> flags = refs.Where(r => r.To.Kind == AliveIdKind.Flag).ToList();
            // Anything not known to be a write counts as a read, so a flag named where its
            // direction cannot be told is never reported.
            var reads = new HashSet<AliveId>(
                flags.Where(r => r.FlagRead != false).Select(r => r.To));
            List<string> known = reads.Select(f => f.ToString()).ToList();

            var written = new HashSet<AliveId>();
            foreach (Ref r in flags.Where(r => r.FlagRead == false))
            {
                // Each unread flag is reported once, at its first write in folder-then-file order.
                if (reads.Contains(r.To) || !written.Add(r.To))
                {
                    continue;
                }
                // Suggestions are drawn only from flags that are read.
                string? fix = Suggest.Nearest(r.To.ToString(), known);
                AddAt(
                    report,
                    "VE_S2-036",
                    r.From,
                    r.Token,
                    "Nothing in any installed pack reads the flag \"" + r.To + "\"." +
                        (fix is null ? string.Empty : " Did you mean \"" + fix + "\"?"),
                    "Whatever this flag was meant to unlock will stay locked.",
                    "Correct the spelling, or remove the flag if it is no longer needed.",
                    suggestion: fix);
            }
        }

        private static void AddAt(
            ValidationReport report, string code, LoadedDefinition def, JToken? at,
            string what, string impact, string fix, string? suggestion = null, string? pointer = null)
        {
            // An explicit pointer wins over the one worked out from the token. Line and column
            // always come from the token, and are left out when it has none.
            IJsonLineInfo? li = at;
            report.Add(new Diagnostic(
                code,
                def.Pack,
                def.File,
                pointer ?? JsonPointer.For(at),
                what,
                impact,
                fix,
                li is not null && li.HasLineInfo() ? li.LineNumber : null,
                li is not null && li.HasLineInfo() ? li.LinePosition : null,
                suggestion));
        }

        /// <summary>
        /// Asks the running game whether the creatures and items the definitions name exist, and
        /// reports each one it does not have.
        /// </summary>
        private static void CheckGamePrefabs(
            Dictionary<AliveId, LoadedDefinition> registry,
            ValidationReport report,
            IGamePrefabs game)
        {
            // Folder-then-file order keeps the report in the same order every run.
            foreach (LoadedDefinition def in registry.Values.OrderBy(d => d.Pack, StringComparer.Ordinal).ThenBy(d => d.File, StringComparer.Ordinal))
            {
                if (def.Definition is CreatureDefinition creature && game.HasCreature(creature.Base) == false)
                {
                    AddAt(
                        report, "VE_S3-001", def, def.Tree["base"],
                        "This server's game has no creature \"" + creature.Base + "\". Is the mod that adds it installed?",
                        "Nothing could make this creature appear, and whatever needs it is held back too.",
                        "Choose a creature the game has, or install the mod that adds \"" + creature.Base + "\".");
                    // A creature definition is checked only for its base.
                    continue;
                }

                if (def.Definition is SpawnerDefinition spawner)
                {
                    for (int i = 0; i < spawner.Creatures.Count; i++)
                    {
                        SpawnerCreature entry = spawner.Creatures[i];
                        // An entry with its own id is not asked about; only an entry that names a
                        // creature directly is.
                        if (entry.Id is null && game.HasCreature(entry.Creature) == false)
                        {
                            AddAt(
                                report, "VE_S3-001", def, def.Tree["creatures"]?[i]?["creature"],
                                "This server's game has no creature \"" + entry.Creature + "\". Is the mod that adds it installed?",
                                "The spawner would try to make something that is not there, so it is held back.",
                                "Choose a creature the game has, or one made in the browser editor.");
                        }
                    }

                    // An empty look asks nothing.
                    if (spawner.Look.Length > 0 && game.HasPrefab(spawner.Look) == false)
                    {
                        AddAt(
                            report, "VE_S3-001", def, def.Tree["look"],
                            "This server's game has no \"" + spawner.Look + "\" to stand there.",
                            "Nothing would stand where it is placed, so it is held back.",
                            "Choose something the game has for \"look\".");
                    }
                }
                else if (def.Definition is NpcDefinition npc && npc.Board?.Pay is NpcBoardPay pay)
                {
                    CheckPayPrefabs(def, pay, game, report);
                }
                else if (def.Definition is EconomyDefinition economy)
                {
                    CheckPoolPrefabs(def, economy.JobPool, game, report);
                }
                else if (def.Definition is QuestDefinition quest)
                {
                    CheckRollPrefabs(def, quest, game, report);

                    for (int i = 0; i < quest.Objectives.Count; i++)
                    {
                        Objective o = quest.Objectives[i];
                        if (!o.Args.TryGetValue("spawn_when_near", out object? raw) || raw is not SpawnWhenNear sp)
                        {
                            continue;
                        }
                        // An objective whose lair has its own id, or whose answer is anything
                        // other than false, is passed.
                        if (sp.Id is not null || game.HasCreature(sp.Creature) != false)
                        {
                            continue;
                        }

                        JToken? at = def.Tree["objectives"]?[i]?["spawn_when_near"];
                        AddAt(
                            report, "VE_S3-001", def, at?["creature"] ?? at,
                            "This server's game has no creature \"" + sp.Creature + "\" for the step \"" + o.ObjectiveId + "\" to wake.",
                            "Nothing would wake at the spot, and a player sent there could never finish the step, so the quest is held back.",
                            "Choose a creature the game has, or one made in the browser editor.");
                    }
                }
            }
        }

        /// <summary>
        /// The checks that need the whole set of definitions in view. They only report; nothing in
        /// the registry changes here.
        /// </summary>
        private static void CheckCrossFileRules(
            Dictionary<AliveId, LoadedDefinition> registry,
            List<ContentEdge> edges,
            ValidationReport report)
        {
            // Resolve a reference to its definition of the wanted kind, or to null.
            NpcDefinition? Npc(AliveId? id) => Get<NpcDefinition>(id);
            CurrencyDefinition? Cash(AliveId id) => Get<CurrencyDefinition>(id);
            CreatureDefinition? Creature(AliveId? id) => Get<CreatureDefinition>(id);

            // Returns null when the id is null, not registered, or registered as a different kind.
            // Callers pass over a null and leave a missing id to the reference check.
            T? Get<T>(AliveId? id) where T : ContentDefinition
            {
                return id is not null &&
                       registry.TryGetValue(id.Value, out LoadedDefinition? d) &&
                       d.Definition is T t
                    ? t
                    : null;
            }

            // Folder-then-file order keeps the report in the same order every run.
            foreach (LoadedDefinition def in registry.Values.OrderBy(d => d.Pack, StringComparer.Ordinal).ThenBy(d => d.File, StringComparer.Ordinal))
            {
                switch (def.Definition)
                {
                    case ShopDefinition shop:
                        CheckShop(def, shop, Npc(shop.OwnerNpc), Cash, report);
                        break;

                    case QuestDefinition quest:
                        CheckQuest(def, quest, Npc, Cash, report);
                        CheckLairs(def, quest, Creature, report);
                        CheckJob(def, quest, Npc, report);
                        CheckRoll(def, quest, Npc, Cash, report);
                        CheckMadeUpId(def, quest, report);
                        break;

                    case NpcDefinition npc:
                        if (JobInfo.IsBoardNpc(npc.Id))
                        {
                            AddAt(
                                report, "VE_S2-048", def, def.Tree["id"],
                                "\"" + npc.Id + "\" is the name jobs use for the board's own NPC, so no NPC can have it.",
                                "Jobs that pay reputation with the board's NPC would be confused with this one.",
                                "Give this NPC another id.");
                        }
                        else if (npc.Board is { } board && board.UsesPool)
                        {
                            CheckBoardPay(def, npc, Cash, report);
                        }
                        break;

                    case NpcTalkDefinition talk:
                        CheckTalk(def, talk, Npc, edges, report);
                        break;
                }
                // These three run for every definition, whatever its kind.
                CheckBoardPlace(def, report);

                // Names inside the definition, checked against the definitions they name.
                CheckNamedParts(def, registry, report);

                // A PoV check reads the player's own game, which the server cannot verify.
                CheckPovChecks(def, report);
            }

            // Loops, once every link is in hand.
            CheckQuestLoops(registry, report);
        }

        /// <summary>
        /// A talk between NPCs needs speakers who are people, and something that plays it.
        /// </summary>
        private static void CheckTalk(
            LoadedDefinition def, NpcTalkDefinition talk, Func<AliveId?, NpcDefinition?> npc,
            List<ContentEdge> edges, ValidationReport report)
        {
            for (int i = 0; i < talk.Speakers.Count; i++)
            {
                NpcDefinition? speaker = npc(talk.Speakers[i]);
                // A speaker that resolves to no NPC is passed over; only a known speaker that is
                // not humanoid is reported.
                if (speaker is not null && speaker.NpcKind != NpcKind.Humanoid)
                {
                    AddAt(
                        report, "VE_S2-046", def, def.Tree["speakers"]?[i],
                        "\"" + talk.Speakers[i] + "\" is an object; only people talk to each other.",
                        "Nobody would say its lines, so the talk is held back.",
                        "Take it out of \"speakers\", and give its lines to a person.");
                }
            }

            if (talk.WhenTheyMeet || talk.WhenAPlayerComesNear)
            {
                return;
            }
            // Started instead: something else that names it.
            if (edges.Exists(e => e.To == talk.Id && e.From != talk.Id))
            {
                return;
            }

            // A reference from any other definition counts as starting the talk, whatever field it
            // is written in.
            AddAt(
                report, "VE_S2-047", def, def.Tree["plays"] ?? def.Tree,
                "Nothing plays this talk: not when they meet, not when a player comes near, and " +
                    "nothing in the story starts it.",
                "Players would never hear it.",
                "Tick \"when_they_meet\" or \"when_a_player_comes_near\" in \"plays\", or start it from " +
                    "a conversation or a quest step with \"start_npc_talk\".");
        }

        private static void CheckShop(
            LoadedDefinition def, ShopDefinition shop, NpcDefinition? owner,
            Func<AliveId, CurrencyDefinition?> currency,
            ValidationReport report)
        {
            // owner is null when owner_npc names no NPC, and nothing is said here then.
            if (owner is not null && owner.Shop != shop.Id)
            {
                AddAt(
                    report,
                    "VE_S2-021",
                    def,
                    def.Tree["owner_npc"],
                    owner.Shop is null
                        ? "This shop says it is owned by " + owner.Id + ", but that NPC has no \"shop\"."
                        : "This shop says it is owned by " + owner.Id +
                            ", but that NPC's \"shop\" field points at " + owner.Shop.Value + ".",
                    owner.Shop is not null
                        ? "Talking to " + owner.Envelope.DisplayName +
                            " would open the other shop, not this one. This shop may be unreachable."
                        : "Talking to " + owner.Envelope.DisplayName +
                            " would not open this shop. It may be unreachable.",
                    "Set the NPC's \"shop\" to " + shop.Id + ", or open this shop from a dialogue " +
                        "option using the \"open_shop\" effect.");
            }

            // VE_ECON-022: a line priced in a commodity currency whose item is not on the shop's own
            // item ladder cannot be compared with the barter-priced lines beside it.
            if (shop.Denomination is null)
            {
                return;
            }
            var onLadder = new HashSet<string>(
                shop.Denomination.Ladder.Select(s => s.Item), StringComparer.Ordinal);

            for (int i = 0; i < shop.BuyEntries.Count; i++)
            {
                AliveId? id = shop.BuyEntries[i].Price.Currency;
                CurrencyDefinition? c = id is not null ? currency(id.Value) : null;
                // Only commodity currencies with a named item can be off the ladder. Ledger
                // currencies, unknown ids and unpriced lines are passed over.
                if (c is null || c.Settlement != Settlement.Commodity ||
                    c.NumeraireItem is null || onLadder.Contains(c.NumeraireItem))
                {
                    continue;
                }

                AddAt(
                    report,
                    "VE_ECON-022",
                    def,
                    def.Tree["buy_entries"]?[i]?["price"]?["currency"],
                    "This line is priced in " + c.Id + " (" + c.NumeraireItem + "), which is not on this shop's item ladder.",
                    "Players would see this price in " + c.NumeraireItem + " beside barter-priced lines they cannot compare it with.",
                    "Add { \"item\": \"" + c.NumeraireItem + "\", \"vu\": <its barter points> } to the " +
                        "shop's barter price list (ladder), or price this line in barter points.");
            }
        }

        /// <summary>
        /// VE_S2-044: a quest step that counts one creature while its lair wakes another.
        /// </summary>
        private static void CheckLairs(
            LoadedDefinition def, QuestDefinition quest,
            Func<AliveId?, CreatureDefinition?> creature,
            ValidationReport report)
        {
            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                Objective o = quest.Objectives[i];
                if (!o.Args.TryGetValue("spawn_when_near", out object? raw) || raw is not SpawnWhenNear sp)
                {
                    continue;
                }

                string target = o.Args.TryGetValue("target", out object? t) && t is string ts ? ts : string.Empty;
                // Case is ignored in these name comparisons, so a target of "Troll" and a lair of
                // "troll" match.
                if (string.Equals(target, sp.Creature, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A lair with its own id is looked up among creature definitions. One that names
                // the game's creature directly has no definition to consult.
                CreatureDefinition? lair = sp.Id is not null ? creature(sp.Id) : null;
                if (sp.Id is not null && lair is null)
                {
                    continue; // a missing "id" is reported where it is named
                }
                if (lair is not null &&
                    lair.CountsAsBase &&
                    string.Equals(lair.Base, target, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // a variant that said it counts as its base
                }

                string what = target.StartsWith("tag:", StringComparison.Ordinal)
                    ? "The step \"" + o.ObjectiveId + "\" counts creatures tagged \"" +
                        target.Substring(4) + "\", but its lair wakes " +
                        sp.Creature + ", which the step does not count as one."
                    : lair is not null && string.Equals(lair.Base, target, StringComparison.OrdinalIgnoreCase)
                        ? "The step \"" + o.ObjectiveId + "\" counts " + target + ", and its lair wakes " + sp.Creature + ", which is made from " +
                            target + " but does not count as one."
                        : "The step \"" + o.ObjectiveId + "\" counts " + target + ", but its lair wakes " + sp.Creature + ".";

                AddAt(
                    report,
                    "VE_S2-044",
                    def,
                    def.Tree["objectives"]?[i]?["spawn_when_near"]?["creature"] ??
                    def.Tree["objectives"]?[i]?["spawn_when_near"],
                    what,
                    "Players would fight what wakes at the spot and the step would not move.",
                    lair is not null && string.Equals(lair.Base, target, StringComparison.OrdinalIgnoreCase)
                        ? "Turn on \"Counts for kill steps that ask for " + target +
                            "\" (counts_as_base) for " + sp.Creature + ", or make the step's target " + sp.Creature + "."
                        : "Make the lair wake " +
                        (target.StartsWith("tag:", StringComparison.Ordinal)
                            ? "a creature the tag names"
                            : target) + ", or change the step's target to " + sp.Creature + ".");
            }
        }

        private static void CheckQuest(
            LoadedDefinition def, QuestDefinition quest,
            Func<AliveId?, NpcDefinition?> npc,
            Func<AliveId, CurrencyDefinition?> currency,
            ValidationReport report)
        {
            NpcDefinition? giver = npc(quest.GiverNpc);
            // A giver that resolves to no NPC is passed over.
            if (giver is not null && !giver.QuestsOffered.Contains(quest.Id))
            {
                AddAt(
                    report,
                    "VE_S2-031",
                    def,
                    def.Tree["giver_npc"],
                    "This quest names " + giver.Id + " as its giver, but that NPC's \"quests_offered\" " +
                        "list does not include it.",
                    "Nobody in the world would ever offer this quest. A finished quest no player can " +
                        "find is the most expensive kind of bug.",
                    "Add \"" + quest.Id + "\" to the NPC's \"quests_offered\", or set \"auto_offer\": " +
                        "true here if it should appear without talking to anyone.");
            }

            // Different NPCs is the case people forget; the same NPC both ends is normal and quiet.
            JToken? handIn = def.Tree["turn_in_npc"];
            // Checked only when turn_in_npc is written as a string and names someone other than
            // the giver.
            if (handIn is not null && handIn.Type == JTokenType.String &&
                quest.TurnInNpc != quest.GiverNpc)
            {
                NpcDefinition? receiver = npc(quest.TurnInNpc);
                if (receiver is not null && !receiver.QuestsTurnedIn.Contains(quest.Id))
                {
                    AddAt(
                        report,
                        "VE_S2-031",
                        def,
                        handIn,
                        "This quest is handed in to " + receiver.Id + ", but that NPC's " +
                            "\"quests_turned_in\" list does not include it.",
                        "A player who completes every objective would find " +
                            receiver.Envelope.DisplayName +
                            " will not take the quest. It would sit in their log forever.",
                        "Add \"" + quest.Id + "\" to the NPC's \"quests_turned_in\".");
                }
            }

            // VE_ECON-021: a quest counting a currency that is off on this server, or earning one that
            // only settles into a commodity, could never advance.
            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                Objective o = quest.Objectives[i];
                if (o.Type != "spend_currency" && o.Type != "earn_currency")
                {
                    continue;
                }
                // The cast assumes an AliveId is stored under "currency" for these two objective
                // types; anything else makes it throw.
                CurrencyDefinition? c = currency((AliveId)o.Args["currency"]);
                if (c is null)
                {
                    continue;
                }
                // The pointer assumes objective i is entry i of the "objectives" array.
                JToken? at = def.Tree["objectives"]?[i]?["currency"];

                if (!c.Envelope.Enabled)
                {
                    AddAt(
                        report,
                        "VE_ECON-021",
                        def,
                        at,
                        "This objective counts " + c.Id + ", which is not enabled on this server.",
                        "Nobody could earn or spend it, so the objective could never make progress.",
                        "Enable " + c.Id + ", or use a \"trade_value\" objective, which works with bartered items.");
                }
                else if (o.Type == "earn_currency" && c.Settlement == Settlement.Commodity)
                {
                    AddAt(
                        report,
                        "VE_ECON-021",
                        def,
                        at,
                        "An \"earn_currency\" objective needs a ledger currency, but " + c.Id +
                            " is a commodity: earning it is " + c.NumeraireItem + " arriving in a pack, " +
                            "which the server cannot see.",
                        "The objective could never make progress.",
                        "Use a ledger currency, or a \"trade_value\" objective with \"direction\": " +
                            "\"buy\" or \"barter\".",
                        suggestion: null,
                        pointer: null);
                }
            }
        }

        /// <summary>
        /// The objectives, endings, dialogue nodes and shop entries a definition names inside other
        /// definitions must exist there. Nothing in the registry changes here.
        /// </summary>
        private static void CheckNamedParts(LoadedDefinition def, Dictionary<AliveId, LoadedDefinition> registry, ValidationReport report)
        {
            // Every object in the document is walked, in document order. A named quest, NPC,
            // dialogue or shop that is not registered, or is of another kind, is passed over.
            foreach (JObject o in def.Tree.Descendants().OfType<JObject>())
            {
                string? type = o["type"]?.Type == JTokenType.String ? (string?)o["type"] : null;

                if (type == "advance_objective" || type == "quest_objective_done")
                {
                    if (Id(o["quest"]) is AliveId quest &&
                        registry.TryGetValue(quest, out LoadedDefinition? target) &&
                        target.Definition is QuestDefinition q)
                    {
                        if (o["objective"] is JToken { Type: JTokenType.String } step)
                        {
                            var known = q.Objectives.Select(x => x.ObjectiveId).ToList();
                            Part(report, def, step, "objective", (string)step!, known, "quest " + quest, "The progress or check would never find its objective, so it would never happen.");
                            // continue is reached only when the objective was checked. An object
                            // without a string objective still goes through the tests below.
                            continue;
                        }
                    }
                }

                if (type == "quest_ending" &&
                    Id(o["quest"]) is AliveId q2 &&
                    registry.TryGetValue(q2, out LoadedDefinition? target2) &&
                    target2.Definition is QuestDefinition q3 &&
                    o["ending"] is JToken { Type: JTokenType.String } e)
                {
                    Part(report, def, e, "ending", (string)e!, q3.Endings.Select(x => x.EndingId).ToList(), "quest " + q2, "The check would ask about an ending the quest does not have, so it would never hold.");
                    continue;
                }

                if (type == "talk_to" &&
                    Id(o["target"]) is AliveId npc &&
                    o["node"] is JToken { Type: JTokenType.String } node &&
                    registry.TryGetValue(npc, out LoadedDefinition? target3) &&
                    target3.Definition is NpcDefinition n &&
                    n.DialogueRoot is AliveId dlg &&
                    registry.TryGetValue(dlg, out LoadedDefinition? target4) &&
                    target4.Definition is DialogueTree t)
                {
                    Part(
                        report,
                        def,
                        node,
                        "node",
                        (string)node!,
                        t.Nodes.Select(x => x.NodeId).ToList(),
                        "dialogue " + dlg,
                        "The conversation step this objective waits for does not exist, so it could never be completed.");
                    continue;
                }

                // Any object with both entry_id and a shop id is checked, whatever its type.
                if (o["entry_id"] is JToken { Type: JTokenType.String } entry &&
                    o["shop"] is not null &&
                    Id(o["shop"]) is AliveId shop &&
                    registry.TryGetValue(shop, out LoadedDefinition? target5) &&
                    target5.Definition is ShopDefinition sh)
                {
                    Part(report, def, entry, "entry_id", (string)entry!, sh.BuyEntries.Select(x => x.EntryId).ToList(), "shop " + shop, "The shop line this is meant to unlock does not exist, so the reward would unlock nothing.");
                }
            }
        }

        private static AliveId? Id(JToken? t)
        {
            return t is not null && t.Type == JTokenType.String && AliveId.TryParse((string)t!, out AliveId id, out _)
                ? id
                : (AliveId?)null;
        }

        private static void Part(
            ValidationReport report, LoadedDefinition def, JToken at, string field,
            string name, List<string> known, string owner, string impact)
        {
            // Names are compared exactly, case included.
            if (known.Contains(name, StringComparer.Ordinal))
            {
                return;
            }
            string? nearest = Suggest.Nearest(name, known);
            AddAt(
                report, "VE_S2-004", def, at,
                "\"" + field + "\" names \"" + name + "\", which is not in " + owner + "." +
                    (nearest is null ? string.Empty : " Did you mean \"" + nearest + "\"?"),
                impact,
                nearest is null
                    ? "Use a name that appears in " + owner + "."
                    : "Set \"" + field + "\": \"" + nearest + "\".",
                suggestion: nearest);
        }

        /// <summary>
        /// VE_S2-006: quests that chain into each other, or require each other, in a loop.
        /// </summary>
        private static void CheckQuestLoops(
            Dictionary<AliveId, LoadedDefinition> registry,
            ValidationReport report)
        {
            // Keyed by the id's text, because Cycles.Find works on strings.
            var quests = registry.Values
                .Where(d => d.Definition is QuestDefinition)
                .ToDictionary(d => d.Id.ToString(), d => d, StringComparer.Ordinal);

            // Many chains are meant to be chains. A chain that comes back to where it started is not,
            // because its quests would be offered again forever. Loops of one are not reported here.
            var chains = Cycles.Find(
                quests.Keys,
                id => ((QuestDefinition)quests[id].Definition).ChainNext is AliveId next
                    ? new[] { next.ToString() }
                    : Array.Empty<string>());

            foreach (List<string> cycle in chains)
            {
                if (cycle.Count == 1)
                {
                    continue;
                }
                LoadedDefinition first = quests[cycle[0]];
                AddAt(
                    report,
                    "VE_S2-006",
                    first,
                    first.Tree["chain"]?["next_quest"],
                    "These quests chain in a loop: " +
                    string.Join(" → ", cycle.Select(Short)) + " → " + Short(cycle[0]) + ".",
                    "Players would be re-offered a quest they already finished, forever.",
                    "End the chain by removing \"chain\" from the last quest, or point it at a new quest.");
            }

            // A prerequisite that can never be met is a quest nobody will ever see, and nothing else
            // would ever report it.
            var gates = Cycles.Find(
                quests.Keys,
                id => Required(((QuestDefinition)quests[id].Definition).Prerequisites)
                    .Select(a => a.ToString())
                    .Where(quests.ContainsKey));

            // Prerequisite links to ids that are not installed quests were dropped before Find. A
            // quest that requires itself is passed over here too.
            foreach (List<string> cycle in gates)
            {
                if (cycle.Count == 1)
                {
                    continue;
                }
                LoadedDefinition first = quests[cycle[0]];
                AddAt(
                    report,
                    "VE_S2-006",
                    first,
                    first.Tree["prerequisites"],
                    "These quests each require another to be done first, in a loop: " +
                    string.Join(" → ", cycle.Select(Short)) + " → " + Short(cycle[0]) + ".",
                    "None of them could ever be offered. They would be invisible content.",
                    "Remove the prerequisite from the quest that should come first.");
            }
        }

        private static string Short(string id)
        {
            // "alive:quest/wolf_hunt" gives "wolf_hunt"; text with no '/' is returned whole.
            int i = id.IndexOf('/');
            return i < 0 ? id : id.Substring(i + 1);
        }

        /// <summary>
        /// Every quest a condition could not be met without. "any" and "not" are not followed: each
        /// could be met some other way, so naming what it mentions would overstate the loop.
        /// </summary>
        private static IEnumerable<AliveId> Required(Condition? c)
        {
            if (c is null)
            {
                yield break;
            }

            if (c.NodeKind == ConditionNodeKind.All)
            {
                foreach (Condition child in c.Children)
                {
                    foreach (AliveId x in Required(child))
                    {
                        yield return x;
                    }
                }
                yield break;
            }

            // Example: all(A completed, any(B completed, C completed), not(D active)) gives A
            // only. A state not in BlockingQuestStates is not counted.
            if (c.NodeKind == ConditionNodeKind.Test &&
                c.Args.TryGetValue("quest", out object? q) && q is AliveId quest &&
                (c.TestType == "quest_objective_done" ||
                 c.TestType == "quest_ending" ||
                 (c.Args.TryGetValue("state", out object? s) &&
                  BlockingQuestStates.Contains((string?)s, StringComparer.Ordinal))))
            {
                yield return quest;
            }
        }

        /// <summary>One pack folder and its manifest.</summary>
        private sealed class Pack
        {
            /// <summary>
            /// ManifestTree is set after construction, in ReadManifests.
            /// </summary>
            internal Pack(PackSource source, PackManifest manifest)
            {
                Source = source;
                Manifest = manifest;
            }

            internal PackSource Source { get; }
            internal PackManifest Manifest { get; }
            internal string Folder => Source.Folder;
            internal string Id => Manifest.Id;

            /// <summary>The same document, with locations, for pointing a manifest diagnostic at.</summary>
            internal JObject? ManifestTree { get; set; }
        }

        /// <summary>One outgoing reference found by walking a definition's own data.</summary>
        private sealed class Ref
        {
            /// <summary>
            /// flagRead is given only for flag references, and may still be null there when the
            /// direction cannot be told.
            /// </summary>
            internal Ref(
                LoadedDefinition from,
                AliveId to,
                JValue token,
                string field,
                bool? flagRead = null)
            {
                From = from;
                To = to;
                Token = token;
                Field = field;
                FlagRead = flagRead;
            }

            internal LoadedDefinition From { get; }
            internal AliveId To { get; }
            internal JValue Token { get; }
            internal string Field { get; }

            /// <summary>
            /// For a game-state flag: whether the place naming it tests it (<see langword="true"/>)
            /// or writes it (<see langword="false"/>). <see langword="null"/> for any other kind.
            /// </summary>
            internal bool? FlagRead { get; }
        }

        /// <summary>Character to split a field path on; a shared array so the split does not allocate one per test.</summary>
        private static readonly char[] Slash = { '/' };

        /// <summary>The fields that hold a reference the world cannot work without.</summary>
        private static readonly string[] HardFields =
        {
            "giver_npc", "turn_in_npc", "currency", "target", "npc"
        };

        /// <summary>Where a job's quest may use the board's place stand-in.</summary>
        private static readonly string[][] BoardPlaceInAJob =
        {
            new[] { "rewards", "relationship", "place" },
            new[] { "endings", "rewards", "relationship", "place" },
            new[] { "failure", "penalty", "relationship", "place" }
        };

        /// <summary>Where a job board may use the board's place stand-in.</summary>
        private static readonly string[][] BoardPlaceOnABoard =
        {
            new[] { "board", "every_job_also", "relationship", "place" },
            new[] { "board", "pay_with_reputation", "with" },
            new[] { "board", "pay", "coin_per_reputation", "with" }
        };

        /// <summary>Effect types that pay the player, or open a quest, a shop or progress for them.</summary>
        private static readonly HashSet<string> PaysOrOpens = new HashSet<string>(StringComparer.Ordinal)
        {
            "grant_currency",
            "grant_item",
            "grant_pov_xp",
            "adjust_relationship",
            "adjust_place_relationship",
            "offer_quest",
            "start_quest",
            "complete_quest",
            "advance_objective",
            "open_shop"
        };

        /// <summary>
        /// Kinds whose files are definitions the loader parses, so a reference to one that is not in
        /// the world is a broken link (VE_S2-004).
        /// </summary>
        private static readonly AliveIdKind[] Resolvable =
        {
            AliveIdKind.Npc,
            AliveIdKind.Dialogue,
            AliveIdKind.Shop,
            AliveIdKind.Quest,
            AliveIdKind.Currency,
            AliveIdKind.TradeRecipe,
            AliveIdKind.PriceRule,
            AliveIdKind.Creature,
            AliveIdKind.Spawner,
            AliveIdKind.NpcTalk
        };

        /// <summary>Root fields whose strings are never read as references.</summary>
        private static readonly string[] SkippedRootFields = { "id", "notes", "localization", "$schema" };

        /// <summary>The states of another quest that a prerequisite can require it to be in.</summary>
        private static readonly string[] BlockingQuestStates =
        {
            "active", "ready_to_turn_in", "completed", "failed", "cooldown"
        };
    }
}
