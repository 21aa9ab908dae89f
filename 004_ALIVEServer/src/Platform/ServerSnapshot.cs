/*
 * Turns a running ServerHost into plain text lines for reading: loaded content, online sessions,
 * NPC placements with their live positions and behaviour, gathered talks, day spots, spawner
 * placements, open lairs and the count of living creatures. Lines is an iterator, so nothing is
 * read from the host until the caller enumerates it, and each section queries the host only when
 * enumeration reaches it. Long lists are capped, while each section's count line still gives the
 * full total. Numbers are written with the invariant culture so the text reads the same on any
 * machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.World;

namespace ALIVE.Server.Platform;

/// <summary>What the server knows, as text — loaded content, who is online, NPC placements, talks, spots,
/// spawners, open lairs and living creatures, one line each.</summary>
public static class ServerSnapshot
{
    /// <summary>How many NPC placements a snapshot names.</summary>
    public const int MostPlacements = 400;

    /// <summary>The snapshot lines themselves, one per line.</summary>
    public static IEnumerable<string> Lines(ServerHost? host)
    {
        // With no host the sequence is simply empty rather than an error line.
        if (host is null) yield break;

        // Missing content costs only this one line; the sections below are still produced from the
        // store and other services.
        PackLoadResult? content = host.Content.Current;
        if (content is null) yield return "content: not loaded yet";
        else
        {
            yield return "content: "
                         + string.Join(", ", content.Packs.Select(p => p.Id + " " + p.Version))
                         + "; " + content.Published.Count.ToString(CultureInfo.InvariantCulture) + " published, "
                         + content.Quarantined.Count.ToString(CultureInfo.InvariantCulture) + " held back; "
                         + content.Report.ErrorCount.ToString(CultureInfo.InvariantCulture) + " error(s), "
                         + content.Report.WarningCount.ToString(CultureInfo.InvariantCulture) + " warning(s); generation "
                         + host.Content.Generation.ToString(CultureInfo.InvariantCulture);
            // Published keys are grouped by kind, with groups ordered by the kind's text. Each
            // group names at most 60 keys, sorted ordinally, and adds " …" when there are more, so
            // a kind with 75 keys shows 60 names and the ellipsis.
            foreach (var group in content.Published.Keys.GroupBy(k => k.Kind).OrderBy(g => g.Key.ToString(), StringComparer.Ordinal))
                yield return "content: " + group.Key + ": " + string.Join(", ", group.Select(k => k.ToString())
                    .OrderBy(s => s, StringComparer.Ordinal).Take(60)) + (group.Count() > 60 ? " …" : string.Empty);
            // Only the first 40 held-back definitions are named, in their stored order; the total
            // was already given in the summary line.
            foreach (var held in content.Quarantined.Take(40))
                yield return "content: held back: " + held.Definition.Id + " (" + held.Pack + "/" + held.File + ")";
        }

        // Without a gateway the online line is left out altogether, which is different from the
        // "nobody" line printed for an empty session list.
        ALIVE.Server.Sessions.SessionGateway? gateway = host.Gateway;
        if (gateway is not null)
        {
            IReadOnlyList<SessionListItem> online = gateway.Sessions(includeAttestation: false);
            // A role of 2 reads as admin and any other value as player; an empty name is dropped
            // and an empty mod version shows as "?".
            yield return "online: " + (online.Count == 0 ? "nobody"
                : string.Join("; ", online.Select(s => (s.Name.Length > 0 ? s.Name + " " : string.Empty)
                    + "(" + s.PlatformId + "): ALIVE " + (s.ModVersion.Length > 0 ? s.ModVersion : "?")
                    + (s.ClientRole == 2 ? " admin" : " player") + ", "
                    + StateWord(s.State))));
        }

        // Disabled placements are fetched too, so the count includes them, and each one is marked
        // (OFF) below.
        IReadOnlyList<NpcPlacementRecord> placements = host.Store.Placements(includeDisabled: true);
        yield return "npc placements: " + placements.Count.ToString(CultureInfo.InvariantCulture);
        // Sorted by NPC id, then placement number, so the capped list is stable from one snapshot
        // to the next.
        foreach (NpcPlacementRecord p in placements.OrderBy(p => p.NpcId, StringComparer.Ordinal).ThenBy(p => p.PlacementId).Take(MostPlacements))
        {
            // A null definition means the placement's NPC id is not among the published NPCs;
            // objects get a short description with no schedule, chatter or turning details.
            NpcDefinition? npc = host.Placements.Npc(p.NpcId);
            (double x, double y, double z) at = host.Life.Position(p);
            string living = npc is null ? "NOT PUBLISHED"
                : npc.NpcKind == NpcKind.Object ? "an object"
                : (npc.Behavior.Moves ? "day: " + Short(host.Life.PlanTimetableText(p.PlacementId)) : "stays where placed")
                  + (npc.Behavior.Lines.Count > 0
                      ? "; " + npc.Behavior.Lines.Count.ToString(CultureInfo.InvariantCulture) + " line(s) "
                        + (npc.Behavior.ChatterAlways ? "whether or not a player is near"
                            : npc.Behavior.ChatterOnlyGathering ? "only when gathering" : "when a player is near")
                        + ", every ~" + npc.Behavior.ChatterEvery.ToString(CultureInfo.InvariantCulture) + " s"
                        + ", heard within " + npc.Behavior.ChatterHeard.ToString(CultureInfo.InvariantCulture) + " m"
                      : "; no lines")
                  + Turns(npc);
            // The stored placement point and the current position from Life are both shown, so an
            // NPC that has wandered off is visible at a glance.
            yield return "npc #" + p.PlacementId.ToString(CultureInfo.InvariantCulture) + " " + p.NpcId
                         + (npc is not null ? " \"" + npc.Envelope.DisplayName + "\"" : string.Empty)
                         + (p.Enabled ? string.Empty : " (OFF)")
                         + " placed at " + Where(p.X, p.Y, p.Z) + ", now at " + Where(at.x, at.y, at.z)
                         + (p.ZdoId.Length > 0 ? ", object " + p.ZdoId : ", NO OBJECT YET")
                         + "; " + living;
        }

        // The stories that need their people gathered, and whether everyone the story speaks for is here.
        foreach (NpcTalkDefinition talk in host.Talks.Talks())
        {
            // For each speaker, this takes the first enabled placement that already has an object;
            // the list stays index-aligned with Speakers, which the indexed Where below relies on.
            List<NpcPlacementRecord?> cast = talk.Speakers
                .Select(s => placements.FirstOrDefault(p => p.Enabled && p.ZdoId.Length > 0
                    && string.Equals(p.NpcId, s.ToString(), StringComparison.Ordinal))).ToList();
            string gathered;
            // If any speaker lacks such a placement, only the missing speakers are listed and no
            // distance is measured.
            if (cast.Any(c => c is null)) gathered = "not all placed: " + string.Join(", ",
                talk.Speakers.Where((s, i) => cast[i] is null).Select(s => s.ToString()));
            else
            {
                List<(double x, double y, double z)> spots = cast.Select(c => host.Life.Position(c!)).ToList();
                // The widest pairwise distance among the speakers: at (0,0,0), (3,4,0) and (0,0,1)
                // it is 5.0 m, and a single speaker gives 0.0.
                double widest = 0;
                for (int i = 0; i < spots.Count; i++)
                    for (int j = i + 1; j < spots.Count; j++) widest = Math.Max(widest, Math.Sqrt(Sq(spots[i], spots[j])));
                gathered = "speakers " + widest.ToString("0.0", CultureInfo.InvariantCulture)
                           + " m apart now (placements " + string.Join(", ", cast.Select(c => "#" + c!.PlacementId.ToString(CultureInfo.InvariantCulture))) + ")";
            }
            // Empty trigger phrases are filtered out, but one of the two "when the story starts
            // it" phrases is always present, so the list is never empty.
            yield return "talk " + talk.Id + " \"" + talk.Envelope.DisplayName + "\": "
                         + string.Join(" + ", talk.Speakers.Select(s => s.ToString())) + "; plays "
                         + string.Join(", ", new[] { talk.WhenTheyMeet ? "when they meet (within 6 m)" : string.Empty,
                               talk.WhenAPlayerComesNear ? "when a player comes near (they within 12 m)" : string.Empty,
                               talk.StartedAtOnce ? "at once when the story starts it" : "when the story starts it, for that player" }
                           .Where(x => x.Length > 0)) + "; heard within " + talk.Heard.ToString(CultureInfo.InvariantCulture)
                         + " m; again after " + talk.AgainAfter.ToString(CultureInfo.InvariantCulture) + " s; "
                         + talk.Lines.Count.ToString(CultureInfo.InvariantCulture) + " line(s); " + gathered;
            // Each warning that Talks reports for this talk follows it on its own line.
            foreach (string warning in host.Talks.Warnings(talk)) yield return "talk " + talk.Id + ": " + warning;
        }

        // Only the first 80 day spots are named; the count covers them all.
        IReadOnlyList<SpotRecord> daySpots = host.Places.DaySpots;
        yield return "spots: " + daySpots.Count.ToString(CultureInfo.InvariantCulture)
                     + (daySpots.Count == 0 ? string.Empty : " — " + string.Join("; ",
                         daySpots.Take(80).Select(s => s.Key + " (" + s.Kind + ") at " + Where(s.X, s.Y, s.Z))));
        // Spawner placements follow the same 80-entry cap, with the spot key and (OFF) added only
        // when they apply.
        IReadOnlyList<SpawnerPlacementRecord> spawners = host.Store.SpawnerPlacements();
        yield return "spawner placements: " + spawners.Count.ToString(CultureInfo.InvariantCulture)
                     + (spawners.Count == 0 ? string.Empty : " — " + string.Join("; ",
                         spawners.Take(80).Select(s => "#" + s.PlacementId.ToString(CultureInfo.InvariantCulture) + " " + s.SpawnerId + " at "
                             + Where(s.X, s.Y, s.Z) + (s.SpotKey.Length > 0 ? " on " + s.SpotKey : string.Empty)
                             + (s.Enabled ? string.Empty : " (OFF)"))));

        // A lair is located by its named spot when one is set, otherwise by its three coordinates,
        // and its radius is rounded to whole metres.
        IReadOnlyList<ALIVE.Server.World.LairStep> lairs = host.Watch.Lairs();
        yield return "open lairs: " + lairs.Count.ToString(CultureInfo.InvariantCulture)
                     + (lairs.Count == 0 ? string.Empty : " — " + string.Join("; ", lairs.Take(40).Select(l =>
                         l.QuestId + "/" + l.ObjectiveId + " for " + l.PlatformId + ": " + l.Lair.Creature
                         + " at " + (l.Lair.Spot is { } spot ? spot.ToString() : Where(l.Lair.At[0], l.Lair.At[1], l.Lair.At[2]))
                         + " within " + l.Lair.Within.ToString("0", CultureInfo.InvariantCulture) + " m")));

        IReadOnlyList<AliveCreatureRecord> creatures = host.Store.AliveCreatures();
        yield return "creatures alive: " + creatures.Count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Whether an NPC turns to a nearby player when standing still, and whether a player in its path
    /// stops it.</summary>
    private static string Turns(NpcDefinition npc)
    {
        // A face range of zero or less reads as not turning; the stop-for-players phrase is added
        // only for NPCs that move.
        double faceRange = ALIVE.Server.World.NpcLook.For(npc).FaceRange;
        return (faceRange > 0 ? "; standing still, turns to a player within " + faceRange.ToString("0.#", CultureInfo.InvariantCulture) + " m" : "; does not turn to players")
               + (npc.Behavior.Moves ? (npc.Behavior.StopForPlayers ? "; a player within 3 m stops them" : "; walks on past players") : string.Empty);
    }

    /// <summary>
    /// State values outside 0 to 4 are printed as their raw number instead of being hidden.
    /// </summary>
    private static string StateWord(byte state) => state switch
    {
        0 => "connecting",
        1 => "attesting",
        2 => "ready",
        3 => "denied",
        4 => "closed",
        _ => "state " + state.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>The planner's line, shortened enough to read in one line.</summary>
    private static string Short(string? text)
    {
        // Timetable text is cut to 300 characters plus an ellipsis so one NPC cannot stretch its
        // line without limit.
        if (string.IsNullOrEmpty(text)) return "(none yet)";
        return text!.Length <= 300 ? text : text[..300] + "…";
    }

    /// <summary>
    /// Coordinates are written with one decimal place, for example "12.0, 30.5, -4.3".
    /// </summary>
    private static string Where(double x, double y, double z) =>
        x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + y.ToString("0.0", CultureInfo.InvariantCulture) + ", " + z.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// This is the squared distance; the talk gathering check takes its square root.
    /// </summary>
    private static double Sq((double x, double y, double z) a, (double x, double y, double z) b) =>
        (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z);
}
