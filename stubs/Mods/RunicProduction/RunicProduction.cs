// Stand-in for another mod, Runic Production (production wisps), which can't be had here. Only its plug-in id and the
// patch that ALIVE's PickFix undoes: a transpiler that puts a call to its wisp pick effect for the local player, right
// after the load of Player.m_localPlayer, at the top of Pickable.RPC_Pick.
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace RunicProduction
{
    [BepInPlugin("examplemodder.RunicProduction", "Runic Production", "1.0.0")]
    public sealed class RunicPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(Patches.ProductionWispPickEffectPatch));
        }
    }
}

namespace RunicProduction.Patches
{
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
    public static class ProductionWispPickEffectPatch
    {
        // if (Player.m_localPlayer != null) EffectPlayer(Player.m_localPlayer); before the method's own code.
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator il)
        {
            var player = AccessTools.Field(typeof(Player), nameof(Player.m_localPlayer));
            var own = il.DefineLabel();
            yield return new CodeInstruction(OpCodes.Ldsfld, player);
            yield return new CodeInstruction(OpCodes.Brfalse, own);
            yield return new CodeInstruction(OpCodes.Ldsfld, player);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ProductionWispPickEffectPatch), nameof(EffectPlayer)));
            yield return new CodeInstruction(OpCodes.Pop);
            bool first = true;
            foreach (var code in instructions)
            {
                if (first) code.labels.Add(own);
                first = false;
                yield return code;
            }
        }

        /// <summary>The wisp's effect at the player who picked; gives back the player's object it played at.</summary>
        public static ZDOID EffectPlayer(Player player)
        {
            RunicPlugin.Log.LogInfo("Runic Production: a wisp's pick effect at " + player.GetPlayerName() + ".");
            return player.GetZDOID();
        }
    }
}
