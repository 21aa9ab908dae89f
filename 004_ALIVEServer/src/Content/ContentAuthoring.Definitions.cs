using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ALIVE.Core.Content;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Validation;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Sessions;
using ALIVE.Server.Web;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Content;

public sealed partial class ContentAuthoring
{
    /// <summary>The most a definition's text may be: what one content body carries on the wire.</summary>
    public const int MaxBodyBytes = 65536;

    /// <summary>
    /// One definition as its file holds it, or its draft when it has one and the published copy was not asked for.
    /// </summary>
    public AdminContentGetResult Get(AdminContentGetRequest request, RequestContext ctx)
    {
        AliveId id = ParseId(request.Id ?? string.Empty, ctx);
        var (loaded, state) = Find(id);
        ContentDraft draft = request.PublishedOnly ? null : Drafts?.Get(id);
        string body = null;
        if (draft != null)
            body = draft.Body;
        else if (loaded != null)
        {
            var (_, text) = FileJson(loaded, ctx);
            if (text.Length > 0) body = text;
        }
        if (body == null)
            throw ctx.Refuse(ErrorCode.NotFound, "there is no " + id.ToString() + (request.PublishedOnly ? " published" : string.Empty) + ".");
        if (Encoding.UTF8.GetByteCount(body) > MaxBodyBytes)
            throw ctx.Refuse(ErrorCode.TooLarge, id.ToString() + " is larger than the " + MaxBodyBytes.ToString(CultureInfo.InvariantCulture) + " bytes one answer carries.");

        return new AdminContentGetResult
        {
            InReplyToSeq = ctx.Seq,
            Id = id.ToString(),
            Kind = (byte)id.Kind,
            PackId = loaded?.PackId ?? draft?.PackId ?? string.Empty,
            File = loaded?.File ?? string.Empty,
            State = state,
            Version = VersionOf(loaded),
            BodyJson = body,
            Draft = draft != null,
            DraftBy = draft?.SavedBy ?? string.Empty,
            DraftSavedUnixMs = draft != null && draft.SavedUnixMs > 0 ? (ulong)draft.SavedUnixMs : 0UL,
            DraftBaseVersion = draft?.BaseVersion ?? 0u,
        };
    }

