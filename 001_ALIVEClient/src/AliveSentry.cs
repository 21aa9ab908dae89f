/*
 * Lets an NPC stand guard. Each frame it rereads the NPC's ZDO when its revision changes, parsing
 * 'alive_sentry' into an NpcSentry, and every client hides or shows the NPC according to whether
 * it is down or fighting. Only the ZDO owner looks for hostiles, twice a second. On finding one,
 * Fight spawns a non-persistent fighting-body ZDO carrying the NPC's kit and look, stores the
 * target in a static map for TakeTarget, and links the body through 'alive_fight'. Watch then owns
 * that body until it sets 'alive_fight_done', keeps its health fraction and ends the fight; Fell
 * puts a beaten NPC down for some minutes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Content;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Diagnostics;
using UnityEngine;

namespace ALIVE.Client;

internal sealed class AliveSentry : MonoBehaviour
{
    /// <summary>
    /// LookEvery spaces out the owner's searches and fight checks. HideAgainEvery spaces out
    /// re-hiding a stood-down NPC. RestSeconds is how soon after a fight the next one still starts
    /// at the kept health.
    /// </summary>
    private const float LookEvery = 0.5f;
    private const float HideAgainEvery = 1f;
    private const float RestSeconds = 60f;
    /// <summary>
    /// Maps a fighting body's ZDOID to the character it was spawned against. The map is static,
    /// lives only in this process, and TakeTarget removes each entry as it hands it out.
    /// </summary>
    private static readonly Dictionary<ZDOID, Character> Targets = new();
    /// <summary>
    /// Passed to SentrySides.Hostile; it is true for characters that carry an AliveSentryBody.
    /// </summary>
    private static readonly Func<Character, bool> IsBody = character => AliveSentryBody.Of(character) != null;
    private static readonly string[] NpcReaderSlots = { "right_hand", "left_hand", "helmet", "chest", "legs", "shoulder" };
    /// <summary>
    /// Shared by all sentries, so the missing-prefab warning is logged once per process.
    /// </summary>
    private static bool _saidNoPrefab;
    private ZNetView? _view;
    private AliveNpcLife? _life;
    private AliveNpcLabel? _label;
    private string _sentryText = string.Empty;
    private NpcSentry? _sentry;
    /// <summary>
    /// Starts at uint.MaxValue, so the first Update reads the ZDO unless its revision is exactly
    /// that value.
    /// </summary>
    private uint _readAt = unchecked((uint)-1);
    private string _name = "An NPC";
    private bool _hidden;
    private float _nextLook;
    private float _hiddenAt;

    internal bool Hidden => _hidden;

    // One function decides who is a live target.
    internal static bool Hostile(Character character)
    {
        return SentrySides.Hostile(character, IsBody);
    }

    internal static Character? NearestHostile(Vector3 at, float within, AliveSentryBody? body)
    {
        Character? best = null;
        // Works in squared metres and tightens the bound as nearer hostiles turn up. With within
        // 10 the bound starts at 100; a hostile at 6 m (36) becomes best, and one at 8 m (64) is
        // then skipped. On a tie the later character wins.
        var bestSquared = within * within;
        foreach (var character in Character.GetAllCharacters())
        {
            if (character == null)
            {
                continue;
            }
            var squared = (character.transform.position - at).sqrMagnitude;
            if (squared > bestSquared || !Hostile(character))
            {
                continue;
            }
            if (body != null && body.TooFar(character))
            {
                continue;
            }
            best = character;
            bestSquared = squared;
        }
        return best;
    }

    internal static Character? TakeTarget(ZDOID body)
    {
        // Hands a body's target out only once: a second call for the same body returns null.
        if (!Targets.TryGetValue(body, out var character))
        {
            return null;
        }
        Targets.Remove(body);
        return character;
    }

    internal static void Fell(string npc, NpcSentry sentry, string name)
    {
        var zdoMan = ZDOMan.instance;
        var net = ZNet.instance;
        // Does nothing when the managers are missing, the id does not parse, or its ZDO is
        // unknown.
        if (zdoMan == null || net == null || !TryId(npc, out var id))
        {
            return;
        }
        var zdo = zdoMan.GetZDO(id);
        if (zdo == null)
        {
            return;
        }
        // Down time is counted in whole network seconds. With the clock at 1000 and
        // BackAfterMinutes 5, alive_down_until becomes 1300.
        var backAt = (long)net.GetTimeSeconds() + sentry.BackAfterMinutes * 60L;
        zdo.Set("alive_down_until", backAt);
        zdo.Set("alive_fight", string.Empty);
        zdo.Set("alive_fight_with", string.Empty);
        // Health 1 with a rest time of 0 puts the last rest far more than RestSeconds back, so the
        // next fight starts at full health.
        zdo.Set("alive_sentry_hp", 1f);
        zdo.Set("alive_sentry_rest", 0L);
        AliveProps.Log?.Info($"ALIVE npcs: {name} fell; back in {sentry.BackAfterMinutes.ToString(CultureInfo.InvariantCulture)} minute{(sentry.BackAfterMinutes == 1 ? string.Empty : "s")}.");
    }

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _life = GetComponent<AliveNpcLife>();
        _label = GetComponent<AliveNpcLabel>();
    }

    // The NPC is gone if the area unloads, and that must not leave it invisible forever.
    private void OnDestroy()
    {
        if (_hidden)
        {
            Hide(false);
        }
    }

    private void Update()
    {
        if (_view == null || !_view.IsValid())
        {
            return;
        }
        var zdo = _view.GetZDO();
        if (zdo == null)
        {
            return;
        }
        try
        {
            // The NPC's data is re-read only when its ZDO revision moves on.
            if (zdo.DataRevision != _readAt)
            {
                Read(zdo);
            }
            if (_sentry == null)
            {
                // Without a sentry, any left-over hiding is undone and nothing else runs.
                if (_hidden)
                {
                    Hide(false);
                }
                return;
            }

            var net = ZNet.instance;
            var now = net != null ? net.GetTimeSeconds() : 0d;
            var downUntil = zdo.GetLong("alive_down_until", 0L);
            var fighting = zdo.GetString("alive_fight", string.Empty).Length > 0;
            // Every client, owner or not, works out from the shared ZDO whether the NPC is stood
            // down: either fighting, or down until a later time.
            var stoodDown = fighting || downUntil > now;
            // Hiding is re-applied while stood down, at most once per HideAgainEvery, so renderers
            // or colliders turned on again elsewhere go back off.
            if (stoodDown != _hidden || (stoodDown && Time.time - _hiddenAt > HideAgainEvery))
            {
                Hide(stoodDown);
            }

            // Only the ZDO's owner ends downs, watches fights and looks for hostiles, and only
            // every LookEvery seconds.
            if (!_view.IsOwner() || Time.time < _nextLook)
            {
                return;
            }
            _nextLook = Time.time + LookEvery;
            // A down that has run out is cleared here by the owner. A value of 0 means not down.
            if (downUntil > 0L && now >= downUntil)
            {
                zdo.Set("alive_down_until", 0L);
                Hide(false);
                _life?.Resume();
                if (DebugLog.Game.On(DebugArea.Npc))
                {
                    DebugLog.Game.Write(DebugArea.Npc, $"'{_name}': back from being down");
                }
                return;
            }
            if (downUntil > now)
            {
                return;
            }
            // A fight in progress is watched. Otherwise a new fight can start only while
            // ClientHost.InWorldNow holds.
            if (fighting)
            {
                Watch(zdo);
            }
            else if (ClientHost.InWorldNow)
            {
                Look(zdo);
            }
        }
        catch (Exception exception)
        {
            // Read parses again only when the 'alive_sentry' text changes, so after an error the
            // watch resumes only then.
            _sentry = null;
            AliveProps.Log?.Warning($"ALIVE: '{_name}' stopped keeping watch: " + exception.Message);
        }
    }

    private void Read(ZDO zdo)
    {
        // The revision and name are taken on every change, but the sentry is reparsed only when
        // its text differs ordinally. Text that does not parse means no sentry.
        _readAt = zdo.DataRevision;
        _name = zdo.GetString("alive_name", "An NPC");
        var text = zdo.GetString("alive_sentry", string.Empty);
        if (string.Equals(text, _sentryText, StringComparison.Ordinal))
        {
            return;
        }
        _sentryText = text;
        _sentry = NpcSentry.TryParse(text, out var sentry) ? sentry : null;
        if (DebugLog.Game.On(DebugArea.Npc))
        {
            DebugLog.Game.Write(DebugArea.Npc, $"'{_name}': " + (_sentry == null ? "no sentry" : $"a sentry, engages within {_sentry.EngagesWithin.ToString("0", CultureInfo.InvariantCulture)} m"));
        }
    }

    private void Look(ZDO zdo)
    {
        var sentry = _sentry!;
        var found = NearestHostile(transform.position, (float)sentry.EngagesWithin, null);
        if (found != null)
        {
            Fight(zdo, sentry, found);
        }
    }

    private void Fight(ZDO npc, NpcSentry sentry, Character target)
    {
        var zdoMan = ZDOMan.instance;
        var scene = ZNetScene.instance;
        var net = ZNet.instance;
        if (zdoMan == null || scene == null || net == null)
        {
            return;
        }
        // When the prefab is missing no fight starts, and the next look tries again.
        var prefab = scene.GetPrefab("ALIVE_Sentry");
        if (prefab == null)
        {
            if (!_saidNoPrefab)
            {
                AliveProps.Log?.Warning("ALIVE: this game has no sentry's fighting body, so sentries keep watch but cannot fight.");
            }
            _saidNoPrefab = true;
            return;
        }
        var slots = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var slot in NpcReaderSlots)
        {
            var prefabName = npc.GetString("alive_eq_" + slot, string.Empty);
            if (prefabName.Length > 0)
            {
                slots[slot] = prefabName;
            }
        }
        var kit = SentryKit.From(slots, ItemInfo, sentry.Health, sentry.Damage, null);
        // A sentry that fights again soon after a fight resumes the health it had.
        var restedFor = (float)(net.GetTimeSeconds() - npc.GetLong("alive_sentry_rest", 0L));
        // A fight that ended at 1000 s with 0.3 health gives 0.3 when the next one starts at 1030
        // s, and 1 at 1070 s. A kept 0.01 is raised to 0.05.
        var startAs = restedFor < RestSeconds ? Mathf.Clamp(npc.GetFloat("alive_sentry_hp", 1f), 0.05f, 1f) : 1f;
        var hash = prefab.name.GetStableHashCode();
        var from = transform.position;
        var body = zdoMan.CreateNewZDO(from, hash);
        body.SetPrefab(hash);
        body.Persistent = false; // a fight does not outlive a restart
        body.SetRotation(transform.rotation);
        // The body records its NPC and the sentry's settings and kit, and is placed at the NPC's
        // position and rotation. The NPC's look keys are copied over so the body looks like the
        // NPC.
        body.Set("alive_sentry_of", Name(npc.m_uid));
        body.Set("alive_sentry", sentry.ToKey());
        body.Set("alive_fight_kit", kit.ToKey());
        body.Set("alive_fight_from", from);
        body.Set("alive_fight_hp", startAs);
        body.Set(ZDOVars.s_spawnPoint, from);
        body.Set("alive_name", _name);
        body.Set("alive_model", npc.GetInt("alive_model", 0));
        body.Set("alive_skin", npc.GetVec3("alive_skin", Vector3.one));
        body.Set("alive_hair_color", npc.GetVec3("alive_hair_color", Vector3.one));
        body.Set("alive_hair", npc.GetString("alive_hair", string.Empty));
        body.Set("alive_beard", npc.GetString("alive_beard", string.Empty));
        body.Set("alive_scale", npc.GetFloat("alive_scale", 1f));
        body.Set("CL&LC effect", 0);
        body.Set("CL&LC infusion", 0);
        Targets[body.m_uid] = target;
        var against = Localization.instance != null ? Localization.instance.Localize(target.m_name) : target.m_name;
        // Writing the body's id into 'alive_fight' is what makes every client treat the NPC as
        // fighting and hide it.
        npc.Set("alive_fight", Name(body.m_uid));
        npc.Set("alive_fight_with", against);
        Hide(true);
        AliveProps.Log?.Info($"ALIVE npcs: {_name} fights {against} at {Mathf.RoundToInt(from.x).ToString(CultureInfo.InvariantCulture)}, {Mathf.RoundToInt(from.z).ToString(CultureInfo.InvariantCulture)} ({(kit.Weapon.Length > 0 ? kit.Weapon : "fists")}{(kit.Shield.Length > 0 ? ", " + kit.Shield : string.Empty)}; health {Mathf.RoundToInt(startAs * 100f).ToString(CultureInfo.InvariantCulture)} %).");
    }

    private void Watch(ZDO npc)
    {
        var zdoMan = ZDOMan.instance;
        var net = ZNet.instance;
        if (zdoMan == null || net == null)
        {
            return;
        }
        // A missing or unparsable 'alive_fight' id, or a body ZDO that no longer exists, ends the
        // fight at once.
        var bodyZdo = TryId(npc.GetString("alive_fight", string.Empty), out var id) ? zdoMan.GetZDO(id) : null;
        if (bodyZdo == null)
        {
            End(npc, null, "their fighting body is gone");
            return;
        }
        // The fighting body is owned here, so it keeps being simulated until the fight is over.
        var session = ZDOMan.GetSessionID();
        if (bodyZdo.GetOwner() != session)
        {
            bodyZdo.SetOwner(session);
        }
        // Until the body marks its fight done, Watch only keeps ownership and returns.
        if (!bodyZdo.GetBool("alive_fight_done", false))
        {
            return;
        }
        // The fraction of health the body stood at is kept for the next fight.
        var max = bodyZdo.GetFloat(ZDOVars.s_maxHealth, 0f);
        // Max health 200 and health 50 give 0.25; a max of 0 counts as full health, 1.
        var readAt = max > 0f ? Mathf.Clamp01(bodyZdo.GetFloat(ZDOVars.s_health, max) / max) : 1f;
        npc.Set("alive_sentry_hp", readAt);
        npc.Set("alive_sentry_rest", (long)net.GetTimeSeconds());
        End(npc, bodyZdo, "the fight is over");
    }

    private void End(ZDO npc, ZDO? body, string why)
    {
        npc.Set("alive_fight", string.Empty);
        npc.Set("alive_fight_with", string.Empty);
        if (body != null)
        {
            var scene = ZNetScene.instance;
            // A loaded body is destroyed through ZNetScene; an unloaded one has only its ZDO
            // destroyed.
            var instance = scene != null ? scene.FindInstance(body) : null;
            if (instance != null)
            {
                scene!.Destroy(instance.gameObject);
            }
            else
            {
                ZDOMan.instance?.DestroyZDO(body);
            }
        }
        // The same cleanup serves a vanished body and a finished fight: the keys are cleared, then
        // the NPC is shown and its day resumes.
        Hide(false);
        _life?.Resume();
        if (DebugLog.Game.On(DebugArea.Npc))
        {
            DebugLog.Game.Write(DebugArea.Npc, $"'{_name}': {why}; back to their day");
        }
    }

    private void Hide(bool hide)
    {
        var was = _hidden;
        _hidden = hide;
        _hiddenAt = Time.time;
        // Covers inactive children too. Each call resets _hiddenAt, so Update's re-hide is timed
        // from here.
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            if (renderer != null)
            {
                renderer.enabled = !hide;
            }
        }
        foreach (var collider in GetComponentsInChildren<Collider>(true))
        {
            if (collider != null)
            {
                collider.enabled = !hide;
            }
        }
        if (_label != null)
        {
            _label.Hidden = hide;
        }
        // ClientHost is told only when the NPC goes from shown to hidden, so repeated re-hides do
        // not repeat the message.
        if (hide && !was)
        {
            ClientHost.Current?.NpcGone(gameObject, $"{_name} has a fight on their hands.");
        }
    }

    private static (string ItemType, string Skill)? ItemInfo(string prefab)
    {
        // Gives the item's type and skill as enum names, or null when ObjectDB is missing or the
        // prefab has no ItemDrop.
        var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var drop = item != null ? item.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        var shared = drop.m_itemData.m_shared;
        return (Enum.GetName(typeof(ItemDrop.ItemData.ItemType), shared.m_itemType) ?? string.Empty, Enum.GetName(typeof(Skills.SkillType), shared.m_skillType) ?? string.Empty);
    }

    private static string Name(ZDOID id)
    {
        // Writes a ZDOID as 'user:id', the form TryId reads back.
        return id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
    }

    private static bool TryId(string uid, out ZDOID id)
    {
        id = default;
        // A null or colonless string or a leading colon fails, as does either part not parsing as
        // an integer. '123:45' gives user 123 and id 45.
        var colon = (uid ?? string.Empty).IndexOf(':');
        if (colon <= 0)
        {
            return false;
        }
        if (!long.TryParse(uid.AsSpan(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out var user) || !uint.TryParse(uid.AsSpan(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            return false;
        }
        id = new ZDOID(user, number);
        return true;
    }
}
