using System;
using System.Globalization;
using System.Reflection;
using ALIVE.Core.Places;
using ALIVE.Core.Protocol.Messages;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>The protection checks the whole server is enforced through.</summary>
    /// <remarks>
    ///   Every one is a Harmony prefix that sits in front of a single action and runs
    ///   before the game does it. Deciding is left to <c>ProtectionView</c> in core;
    ///   this file only finds the thing being acted on, asks, and either lets the game
    ///   carry on or tells the player it is not theirs.
    ///
    ///   <para>A failure in here never blocks anything: the game must still play if a
    ///   patch cannot work out what it is looking at. So every patch catches, logs once,
    ///   and hands back to the original method.</para>
    /// </remarks>
    [HarmonyPatch]
    internal static class ProtectionPatches
    {
        // The same message is not repeated more often than this, in seconds.
        private const float SayEvery = 2.5f;

        /// <summary>
        /// Set once and never reset, so only the first failure of the session is logged.
        /// </summary>
        private static bool _saidFailed;
        private static string _said = string.Empty;
        /// <summary>
        /// Starts well in the past so the very first message is never treated as a repeat. At a
        /// Time.time of 0 the gap is already 10 seconds, past SayEvery.
        /// </summary>
        private static float _saidAt = -10f;

        // The private field the game actually builds against.
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        /// <summary>
        /// Null if the method cannot be found; GhostColour then does nothing.
        /// </summary>
        private static readonly MethodInfo GhostValid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new[] { typeof(bool) });

        /// <summary>
        /// When this static flag is set, terrain ops are only previews, and Dig lets them through.
        /// </summary>
        private static readonly FieldInfo PreviewOnly =
            AccessTools.Field(typeof(TerrainOp), "m_forceDisableTerrainOps");

        /// <summary>
        /// Null when there is no client host, which the patches treat the same as not yet known:
        /// the game goes ahead.
        /// </summary>
        private static ProtectionView View => ClientHost.Current?.Protection;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static bool Place(Player __instance, Piece __0, ref bool __result)
        {
            try
            {
                // Only the local player's own actions are checked here.
                if (__instance == null || __instance != Player.m_localPlayer) return true;
                var view = View;
                // Until the view is known, nothing is held back.
                if (view is not { Known: true }) return true;

                var ghost = Ghost.Invoke(__instance);
                // The ghost is where the piece would land; the player's own position is used only
                // when there is no ghost.
                var spot = ghost != null ? ghost.transform.position : __instance.transform.position;
                var refusal = view.HeldBack(RuleFor(__0), spot.x, spot.y, spot.z);
                if (refusal == null) return true;
                Say(refusal.Message);
                // Skipping the original and setting the result to false reports the placement as
                // failed.
                __result = false;
                return false;
            }
            catch (Exception e) { Failed(e); return true; }
        }

        // <summary>
        //   Marks the placement ghost as invalid where the server would refuse the build,
        //   so the refusal shows before the player tries to place it.
        // </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void GhostColour(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || GhostValid == null) return;
                var view = View;
                // Admins get no marking.
                if (view is not { Known: true } || view.Admin) return;
                var ghost = Ghost.Invoke(__instance);
                if (ghost == null || !ghost.activeSelf) return;

                var p = ghost.transform.position;
                // This only ever marks the ghost invalid, never valid, so the game's own verdict
                // on an invalid ghost stands.
                if (view.HeldBack(RuleFor(ghost.GetComponent<Piece>()), p.x, p.y, p.z) != null)
                    GhostValid.Invoke(__instance, new object[] { false });
            }
            catch (Exception e) { Failed(e); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        private static bool Remove(Player __instance, Piece __0, ref bool __result)
        {
            try { if (!RemovalHeld(__instance, __0)) return true; __result = false; return false; }
            catch (Exception e) { Failed(e); return true; }
        }

        /// <summary>The same refusals <see cref="Remove"/> answered with, exposed so
        /// the end-of-line removal check can report one instead of removing.</summary>
        internal static bool RemovalHeld(Player player, Piece piece)
        {
            if (player == null || player != Player.m_localPlayer || piece == null) return false;
            var view = View;
            if (view is not { Known: true } || view.Admin) return false;

            // An empty uid means the piece is not networked, so the lock check is skipped and only
            // the area rule applies.
            var uid = Uid(piece.gameObject);
            if (uid.Length > 0 && view.IsLocked(uid))
            {
                Say("It is locked, and cannot be taken down.");
                return true;
            }
            var pos = piece.transform.position;
            var refusal = view.HeldBack(2, pos.x, pos.y, pos.z);
            if (refusal == null) return false;
            Say(refusal.Message);
            return true;
        }

        /// <summary>
        /// Turns a removal that was allowed back into a refusal when <see cref="RemovalHeld"/>
        /// holds it back.
        /// </summary>
        internal static void PlantEverythingCanRemove(Piece piece, Player instance, ref bool __result)
        {
            try
            {
                // This can only narrow: a removal the game already refused is left alone, and no
                // message is shown for it.
                if (__result && RemovalHeld(instance, piece)) __result = false;
            }
            catch (Exception e) { Failed(e); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainOp), "Awake")]
        private static bool Dig(TerrainOp __instance)
        {
            try
            {
                // The is-true pattern also covers a missing field or a value that is not a bool,
                // and those count as a real dig.
                if (PreviewOnly is { IsStatic: true } flag && flag.GetValue(null) is true) return true;
                var view = View;
                // This applies to every terrain op on this client once a local player exists, not
                // only the local player's.
                if (__instance == null || view is not { Known: true } || Player.m_localPlayer == null) return true;
                var p = __instance.transform.position;
                var refusal = view.HeldBack(8, p.x, p.y, p.z);
                if (refusal == null) return true;
                Say(refusal.Message);
                // Awake is skipped, so the object is destroyed rather than left unapplied in the
                // world.
                UnityEngine.Object.Destroy(__instance.gameObject);
                return false;
            }
            catch (Exception e) { Failed(e); return true; }
        }

        // Every kind of thing that can be opened goes through Open with its own rule, so the
        // checks sit in a single place.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "Interact")]
        private static bool Chest(Container __instance, Humanoid __0, bool __1, ref bool __result)
        {
            return Open(__instance, __0, __1, 16, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Door), "Interact")]
        private static bool Doorway(Door __instance, Humanoid __0, bool __1, ref bool __result)
        {
            return Open(__instance, __0, __1, 32, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemStand), "Interact")]
        private static bool StandTake(ItemStand __instance, Humanoid __0, bool __1, ref bool __result)
        {
            return Open(__instance, __0, __1, 64, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemStand), "UseItem")]
        private static bool StandPut(ItemStand __instance, Humanoid __0, ref bool __result)
        {
            // UseItem has no hold flag, so false is passed and any refusal is always shown.
            return Open(__instance, __0, false, 64, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TeleportWorld), "Interact")]
        private static bool PortalUse(TeleportWorld __instance, Humanoid __0, bool __1, ref bool __result)
        {
            return Open(__instance, __0, __1, 128, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        private static bool PortalGo(TeleportWorld __instance, Player __0)
        {
            try
            {
                // Teleport returns nothing, so returning false simply stops the trip.
                if (__instance == null || __0 == null || __0 != Player.m_localPlayer) return true;
                var view = View;
                if (view is not { Known: true }) return true;

                var at = __instance.transform.position;
                var refusal = view.HeldBack(128, at.x, at.y, at.z);
                if (refusal != null)
                {
                    Say(refusal.Message);
                    return false;
                }
                // Paying is not offered here. The message sends the player back to the portal's
                // interact, where Open hands the key over.
                var answer = view.TryOpen(Uid(__instance.gameObject), Carried, out var key);
                if (answer == LockAnswer.Open) return true;
                Say(answer == LockAnswer.HandOver ? Ask(key) + " Use the portal to hand it over." : key.Message);
                return false;
            }
            catch (Exception e) { Failed(e); return true; }
        }

        private static bool Open(Component thing, Humanoid who, bool hold, ushort rule, ref bool result)
        {
            try
            {
                if (thing == null || who == null || who != Player.m_localPlayer) return true;
                var view = View;
                if (view is not { Known: true }) return true;

                var at = thing.transform.position;
                var refusal = view.HeldBack(rule, at.x, at.y, at.z);
                if (refusal != null)
                {
                    // The refusal still applies while the key is held, but the message is only
                    // shown on a plain press.
                    if (!hold) Say(refusal.Message);
                    result = false;
                    return false;
                }

                var stand = who.transform.position;
                // Only the player's x and z are passed for where they stand.
                var answer = view.TryOpen(Uid(thing.gameObject), Carried, out var key, stand.x, stand.z);
                if (answer == LockAnswer.Open) return true;
                result = false;
                // Holding the key never offers a hand-over, so the offer comes once per press.
                if (hold) return false;
                if (answer == LockAnswer.HandOver) ClientHost.Current?.HandOver(key, Ask(key));
                else Say(key.Message);
                return false;
            }
            catch (Exception e) { Failed(e); return true; }
        }

        // A piece that changes the ground is a dig; anything else is a build.
        private static ushort RuleFor(Piece piece)
        {
            // A null piece counts as a build.
            if (piece == null || piece.GetComponent<TerrainOp>() == null) return 1;
            return 8;
        }

        internal static string Uid(GameObject go)
        {
            if (go == null) return string.Empty;
            var net = go.GetComponentInParent<ZNetView>();
            if (net == null || !net.IsValid()) return string.Empty;
            var zdo = net.GetZDO();
            if (zdo == null) return string.Empty;
            // Uses the invariant culture so the uid reads the same on every locale. For example,
            // UserID 12 and ID 345 give "12:345".
            return zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture);
        }

        private static int Carried(string item)
        {
            return new GameTill().Carried(item);
        }

        private static string Ask(LockItem lockItem)
        {
            // For example, a KeyCount of 3 gives "Give 3 <item name> to open it?".
            return "Give " + lockItem.KeyCount.ToString() + " " + ItemName(lockItem.KeyItem) + " to open it?";
        }

        internal static string ItemName(string prefab)
        {
            try
            {
                var go = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
                var drop = go == null ? null : go.GetComponent<ItemDrop>();
                // Falls back to the prefab name whenever the item or its drop cannot be found.
                if (drop == null) return prefab;
                var name = drop.m_itemData.m_shared.m_name;
                return Localization.instance != null ? Localization.instance.Localize(name) : name;
            }
            catch (Exception)
            {
                return prefab;
            }
        }

        internal static void Say(string text)
        {
            var player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(text)) return;
            // Only identical text within SayEvery is suppressed. Different text shows at once, and
            // the same text shows again after 2.5 seconds.
            if (string.Equals(text, _said, StringComparison.Ordinal) && Time.time - _saidAt < SayEvery) return;
            _said = text;
            _saidAt = Time.time;
            player.Message(MessageHud.MessageType.Center, text);
        }

        private static void Failed(Exception e)
        {
            if (_saidFailed) return;
            _saidFailed = true;
            AliveProps.Log?.Warning("ALIVE: a protection check failed and let the game go ahead: " + e.Message);
        }
    }
}