    /// <summary>
    /// Writes a definition to its file, with the linked changes it brings to other files, when the whole content
    /// would still load with it published and nothing else newly broken; a dry run only says whether it would.
    /// <paramref name="with"/> names drafts published together with it; <paramref name="problems"/>, when given,
    /// receives each of those that would not load, by id.
    /// </summary>
    internal AdminMutationResult Upsert(AdminContentUpsertRequest request, RequestContext ctx, IReadOnlyList<AliveId> with, IDictionary<string, string> problems)
    {
        AliveId id = ParseId(request.Id ?? string.Empty, ctx);
        JObject body = ParseBody(request.BodyJson ?? string.Empty, ctx);
        RefuseIfUnsaveable(id, body);
        if (with != null && with.Count > MostWith)
            throw ctx.Refuse(ErrorCode.TooLarge, "at most " + MostWith.ToString(CultureInfo.InvariantCulture) + " drafts go with one change.");

        LoadedDefinition existing = Find(id).Loaded;
        uint version = VersionOf(existing);
        // The version the writer opened: the request's, or, where it says none, the one the body carries (a body
        // with none is at 1, as the envelope reads it). Zero asks for a new definition, which must not be there yet.
        uint expected = request.ExpectedVersion != 0 || existing == null ? request.ExpectedVersion
            : body["content_version"] is JValue carried && carried.Type == JTokenType.Integer ? (uint)Math.Max(0L, Math.Min(uint.MaxValue, (long)carried)) : 1u;
        if (expected != version)
            throw ctx.Refuse(ErrorCode.Conflict, id.ToString() + " is at version " + version.ToString(CultureInfo.InvariantCulture)
                + " now, not " + expected.ToString(CultureInfo.InvariantCulture) + ": someone changed it since it was opened. Open it again.");

        string held = HeldCurrencyChanges(id, existing, body);
        if (held != null)
            return Result(ctx, false, 0L, string.Empty, new List<string> { held });

        ContentDraft draft = Drafts?.Get(id);
        KeepFolder(body, existing, draft);
        body["content_version"] = checked((int)version + 1);

        string packId = existing?.PackId ?? (request.PackId.Length > 0 ? request.PackId : ServerPackId);
        string folder = existing?.Pack ?? FolderOf(packId);
        string file = existing?.File ?? KindFolder(id.Kind) + "/" + id.Name + ".json";
        // A pack made here gets the server's manifest; a pack already on disk keeps its own.
        string manifest = existing == null && string.Equals(packId, ServerPackId, StringComparison.Ordinal) ? ServerManifest() : null;
        string text = Text(body);

        var (companions, notes) = CompanionsOf(id, body, existing, ctx);
        List<NewEntry> entries = Entries(with, id, ctx);

        List<PackSource> sources = DiskPacks.Read(_paths.Content, _log, out _).ToList();
        sources = WithFile(sources, folder, file, text, manifest);
        foreach (Companion companion in companions)
            sources = WithFile(sources, companion.Folder, companion.File, companion.Text, null);
        foreach (NewEntry entry in entries)
            sources = WithFile(sources, entry.Folder, entry.File, entry.Text, entry.Manifest);
        PackLoadResult prospective = PackLoader.Load(sources, _content.Game);

        var lines = new List<string>();
        // What the drafts that go with it say is their own; it is judged entry by entry below.
        bool ok = Judge(prospective, id, folder, packId, file, lines, d => entries.Any(e => e.Holds(d)));
        foreach (NewEntry entry in entries)
            ok &= JudgeEntry(prospective, entry, lines, problems);
        if (prospective.Published.TryGetValue(id, out LoadedDefinition loaded) && WorldLines != null)
            lines.AddRange(WorldLines(loaded).Select(l => WireText.Clip(l, 256)));
        lines.AddRange(companions.SelectMany(c => c.Say));
        lines.AddRange(notes);

        if (!ok || request.DryRun)
            return Result(ctx, ok, 0L, string.Empty, lines);

        Write(folder, file, text, manifest, ctx);
        foreach (Companion companion in companions)
        {
            Write(companion.Folder, companion.File, companion.Text, null, ctx);
            string moved = ChangeDraft(companion, ctx);
            if (moved != null) lines.Add(moved);
            Audit(ctx, "content.companion", companion.Id, Summary(companion.Folder, companion.File, companion.Version, companion.Before),
                Summary(companion.Folder, companion.File, companion.Version + 1, companion.Text), companion.List);
        }
        foreach (NewEntry entry in entries)
        {
            Write(entry.Folder, entry.File, entry.Text, entry.Manifest, ctx);
            Drafts?.Remove(entry.Id);
            Audit(ctx, "content.upsert", entry.Id, string.Empty, Summary(entry.Folder, entry.File, 1, entry.Text), "published with " + id.ToString());
        }
        // Published, the draft has nothing more to say.
        Drafts?.Remove(id);
        string after = Summary(folder, file, (int)version + 1, text);
        AuditRecord audit = Audit(ctx, "content.upsert", id, existing == null ? string.Empty : Summary(folder, file, (int)version, FileJson(existing, ctx).Text),
            after, request.Reason ?? string.Empty);
        _content.Reload();
        Published?.Invoke(id);
        foreach (NewEntry entry in entries) Published?.Invoke(entry.Id);
        _log.Info("ALIVE content: " + ctx.PlatformId + " published " + id.ToString() + " (" + folder + "/" + file + ", version "
            + (version + 1).ToString(CultureInfo.InvariantCulture) + ").");
        return Result(ctx, true, audit.AuditId, after, lines);
    }

    /// <summary>Whether a definition would load as it stands, with the drafts named in <paramref name="with"/>. Writes nothing.</summary>
    public AdminMutationResult Preview(AliveId id, JObject definition, IReadOnlyList<AliveId> with)
    {
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        return Upsert(new AdminContentUpsertRequest
        {
            Id = id.ToString(),
            BodyJson = definition.ToString(Newtonsoft.Json.Formatting.None),
            ExpectedVersion = VersionOf(Find(id).Loaded),
            DryRun = true,
        }, Here(), with, null);
    }

