using System;
using ALIVE.Core;

namespace ALIVE.Server.Sessions;

/// <summary>ALIVE's own plugin ids, today's and those from before 0.61.0.</summary>
public static class AliveGuid
{
    private const string Prefix = "com.calronex.alive.";
    // The ids before 0.61.0 (AliveOldGuid); their settings are still carried over.
    private const string OldPrefix = "net.melralia.alive.";
    private const string Player = "client.player";
    private const string Admin = "client.admin";

    public static bool IsAlive(string id) =>
        id != null && (id.StartsWith(Prefix, StringComparison.Ordinal) || IsOld(id));

    public static bool IsOld(string id) => id != null && id.StartsWith(OldPrefix, StringComparison.Ordinal);

    public static bool IsPlayer(string id) => id == Prefix + Player || id == AliveOldGuid.Player;

    public static bool IsAdmin(string id) => id == Prefix + Admin || id == AliveOldGuid.Admin;
}
