using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Npcs;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client;

/// <summary>What an NPC does every frame: wear what it is wearing.
///
/// NPCs borrow the game's own character look rather than growing a new
/// one. The game draws a character's outfit in the outfit's own colours,
/// so the colours an NPC is given are pushed onto each piece it wears.
///
/// Colours become the NPC's own. If the game's appearance code under an
/// NPC is ever not the one known, the outfit keeps its own colours: an
/// NPC is still the NPC.</summary>
internal sealed class AliveNpcBody : MonoBehaviour
{
    private ZNetView _view;
    private VisEquipment _look;
    private AliveNpcLife _life;

    /// <summary>
    /// Any real revision differs from this, so the first check always dresses the body.
    /// </summary>
    private uint _dressedAt = uint.MaxValue;
    private MaterialPropertyBlock _block;

    // The NPC's tints, one per slot, and the pieces they were last pushed
    // out onto.
    private readonly Color[] _tints =
        { Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white };
    /// <summary>
    /// Compared by reference each frame: a different object in a slot means new gear that has not
    /// been painted yet.
    /// </summary>
    private readonly GameObject[] _tinted = new GameObject[Slots.Length];
    /// <summary>
    /// Forces one repaint of every slot, white ones included, after any tint has changed.
    /// </summary>
    private bool _tintsChanged;
    /// <summary>
    /// Once set, Update does nothing more for this body, turning included.
    /// </summary>
    private bool _broken;