    /// <summary>Deletes what the game's console asks, after a dry run has said what it would do.</summary>
    public AdminMutationResult Delete(AdminContentDeleteRequest request, RequestContext ctx)
    {
        AliveId id = ParseId(request.Id ?? string.Empty, ctx);
        return Delete(id, request.DryRun, ctx, request.ExpectedVersion, request.Reason ?? string.Empty);
    }

    /// <summary>Deletes a definition, or with <paramref name="dryRun"/> says what deleting it would do.</summary>
    public AdminMutationResult Delete(AliveId id, bool dryRun, RequestContext ctx) => Delete(id, dryRun, ctx, null, string.Empty);

    /// <summary>
    /// A definition goes to its pack's .history, and every other file that names it lets go of it. Refused while
    /// taking it away would break something else.
    /// </summary>
    private AdminMutationResult Delete(AliveId id, bool dryRun, RequestContext ctx, uint? expectedVersion, string reason)
    {
        LoadedDefinition existing = Find(id).Loaded;
        if (existing == null)
            throw ctx.Refuse(ErrorCode.NotFound, "there is no " + id.ToString() + " to delete.");
        string name = NameOf(id);
        uint version = VersionOf(existing);
        if (expectedVersion.HasValue && expectedVersion.Value != version)
            return Result(ctx, false, 0L, string.Empty, new List<string>
            {
                name + " is at version " + version.ToString(CultureInfo.InvariantCulture) + " now, not "
                    + expectedVersion.Value.ToString(CultureInfo.InvariantCulture) + ": someone changed it since you asked.",
            });

        List<Companion> unlinks = Unlinks(id, ctx);
        List<PackSource> sources = Without(DiskPacks.Read(_paths.Content, _log, out _).ToList(), existing.Pack, existing.File);
        foreach (Companion companion in unlinks)
            sources = WithFile(sources, companion.Folder, companion.File, companion.Text, null);
        PackLoadResult prospective = PackLoader.Load(sources, _content.Game);

        // Only errors the removal would newly cause count against it.
        var already = new HashSet<string>(
            (_content.Current?.Report.Diagnostics ?? Array.Empty<Diagnostic>()).Where(d => d.Severity == Severity.Error).Select(Key),
            StringComparer.Ordinal);
        List<Diagnostic> broken = prospective.Report.Diagnostics
            .Where(d => d.Severity == Severity.Error && !already.Contains(Key(d)))
            .ToList();
        if (broken.Count > 0)
        {
            var needs = new List<string> { WireText.Clip(name + " is still needed:", 256) };
            needs.AddRange(Needs(broken, id));
            return Result(ctx, false, 0L, string.Empty, needs);
        }

        var lines = new List<string> { WireText.Clip((dryRun ? "Deletes " : "Deleted ") + name + " (" + id.ToString() + "); its file is kept in its pack's .history folder.", 256) };
        foreach (Companion companion in unlinks)
        {
            lines.Add(WireText.Clip("Also takes it out of " + NameOf(companion.Id) + "'s " + Words(companion.List) + ".", 256));
            lines.AddRange(companion.Notes.Select(n => WireText.Clip(n, 256)));
        }
        ContentDraft draft = Drafts?.Get(id);
        if (draft != null)
            lines.Add((dryRun ? "Its draft goes too." : "Its draft went too."));
        if (dryRun)
            return Result(ctx, true, 0L, string.Empty, lines);

        string before = Summary(existing.Pack, existing.File, (int)version, FileJson(existing, ctx).Text);
        foreach (Companion companion in unlinks)
        {
            Write(companion.Folder, companion.File, companion.Text, null, ctx);
            string moved = ChangeDraft(companion, ctx);
            if (moved != null) lines.Add(moved);
            Audit(ctx, "content.companion", companion.Id, Summary(companion.Folder, companion.File, companion.Version, companion.Before),
                Summary(companion.Folder, companion.File, companion.Version + 1, companion.Text), "unlinked " + id.ToString() + ": " + companion.List);
        }
        Retire(existing.Pack, existing.File, ctx);
        Drafts?.Remove(id);
        AuditRecord audit = Audit(ctx, "content.delete", id, before, string.Empty, reason);
        _content.Reload();
        Published?.Invoke(id);
        _log.Info("ALIVE content: " + ctx.PlatformId + " deleted " + id.ToString() + " (" + existing.Pack + "/" + existing.File + ").");
        return Result(ctx, true, audit.AuditId, string.Empty, lines);
    }

