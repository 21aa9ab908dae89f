/*
 * Patches Pickable.RPC_Pick through HarmonyLib, but only when BepInEx's Chainloader lists the
 * plugin keyed by RunicProduction, and the transpiler edits the code only when the plugin keyed by
 * Serverbound is loaded too. Apply installs the transpiler once the plugins are known and stores
 * the log that the other two methods share. The transpiler looks for a single call to an
 * EffectPlayer method of a ProductionWispPickEffectPatch type, made right after
 * Player.m_localPlayer is loaded, and turns it into a call to Character.GetZDOID. CheckOrder,
 * which needs the patches to be in place already, reads Harmony's patch info to see whether a
 * Serverbound transpiler runs first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ALIVE.Core.Abstractions;
using BepInEx.Bootstrap;

namespace ALIVE.Server.Adapter
{
    /// <summary>Makes Runic Production and Serverbound stop fighting over Pickable.RPC_Pick. When both are loaded, the
    /// transpiler replaces Runic Production's call to its wisp pick effect, made right after Player.m_localPlayer is loaded,
    /// with a call to Character.GetZDOID, so the pick effect is the game's again. CheckOrder warns when Serverbound's
    /// transpiler runs ahead of this one.</summary>
    internal static class PickFix
    {
        internal const string RunicProduction = "examplemodder.RunicProduction";
        internal const string Serverbound = "org.serverbound.valheim";

        /// <summary>
        /// Owner id of the patch; CheckOrder finds ALIVE's transpiler by comparing owners with this
        /// exact string.
        /// </summary>
        internal const string HarmonyId = "com.calronex.alive.server.pickfix";

        static IAliveLog _log;
        /// <summary>
        /// This flag and _saidNotFound are set after the first success or miss message, because
        /// Harmony runs a transpiler again each time any patch on the method is added, and each
        /// message should appear only once.
        /// </summary>
        static bool _saidChanged;
        static bool _saidNotFound;
        /// <summary>
        /// Set before any other check, so CheckOrder does its work at most once, even when a plugin
        /// is missing.
        /// </summary>
        static bool _checked;

        /// <summary>Called once after the mods have loaded, when Runic Production's GUID can be looked for.</summary>
        internal static void Apply(IAliveLog log)
        {
            _log = log;
            // Without the plugin keyed by RunicProduction there is nothing to give back, so no
            // patch is made.
            if (!Chainloader.PluginInfos.ContainsKey(RunicProduction)) return;
            var method = AccessTools.Method(typeof(Pickable), nameof(Pickable.RPC_Pick));
            if (method == null)
            {
                log.Info("ALIVE: this game has no Pickable.RPC_Pick, so ALIVE's fix for Runic Production and Serverbound has nothing to do.");
                return;
            }
            try
            {
                // A failure to patch is logged as a warning and not rethrown.
                new Harmony(HarmonyId).Patch(method, transpiler: new HarmonyMethod(typeof(PickFix), nameof(Transpiler)) { priority = Priority.Normal });
            }
            catch (Exception e)
            {
                log.Warning("ALIVE: the fix for Runic Production and Serverbound could not be applied (" + e.Message + "); Serverbound may turn its simulation off.");
            }
        }

        /// <summary>Warns, once, when a Serverbound transpiler on Pickable.RPC_Pick runs before ALIVE's.</summary>
        internal static void CheckOrder()
        {
            if (_checked) return;
            _checked = true;
            if (!Chainloader.PluginInfos.ContainsKey(RunicProduction) || !Chainloader.PluginInfos.ContainsKey(Serverbound)) return;
            try
            {
                var method = AccessTools.Method(typeof(Pickable), nameof(Pickable.RPC_Pick));
                var info = method == null ? null : Harmony.GetPatchInfo(method);
                if (info == null) return;
                // Harmony applies transpilers from the highest priority down, and by registration
                // index within one priority, and this sort mirrors that order. Example: a
                // Serverbound transpiler at Priority.High (600) sorts before ALIVE's at
                // Priority.Normal (400), so theirs is 0 and ours is 1, and the warning fires.
                var order = info.Transpilers.OrderByDescending(p => p.priority).ThenBy(p => p.index).ToList();
                int ours = order.FindIndex(p => string.Equals(p.owner, HarmonyId, StringComparison.Ordinal));
                // Any owner containing serverbound, in any case, counts as theirs; FindIndex gives
                // -1 when no owner matches, and then no warning is made.
                int theirs = order.FindIndex(p => p.owner != null && p.owner.Contains("serverbound", StringComparison.OrdinalIgnoreCase));
                if (ours >= 0 && theirs >= 0 && theirs < ours)
                {
                    _log?.Warning("ALIVE: Serverbound loaded before ALIVE; its simulation will be off. Runic Production's pick effect could not be given back to the game in time.");
                }
            }
            catch (Exception e)
            {
                _log?.Info("ALIVE: could not read the order of the patches on Pickable.RPC_Pick (" + e.Message + ").");
            }
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = instructions.ToList();
            // Checked each time the transpiler runs; without Serverbound the instructions pass
            // through unchanged.
            if (!Chainloader.PluginInfos.ContainsKey(Serverbound)) return codes;
            var player = AccessTools.Field(typeof(Player), nameof(Player.m_localPlayer));
            var zdoId = AccessTools.Method(typeof(Character), nameof(Character.GetZDOID));

            var found = new List<int>();
            // Stops one short of the end so that codes[i + 1] always exists. The callee is matched
            // by its name and its declaring type's name, since that type isn't referenced
            // directly.
            for (int i = 0; i + 1 < codes.Count; i++)
            {
                if (!codes[i].LoadsField(player)) continue;
                if (codes[i + 1].operand is MethodInfo m && m.Name == "EffectPlayer"
                    && m.DeclaringType != null && m.DeclaringType.Name == "ProductionWispPickEffectPatch")
                {
                    found.Add(i + 1);
                }
            }
            // Exactly one match is required; with none, or with two or more, the method is left as
            // it was and the count is logged, for example "2 time(s)".
            if (found.Count != 1 || zdoId == null)
            {
                if (!_saidNotFound)
                {
                    _log?.Info("ALIVE: Runic Production's pick-effect call was found " + found.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " time(s) in Pickable.RPC_Pick, so ALIVE's fix for Serverbound changed nothing.");
                }
                _saidNotFound = true;
                return codes;
            }
            var call = found[0];
            // The loaded local player stays on the stack and becomes the instance for GetZDOID, a
            // virtual call on Character, so only this instruction changes and none are added or
            // removed, which keeps the labels on the surrounding instructions in place.
            codes[call].opcode = OpCodes.Callvirt;
            codes[call].operand = zdoId;
            if (!_saidChanged)
            {
                _log?.Info("ALIVE: Runic Production's pick effect is the game's again on this server, so Serverbound can run the world.");
            }
            _saidChanged = true;
            return codes;
        }
    }
}
