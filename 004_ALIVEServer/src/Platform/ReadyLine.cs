using System;
using System.Collections.Generic;
using System.Globalization;

namespace ALIVE.Server.Platform;

/// <summary>The one line the world prints after it has found its feet — and the one it prints instead when
/// it has not. It says what is now true of the running server, and when it is not true it says what is the
/// matter and where to look.
///
/// It begins "ALIVE ready:" and is replaced by "ALIVE NOT ready: &lt;one reason&gt;" when the server cannot
/// run. Pure text, so the same settings always yield the same sentence.</summary>
public static class ReadyLine
{
    /// <summary>
    /// Of and Not spell these prefixes out as literals, so a change here must be made there as
    /// well.
    /// </summary>
    public const string Ready = "ALIVE ready:";
    public const string NotReady = "ALIVE NOT ready:";

    /// <summary>The ready line: version, schema, what was published and held back, which patch groups are
    /// on, which clients may join, how kill credit and tames count, attestation, the web editor and the last
    /// backup.</summary>
    public static string Of(string version, int schema, int published, int heldBack, int patchGroups,
        IReadOnlyList<string> patchGroupsOff, bool sameReleaseOnly, bool onlyThoseWhoHurtIt, string attestation,
        bool editorThroughGames, int editorPort, string lastBackup, bool tamesCountForJobs = true,
        bool? deliveriesPayDistanceCarried = null)
    {
        // When OnlyThoseWhoHurtIt is off, tamesCountForJobs is ignored and tames count like any
        // kill.
        string kills = !onlyThoseWhoHurtIt ? "tames count like any kill (OnlyThoseWhoHurtIt is off)"
            : tamesCountForJobs ? "tames count for their follower's jobs" : "tames count for nobody";
        // A null list counts as no groups off.
        int off = patchGroupsOff?.Count ?? 0;
        // A port of zero or less means the editor is not offered on this machine.
        string editor = editorThroughGames && editorPort > 0
            ? "web editor through admins' games and on this machine, port " + Number(editorPort)
            : editorThroughGames ? "web editor through admins' games"
            : editorPort > 0 ? "web editor on this machine, port " + Number(editorPort) : "web editor off";

        // Math.Max stops the count going negative when more groups are listed off than exist, e.g.
        // 3 groups with 5 named off reads "0 of 3". A null deliveriesPayDistanceCarried leaves the
        // deliveries clause out entirely.
        return "ALIVE ready: " + version + ", schema " + Number(schema) + ", " + Number(published)
               + " definitions published" + (heldBack > 0 ? ", " + Number(heldBack) + " held back" : string.Empty)
               + ", " + Number(Math.Max(0, patchGroups - off)) + " of " + Number(patchGroups) + " patch groups on"
               + (off > 0 ? " (off: " + string.Join(", ", patchGroupsOff!) + ")" : string.Empty)
               + ", " + (sameReleaseOnly ? "clients " + version + " only" : "clients of any version")
               + ", " + (onlyThoseWhoHurtIt ? "kill credit to those who hurt it" : "kill credit to everyone near")
               + ", " + kills
               + (deliveriesPayDistanceCarried.HasValue ? ", " + Deliveries(deliveriesPayDistanceCarried.Value) : string.Empty)
               + ", attestation " + attestation
               + ", " + editor
               + ", " + (string.IsNullOrEmpty(lastBackup) ? "no backup yet" : "backup " + lastBackup) + ".";
    }

    /// <summary>Not ready: the version that is off and one reason, folded onto a single line.</summary>
    public static string Not(string version, string why)
    {
        // CR and LF become spaces so the reason stays on one line. Trailing dots and spaces are
        // trimmed because the sentence adds its own full stop, e.g. "disk full.\n" becomes "disk
        // full".
        string reason = (why ?? string.Empty).Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal).Trim().TrimEnd('.', ' ');
        // Null, empty or whitespace-only reasons still give a readable sentence.
        if (reason.Length == 0) reason = "the reason is not known";
        return "ALIVE NOT ready: " + version + " is off for this session: " + reason
               + ". See the lines above.";
    }


    /// <summary>What a delivery pays for, said for this session, so which rule is running is never a
    /// guess.</summary>
    public static string Deliveries(bool payDistanceCarried) =>
        payDistanceCarried ? "deliveries pay for the distance carried" : "deliveries pay the posted distance";

    // Invariant culture so the text is byte-identical wherever the server runs.
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