    /// <summary>
    /// Keeps the writer's text as the definition's draft, which players do not meet, or throws it away. A draft
    /// saved against <paramref name="expectedSavedUnixMs"/> is refused when someone saved over it since.
    /// </summary>
    public AdminMutationResult SaveDraft(AdminContentDraftRequest request, RequestContext ctx, long? expectedSavedUnixMs)
    {
        AliveId id = ParseId(request.Id ?? string.Empty, ctx);
        if (request.Discard)
            return DiscardDraft(id, expectedSavedUnixMs, ctx, request.Reason ?? string.Empty);
        if (Drafts == null) throw ctx.Refuse(ErrorCode.Unavailable, "this server keeps no drafts.");

        JObject body = ParseBody(request.BodyJson ?? string.Empty, ctx);
        RefuseIfUnsaveable(id, body);
        ContentDraft previous = Drafts.Get(id);
        if (expectedSavedUnixMs.HasValue && previous != null && previous.SavedUnixMs != expectedSavedUnixMs.Value)
            throw ctx.Refuse(ErrorCode.Conflict, "someone saved this draft since it was opened. Open it again.");
        if (previous == null && Drafts.Count >= ContentDrafts.MaxDrafts)
            throw ctx.Refuse(ErrorCode.TooLarge, "the server holds " + ContentDrafts.MaxDrafts.ToString(CultureInfo.InvariantCulture) + " drafts already: publish or throw some away first.");

        LoadedDefinition existing = Find(id).Loaded;
        KeepFolder(body, existing, previous);
        var draft = new ContentDraft
        {
            Id = id,
            PackId = existing?.PackId ?? (request.PackId.Length > 0 ? request.PackId : previous?.PackId ?? ServerPackId),
            // Zero is a writer who did not say: the draft keeps the base it had, or starts from what players meet.
            BaseVersion = request.BaseVersion != 0 ? request.BaseVersion : previous?.BaseVersion ?? VersionOf(existing),
            SavedBy = ctx.PlatformId,
            // The save time always moves forward, so a draft saved twice in one millisecond still reads as changed.
            SavedUnixMs = Math.Max(NowMs(), previous == null ? 0L : checked(previous.SavedUnixMs + 1L)),
            Body = Text(body),
            DisplayName = Str(body, "display_name"),
        };
        Drafts.Save(draft);
        AuditRecord audit = Audit(ctx, "content.draft", id, previous == null ? string.Empty : DraftSummary(previous), DraftSummary(draft), request.Reason ?? string.Empty);
        _log.Info("ALIVE content: " + ctx.PlatformId + " saved a draft of " + id.ToString() + ".");
        var lines = new List<string>();
        if (existing != null && draft.BaseVersion != VersionOf(existing))
            lines.Add(WireText.Clip("Players meet version " + VersionOf(existing).ToString(CultureInfo.InvariantCulture)
                + ", published after this draft was started: publishing the draft replaces it.", 256));
        return Result(ctx, true, audit.AuditId, DraftSummary(draft), lines);
    }

    /// <summary>Throws a draft away; what players meet is untouched.</summary>
    public AdminMutationResult DiscardDraft(AliveId id, long? expectedSavedUnixMs) => DiscardDraft(id, expectedSavedUnixMs, Here(), string.Empty);

    private AdminMutationResult DiscardDraft(AliveId id, long? expectedSavedUnixMs, RequestContext ctx, string reason)
    {
        ContentDraft draft = Drafts?.Get(id);
        if (draft == null)
            throw ctx.Refuse(ErrorCode.NotFound, "there is no draft of " + id.ToString() + ".");
        if (expectedSavedUnixMs.HasValue && draft.SavedUnixMs != expectedSavedUnixMs.Value)
            throw ctx.Refuse(ErrorCode.Conflict, "someone saved this draft since it was opened. Open it again.");
        Drafts.Remove(id);
        AuditRecord audit = Audit(ctx, "content.draft_discard", id, DraftSummary(draft), string.Empty, reason);
        _log.Info("ALIVE content: " + ctx.PlatformId + " threw away the draft of " + id.ToString() + ".");
        return Result(ctx, true, audit.AuditId, string.Empty, new List<string> { "Threw away the draft of " + NameOf(id) + "." });
    }

