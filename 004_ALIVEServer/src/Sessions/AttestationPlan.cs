using System.Collections.Generic;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Server.Sessions
{
    /// <summary>The assemblies a peer is asked to attest to — both the executable and the wire library.</summary>
    public static class AttestationPlan
    {
        private static readonly string[] Player = { "ALIVE.Client.Player.dll", "ALIVE.Core.dll" };
        private static readonly string[] Admin = { "ALIVE.Client.Admin.dll", "ALIVE.Core.dll" };

        public static IReadOnlyList<string> For(ClientRole role)
        {
            // Any role other than Admin gets the player list. Both lists also name ALIVE.Core.dll.
            return role == ClientRole.Admin ? Admin : Player;
        }
    }
}
