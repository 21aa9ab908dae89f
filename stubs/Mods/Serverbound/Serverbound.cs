// Stand-in for another mod, Serverbound (the server runs the world's simulation), which can't be had here. Only its
// plug-in id and its transpiler on Pickable.RPC_Pick, whose place among the patches ALIVE's PickFix checks. The
// transpiler reads the method as the patches before it left it: a call, right after the load of Player.m_localPlayer,
// to a method from outside the game's own code needs a player's game, so the server's simulation is turned off.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Serverbound
{
    [BepInPlugin("org.serverbound.valheim", "Serverbound", "1.0.0")]
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
    public sealed class ServerboundPlugin : BaseUnityPlugin
    {
        private static ManualLogSource _log;

        /// <summary>Whether the server runs the world; null before the method was read.</summary>
        private static bool? _simulating;

        private void Awake()
        {
            _log = Logger;
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(ServerboundPlugin));
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = instructions.ToList();
            var player = AccessTools.Field(typeof(Player), nameof(Player.m_localPlayer));
            var client = codes.Zip(codes.Skip(1), (a, b) => (a, b))
                .Where(p => p.a.LoadsField(player) && p.b.operand is MethodInfo m && m.DeclaringType?.Assembly != typeof(Pickable).Assembly)
                .Select(p => (MethodInfo)p.b.operand).FirstOrDefault();
            bool simulating = client == null;
            if (_simulating != simulating)
                _log.LogInfo(simulating ? "Serverbound: the server runs the world."
                    : "Serverbound: Pickable.RPC_Pick calls " + client.DeclaringType.Name + "." + client.Name + " for the local player, so the server's simulation is off.");
            _simulating = simulating;
            return codes;
        }
    }
}