    /// <summary>
    /// Refuses a definition that cannot be kept at all: one that is not about the id it is saved under, or too large
    /// for the wire.
    /// </summary>
    public void RefuseIfUnsaveable(AliveId id, JObject definition)
    {
        if (definition == null)
            throw new RequestRefusedException(ErrorCode.InvalidContent, "a definition is a JSON object", false);
        string named = Str(definition, "id");
        if (!string.Equals(named, id.ToString(), StringComparison.Ordinal))
            throw new RequestRefusedException(ErrorCode.InvalidContent,
                named.Length == 0 ? "the definition says no \"id\"; it needs \"" + id.ToString() + "\"." : "the definition is " + named + ", not " + id.ToString() + ".", false);
        if (Encoding.UTF8.GetByteCount(Text(definition)) > MaxBodyBytes)
            throw new RequestRefusedException(ErrorCode.TooLarge, "a definition is at most " + MaxBodyBytes.ToString(CultureInfo.InvariantCulture) + " bytes.", false);
        string folder = Str(definition, "folder");
        if (folder.Length > 0 && !FolderNames.TryNormalize(folder, out _, out string problem))
            throw new RequestRefusedException(ErrorCode.InvalidContent, "its folder: " + problem + ".", false);
    }

    /// <summary>The drafts that go with a change, as the new files they would become.</summary>
    private List<NewEntry> Entries(IReadOnlyList<AliveId> with, AliveId main, RequestContext ctx)
    {
        var entries = new List<NewEntry>();
        foreach (AliveId other in (with ?? Array.Empty<AliveId>()).Distinct().Where(o => o != main))
        {
            ContentDraft draft = Drafts?.Get(other);
            if (draft == null)
                throw ctx.Refuse(ErrorCode.NotFound, "there is no draft of " + other.ToString() + " to go with it.");
            JObject body = ParseBody(draft.Body, ctx);
            LoadedDefinition existing = Find(other).Loaded;
            body["content_version"] = checked((int)VersionOf(existing) + 1);
            string packId = existing?.PackId ?? (draft.PackId.Length > 0 ? draft.PackId : ServerPackId);
            string folder = existing?.Pack ?? FolderOf(packId);
            string file = existing?.File ?? KindFolder(other.Kind) + "/" + other.Name + ".json";
            string manifest = existing == null && string.Equals(packId, ServerPackId, StringComparison.Ordinal) ? ServerManifest() : null;
            entries.Add(new NewEntry(other, draft.DisplayName.Length > 0 ? draft.DisplayName : other.ToString(), packId, folder, file, Text(body), manifest));
        }
        return entries;
    }

    private static uint VersionOf(LoadedDefinition loaded) => loaded == null ? 0u : (uint)Math.Max(0, loaded.Definition.Envelope.ContentVersion);

    /// <summary>A change made on this machine, not through a request: it is the editor's, attributed to who is asking.</summary>
    private RequestContext Here() => new RequestContext(WebEditor.Who, ClientRole.Admin, 0u, Guid.NewGuid().ToString("D"), NowMs(), ByteString.Empty);

    private static AdminMutationResult Result(RequestContext ctx, bool ok, long auditId, string after, List<string> lines)
    {
        // The wire takes at most 16 lines; the last says how many more there were.
        if (lines.Count > AdminMutationResult.MaxWarnings)
        {
            int more = lines.Count - (AdminMutationResult.MaxWarnings - 1);
            lines = lines.Take(AdminMutationResult.MaxWarnings - 1).Concat(new[] { "…and " + more.ToString(CultureInfo.InvariantCulture) + " more." }).ToList();
        }
        return new AdminMutationResult
        {
            InReplyToSeq = ctx.Seq,
            Ok = ok,
            OpId = ctx.CorrelationId,
            AuditId = (ulong)Math.Max(0L, auditId),
            AfterJson = WireText.Clip(after, 4096),
            Warnings = lines.Select(l => WireText.Clip(l, 256)).ToList(),
        };
    }
}
