using System;
using System.Reflection;
using ALIVE.Core.Protocol.Messages;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ALIVE.Client
{
    /// <summary>
    /// Objects the server has made usable: their hover text and use prompt are shown by the
    /// game's own hud, and using one goes to the server instead of the game.
    /// </summary>
    [HarmonyPatch]
    internal static class ObjectPatches
    {
        /// <summary>
        /// Looked up by name; if a field is missing, Look shows nothing of ours.
        /// </summary>
        private static readonly FieldInfo HoverName = AccessTools.Field(typeof(Hud), "m_hoverName");
        private static readonly FieldInfo Crosshair = AccessTools.Field(typeof(Hud), "m_crosshair");
        private static PropertyInfo _text;
        private static bool _failed;

        /// <summary>Using an object of ours: a board opens, anything else speaks to its NPC.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "Interact")]
        private static bool Use(Player __instance, GameObject __0, bool __1)
        {
            // Any exception hands the button back to the game's own Interact.
            try
            {
                if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer) || __0 == null) return true;
                var log = ClientHost.Current?.Protection.ObjectOn(ProtectionPatches.Uid(__0));
                if (log == null) return true; // nothing of ours at the crosshair
                // An object of ours that cannot be used still swallows the button, so the game
                // does nothing with it.
                if (__1 || !log.Usable) return false; // a held button does nothing
                if (log.Board) ClientHost.Current?.UseBoard(log.Id);
                else ClientHost.Current?.TalkTo(log.NpcId, null);
                return false; // ours: the game must not act on the button too
            }
            catch (Exception ex) { Failed(ex); return true; }
        }

        /// <summary>Hover text replaces the piece's own name line; the crosshair turns yellow when it can be used.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static void Look(Hud __instance, Player __0)
        {
            try
            {
                if (__instance == null || __0 == null) return;
                if (HoverName == null) return;
                var hover = __0.GetHoverObject();
                if (hover == null) return;
                var log = ClientHost.Current?.Protection.ObjectOn(ProtectionPatches.Uid(hover));
                if (log == null) return;
                // The text viewer owns the screen while it is open.
                if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return;
                // Name, then an optional hover line, then the use line; $KEY_Use is left for
                // Localize to turn into the bound key.
                string composed = log.Name
                    + (log.Hover.Length > 0 ? "\n<size=85%><color=#d9d2c2>" + log.Hover + "</color></size>" : string.Empty)
                    + (log.Usable ? ("\n[<color=yellow><b>$KEY_Use</b></color>] " + (log.Prompt.Length > 0 ? log.Prompt : "Use")) : string.Empty);
                // Runs after composing, so the key token and any tokens in the name are resolved
                // together.
                composed = Localization.instance != null ? Localization.instance.Localize(composed) : composed;
                // On a gamepad the key is shown as a sprite, which needs no brackets.
                if (ZInput.IsGamepadActive())
                    composed = composed.Replace("[<color=yellow><b><sprite=", "<sprite=").Replace("\"></b></color>]", "\">");

                // Set through System.Reflection because hoverName may be a Text or a TMP text,
                // and both expose `text`.
                var name = HoverName.GetValue(__instance);
                if (name == null) return;
                // Looked up once, from the type of the first hover name seen.
                _text ??= name.GetType().GetProperty("text", typeof(string));
                _text?.SetValue(name, composed);

                // Tinted only for a usable object; nothing here resets the colour.
                if (log.Usable && Crosshair?.GetValue(__instance) is Graphic target)
                    target.color = Color.yellow;
            }
            catch (Exception ex) { Failed(ex); }
        }

        private static void Failed(Exception e)
        {
            // Said once per session.
            if (_failed) return;
            // Never reset, so later failures are silent.
            _failed = true;
            AliveProps.Log?.Warning("ALIVE: a piece that speaks as an object could not be shown or used: " + e.Message);
        }
    }
}
