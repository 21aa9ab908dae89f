using System;
using System.Linq;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.World;

/// <summary>
/// The wire handler for <c>creature.hits</c>: feeds the reported hits, and tame hits when they
/// count, to <see cref="KillCredit"/> one entry at a time.
/// </summary>
public static class KillHits
{
    /// <summary>
    /// How many <c>creature.hits</c> frames a connection may send in a minute.
    /// </summary>
    public const int PerMinute = 90;

    /// <summary>
    /// Registers the handler against <paramref name="gateway"/>.
    /// </summary>
    /// <param name="gateway">The dispatch table being populated.</param>
    /// <param name="kills">The credit notebook the hits are counted by.</param>
    public static void Register(SessionGateway gateway, KillCredit kills)
    {
        if (gateway is null)
        {
            throw new ArgumentNullException(nameof(gateway));
        }

        if (kills is null)
        {
            throw new ArgumentNullException(nameof(kills));
        }

        // The limit counts frames, not hits. Every valid uid in an allowed frame is passed on, and
        // a repeated uid is passed once for each time it appears.
        gateway.Register(
            MessageTypes.CreatureHits,
            permission: null,
            perMinute: PerMinute,
            action: "creature.hits",
            ctx =>
            {
                var hits = ctx.Parse(CreatureHits.Read);
                foreach (string uid in hits.Uids)
                {
                    // Uids that fail the check are skipped one by one. The rest of the frame is
                    // still recorded.
                    if (IsUid(uid))
                    {
                        kills.Hit(uid, ctx.PlatformId, tame: false);
                    }
                }

                // Tame hits are recorded only when tames count.
                if (!kills.TamesCount)
                {
                    return null;
                }

                foreach ((string pet, string tamer) in hits.TameHits)
                {
                    // Both uids must pass, so one bad uid drops the whole pair.
                    if (IsUid(pet) && IsUid(tamer))
                    {
                        kills.TameSaid(pet, tamer, ctx.PlatformId);
                    }
                }

                return null;
            });
    }

    /// <summary>A session uid: non-empty, at most 48 characters, printable.</summary>
    private static bool IsUid(string uid) => !string.IsNullOrEmpty(uid)
        && uid.Length <= 48
        && uid.All(c => c is > ' ' and < (char)127);
}