    // Standing still, the body points the way it was put down, because a
    // tavern is built facing somewhere.
    private const float TurnDegreesPerSecond = 220f;
    private Quaternion _home;
    private float _faceRange;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _look = GetComponent<VisEquipment>();
        _life = GetComponent<AliveNpcLife>();
        _block = new MaterialPropertyBlock();
    }

    private void Start()
    {
        // The body as it was set down, which is the way it should face
        // while nobody is near.
        _home = transform.rotation;
        Dress();
    }

    /// <summary>Turns toward the local player while within range, and
    /// settles back toward home when not.</summary>
    internal static Quaternion Turned(Transform body, Quaternion home, float range)
    {
        var face = home;
        var player = Player.m_localPlayer;
        // A range of zero or less keeps the body facing home. So does the lack of a local player.
        if (range > 0f && player != null)
        {
            var to = player.transform.position - body.position;
            to.y = 0f;
            // 0.01 is 0.1 m squared. It keeps LookRotation off a near-zero vector when the player
            // stands on the NPC. A range of 5 admits squared distances up to 25.
            if (to.sqrMagnitude > 0.01f && to.sqrMagnitude <= range * range)
                face = Quaternion.LookRotation(to);
        }
        // RotateTowards never overshoots. At 220 degrees a second and 60 frames, each frame turns
        // about 3.7 degrees.
        return Quaternion.RotateTowards(body.rotation, face, TurnDegreesPerSecond * Time.deltaTime);
    }

    private void Update()
    {
        if (_broken || _view is null || !_view.IsValid()) return;

        // Dressed again whenever its ZDO changes.
        var zdo = _view.GetZDO();
        if (zdo != null && zdo.DataRevision != _dressedAt) Dress();
        // Tinted every frame, not only on a new revision, because gear instances can appear
        // without the ZDO changing.
        Tint();

        // While its life drives the body, the life turns it.
        if (_life != null && _life.Driving) return;

        // Holding a spot, it faces where the work is.
        if (NpcHolds.Holds(_view, out var held))
        {
            // Holding with no point leaves the rotation as it is rather than turning home.
            if (held != null)
            {
                var to = held.Value - transform.position;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(
                        transform.rotation,
                        Quaternion.LookRotation(to),
                        TurnDegreesPerSecond * Time.deltaTime);
            }
            return;
        }

        transform.rotation = Turned(transform, _home, _faceRange);
    }

    private void Dress()
    {
        if (_view is null || !_view.IsValid()) return;
        var zdo = _view.GetZDO();
        if (zdo == null) return;
        // Stamped before dressing, so a throw below is not retried against the same revision.
        _dressedAt = zdo.DataRevision;

        try
        {
            _faceRange = zdo.GetFloat("alive_face");
            DressFrom(zdo, _look, transform);
            for (var i = 0; i < Slots.Length; i++)
            {
                // A missing colour reads as white. Clamped to 0..1, a tint can only keep or darken
                // the piece's colour.
                var c = zdo.GetVec3("alive_eqc_" + Slots[i], Vector3.one);
                var col = new Color(
                    Mathf.Clamp01(c.x), Mathf.Clamp01(c.y), Mathf.Clamp01(c.z), 1f);
                // Only a real change flags a repaint.
                if (col == _tints[i]) continue;
                _tints[i] = col;
                _tintsChanged = true;
            }
        }
        catch (Exception e)
        {
            // One limb refusing to show a piece is not worth taking the
            // body down over: the NPC is still standing there. Said once,
            // not every frame.
            _broken = true;
            AliveProps.Log?.Warning(
                $"ALIVE: could not dress '{zdo.GetString("alive_name", "an NPC")}': {e.Message}");
        }
    }

    /// <summary>What one NPC's ZDO wears, drawn one way: this body, and a
    /// portrait's own, so the two read as the same person.</summary>
    internal static void DressFrom(ZDO zdo, VisEquipment look, Transform body)
    {
        // Height from the NPC's scale, kept within reason.
        var height = Mathf.Clamp(zdo.GetFloat("alive_scale", 1f), 0.7f, 1.4f);
        // A scale of 2 is drawn at 1.4, and 0.5 at 0.7.
        body.localScale = new Vector3(height, height, height);

        // Nothing to wear on a portrait the game drew without one; its
        // build still gave the body its height.
        if (look is null) return;
        look.SetModel(zdo.GetInt("alive_model"));
        look.SetSkinColor(zdo.GetVec3("alive_skin", Vector3.one));
        look.SetHairColor(zdo.GetVec3("alive_hair_color", Vector3.one));
        look.SetHairItem(Hash(zdo.GetString("alive_hair")));
        look.SetBeardItem(Hash(zdo.GetString("alive_beard")));
        look.SetHelmetItem(Slot(zdo, "helmet"));
        look.SetChestItem(Slot(zdo, "chest"));
        look.SetLegItem(Slot(zdo, "legs"));
        look.SetShoulderItem(Slot(zdo, "shoulder"), 0, 1);
        look.SetUtilityItem(Slot(zdo, "utility"));
        look.SetRightItem(Slot(zdo, "right_hand"), 1);
        look.SetLeftItem(Slot(zdo, "left_hand"), 0, 1);
    }

    /// <summary>Gives a portrait the NPC's look: what its model is, what
    /// its skin and hair are, and what it wears in each slot.</summary>
    internal static void DressAs(NpcPortrait look, VisEquipment vis)
    {
        // A missing or null slot gives 0, the same as an empty name gives through Hash.
        int Gear(string slot) => look.Equipment.TryGetValue(slot, out var item) && item != null
            ? Hash(item) : 0;
        vis.SetModel(look.Model);
        vis.SetSkinColor(
            new Vector3((float)look.Skin.R, (float)look.Skin.G, (float)look.Skin.B));
        vis.SetHairColor(
            new Vector3((float)look.HairColor.R, (float)look.HairColor.G, (float)look.HairColor.B));
        vis.SetHairItem(Hash(look.Hair));
        vis.SetBeardItem(Hash(look.Beard));
        vis.SetHelmetItem(Gear("helmet"));
        vis.SetChestItem(Gear("chest"));
        vis.SetLegItem(Gear("legs"));
        vis.SetShoulderItem(Gear("shoulder"), 0, 1);
        vis.SetUtilityItem(Gear("utility"));
        vis.SetRightItem(Gear("right_hand"), 1);
        vis.SetLeftItem(Gear("left_hand"), 0, 1);
    }

    /// <summary>Paints a portrait with the NPC's own colours, pushed onto
    /// every piece it wears like the body's.</summary>
    internal static void TintAs(NpcPortrait look, VisEquipment vis, MaterialPropertyBlock block)
    {
        // With no colours, or no access to the game's fields, the portrait keeps the outfit's own
        // colours.
        if (look.Colors.Count == 0 || !Fields()) return;
        for (var i = 0; i < Slots.Length; i++)
        {
            if (!look.Colors.TryGetValue(Slots[i], out var rgb)) continue;
            var tint = new Color((float)rgb.R, (float)rgb.G, (float)rgb.B, 1f);
            // Helmet and hands have one instance; the other slots have lists, and their
            // single-instance accessor is null.
            if (_many[i] is null)
                Paint(_one[i](vis), tint, block);
            else
            {
                var pieces = _many[i](vis);
                if (pieces != null)
                    foreach (var piece in pieces) Paint(piece, tint, block);
            }
        }
    }

    private static bool _fieldsTried;
    private static AccessTools.FieldRef<VisEquipment, GameObject>[] _one;
    private static AccessTools.FieldRef<VisEquipment, List<GameObject>>[] _many;

    private void Tint()
    {
        if (_look is null || _block is null || !Fields()) return;

        for (var i = 0; i < Slots.Length; i++)
        {
            // The first list entry stands for the whole slot when checking for new gear.
            var pieces = _many[i] != null ? _many[i](_look) : null;
            var piece = pieces != null && pieces.Count > 0
                ? pieces[0] : _one[i]?.Invoke(_look);

            // Towns are built long before ALIVE knows they are there, and
            // a forester's axe is not put in his hand until the world
            // settles, a good while into his first day; a player's clothes
            // and second weapon appear and change the same way. So the
            // body looks for gear rather than finding it once.
            if (!_tintsChanged && piece == _tinted[i]) continue;
            _tinted[i] = piece;
            // A new piece under a white tint is left alone, since multiplying by white changes
            // nothing. After a change, white is painted too, which restores the outfit's colour.
            if (_tintsChanged || _tints[i] != Color.white)
            {
                if (pieces is null)
                    Paint(piece, _tints[i], _block);
                else
                    foreach (var child in pieces) Paint(child, _tints[i], _block);
            }
        }
        // Cleared only after every slot has been repainted.
        _tintsChanged = false;
    }

    private static void Paint(GameObject item, Color tint, MaterialPropertyBlock block)
    {
        if (item == null) return;
        foreach (var r in item.GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh renderers are tinted; particle and line renderers are skipped.
            if (r is not (MeshRenderer or SkinnedMeshRenderer)) continue;

            // The first material that takes a colour is the one tinted.
            Material tinted = null;
            foreach (var m in r.sharedMaterials)
            {
                if (m == null || !m.HasProperty(ColourId)) continue;
                tinted = m;
                break;
            }
            if (tinted == null) continue;

            // The renderer's current block is read first, so other properties already on it
            // survive.
            r.GetPropertyBlock(block);
            // The shared material is read, never written, so other objects using it keep their
            // colour. For example, base (0.8, 0.6, 0.4) times tint (0.5, 1, 1) gives (0.4, 0.6,
            // 0.4).
            block.SetColor(ColourId, tinted.GetColor(ColourId) * tint);
            r.SetPropertyBlock(block);
        }
    }

    private static bool Fields()
    {
        // Tried once per session; after a failure every call returns false.
        if (_fieldsTried) return _one != null;
        _fieldsTried = true;

        try
        {
            // Indices must follow the order of Slots: 0 helmet, 1 chest, 2 legs, 3 shoulder, 4
            // utility, 5 right hand, 6 left hand.
            var one = new AccessTools.FieldRef<VisEquipment, GameObject>[Slots.Length];
            var many = new AccessTools.FieldRef<VisEquipment, List<GameObject>>[Slots.Length];
            one[0] = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
            many[1] = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances");
            many[2] = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_legItemInstances");
            many[3] = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
            many[4] = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_utilityItemInstances");
            one[5] = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
            one[6] = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
            _many = many;
            // Set last: a non-null _one is what tells later calls the lookup succeeded.
            _one = one;
            return true;
        }
        catch (Exception e)
        {
            // The game's renaming one of these costs every NPC the colours
            // of its clothes, so it is said once.
            AliveProps.Log?.Warning(
                $"ALIVE: this game's appearance code is not the one ALIVE knows, so NPCs' clothes keep their own colours: {e.Message}");
            return false;
        }
    }

    private static int Slot(ZDO zdo, string slot) => Hash(zdo.GetString("alive_eq_" + slot));
    /// <summary>
    /// An empty name gives 0.
    /// </summary>
    private static int Hash(string item) => item.Length > 0 ? item.GetStableHashCode() : 0;
    private static readonly string[] Slots =
        { "helmet", "chest", "legs", "shoulder", "utility", "right_hand", "left_hand" };
    private static readonly int ColourId = Shader.PropertyToID("_Color");
}
