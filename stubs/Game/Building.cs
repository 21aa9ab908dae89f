// Stand-in for the game: building and taking down pieces. The pieces a player builds (a wall, a door, an item stand, a
// portal, levelling the ground, and a smelter, a cooking station and a fermenter with the items they work), the
// placing of a piece where its ghost stands (Player.TryPlacePiece) and the taking down of the piece looked at
// (Player.RemovePiece, through CheckCanRemovePiece); and the script steps (see stubs/Script.cs) that do both as a
// person does with the hammer: build PIECE [X Z] and remove NAME.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ALIVE.Stubs;
using UnityEngine;

public partial class Player
{
    /// <summary>Who built a piece, as the piece keeps it.</summary>
    public long GetPlayerID() => ZNet.GetUID();

    // The piece is made where its ghost stands, and keeps who built it.
    private bool PlacePiece(Piece piece)
    {
        if (m_placementGhost == null) return false;
        var made = UnityEngine.Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        made.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, GetPlayerID());
        Debug.Log("[game] " + m_playerName + " builds " + piece.name + " " + (made.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ToString() ?? string.Empty)
            + " at " + made.transform.position);
        return true;
    }

    /// <summary>Takes down the piece looked at, when the game lets this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        var piece = m_hovering == null ? null : m_hovering.GetComponentInParent<Piece>();
        if (piece == null || !CheckCanRemovePiece(piece)) return false;
        Debug.Log("[game] " + m_playerName + " takes down " + Utils.GetPrefabName(piece.gameObject) + " " + piece.GetComponent<ZNetView>()?.GetZDO()?.m_uid);
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    internal void SetPlacementGhost(GameObject ghost) => m_placementGhost = ghost;
}

namespace ALIVE.Stubs
{
    public static class BuildSteps
    {
        [ModuleInitializer]
        internal static void Add()
        {
            Script.Steps["build"] = Build;
            Script.Steps["remove"] = Remove;
        }

        /// <summary>The pieces a player can build, beside the chest and the sign.</summary>
        internal static void Pieces(Func<string, Type[], GameObject> prefab)
        {
            Named("wood_wall", "$piece_woodwall", prefab("wood_wall", new[] { typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(WearNTear) }));
            Named("wood_door", "$piece_wooddoor", prefab("wood_door", new[] { typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(Door), typeof(WearNTear) }));
            Named("itemstand", "$piece_itemstand", prefab("itemstand", new[] { typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(ItemStand), typeof(WearNTear) }));
            Named("portal_wood", "$piece_portal", prefab("portal_wood", new[] { typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(TeleportWorld), typeof(WearNTear) }));
            // Levelling the ground changes the ground where it is placed, and is no object of its own.
            Named("level_ground", "$piece_levelground", prefab("level_ground", new[] { typeof(Piece), typeof(TerrainOp) }));
            // The stations, each with one conversion of the game's items.
            var smelter = prefab("smelter", new[] { typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(Smelter), typeof(WearNTear) });
            Named("smelter", "$piece_smelter", smelter);
            smelter.GetComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = Item("CopperOre"), m_to = Item("Copper") });
            var cooking = prefab("piece_cookingstation", new[] { typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(CookingStation), typeof(WearNTear) });
            Named("piece_cookingstation", "$piece_cookingstation", cooking);
            // Two slots; nothing is drawn on them.
            cooking.GetComponent<CookingStation>().m_slots = new Transform[2];
            cooking.GetComponent<CookingStation>().m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("RawMeat"), m_to = Item("CookedMeat") });
            var fermenter = prefab("fermenter", new[] { typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(Fermenter), typeof(WearNTear) });
            Named("fermenter", "$piece_fermenter", fermenter);
            fermenter.GetComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("MeadBaseTasty"), m_to = Item("MeadTasty") });
        }

        // An item a station takes or makes, from the item database.
        private static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

        private static void Named(string prefab, string name, GameObject made)
        {
            made.GetComponent<Piece>().m_name = name;
            var view = made.GetComponent<ZNetView>();
            if (view != null) view.m_persistent = true;
        }

        // build PIECE [X Z]: the piece's ghost where the player looks (2 m before them) or at X Z on the ground, then
        // placed as the hammer places it.
        private static bool Build(string text, StepRun run)
        {
            var player = Me();
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 1 && words.Length != 3) throw new ScriptException("say 'build PIECE' or 'build PIECE X Z'");
            var piece = ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs)
                .Select(p => p == null ? null : p.GetComponent<Piece>())
                .FirstOrDefault(p => p != null && (string.Equals(p.name, words[0], StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Localization.instance.Localize(p.m_name), words[0], StringComparison.OrdinalIgnoreCase)))
                ?? throw new ScriptException("the game has no piece " + words[0]);
            var at = words.Length == 3
                ? new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), 0f, float.Parse(words[2], CultureInfo.InvariantCulture))
                : player.transform.position + player.transform.forward * 2f;
            at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            var ghost = new GameObject(piece.name + " (ghost)");
            ghost.transform.SetPositionAndRotation(at, player.transform.rotation);
            player.SetPlacementGhost(ghost);
            try
            {
                player.UpdatePlacementGhost(false);
                Debug.Log("[script] " + player.GetPlayerName() + " places " + piece.name + " at " + at
                    + (player.TryPlacePiece(piece) ? string.Empty : ": the game does not place it"));
            }
            finally
            {
                player.SetPlacementGhost(null);
                UnityEngine.Object.Destroy(ghost);
            }
            return true;
        }

        // remove NAME: the hammer's removal of the nearest piece NAME within reach.
        private static bool Remove(string text, StepRun run)
        {
            var player = Me();
            var piece = Script.Nearest<Piece>(text);
            if (piece == null)
            {
                run.Why = "there is no piece " + text + " near the player";
                return false;
            }
            var to = piece.transform.position - player.transform.position;
            to.y = 0f;
            if (to.magnitude > Person.Reach)
            {
                run.Why = "the nearest " + text + " is " + to.magnitude.ToString("0", CultureInfo.InvariantCulture) + " m away";
                return false;
            }
            if (to.sqrMagnitude > 0f) player.transform.rotation = Quaternion.LookRotation(to);
            player.m_hovering = piece.gameObject;
            Debug.Log("[script] " + player.GetPlayerName() + " takes down " + Utils.GetPrefabName(piece.gameObject)
                + (player.RemovePiece() ? string.Empty : ": the game does not take it down"));
            return true;
        }

        private static Player Me() => Player.m_localPlayer ? Player.m_localPlayer : throw new ScriptException("there is no player in this game");
    }
}
