using System;
using System.Collections.Generic;
using ALIVE.Core.Abstractions;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ALIVE.Client;

internal static class AliveProps
{
    private static IAliveLog? _log;
    private static bool _hooked;

    internal static IAliveLog? Log => _log;

    private static bool _hammer;

    internal static void Register(IAliveLog log, bool hammer)
    {
        _log = log;
        // OR-ing means that once any call asks for the admin tool it stays asked for, and a later
        // call with false cannot undo it. The log, by contrast, is replaced on every call.
        _hammer |= hammer;
        // Build is subscribed only once, however many times Register runs.
        if (_hooked)
        {
            return;
        }
        _hooked = true;
        PrefabManager.OnVanillaPrefabsAvailable += Build;
    }

    private static void Build()
    {
        // Unsubscribing first keeps any later raise of the event from cloning and adding the same
        // prefabs again.
        PrefabManager.OnVanillaPrefabsAvailable -= Build;
        BuildPerson();
        BuildSentry();
        BuildModel();
        BuildTill();
        JobBoardPiece.Build(_log);
        if (_hammer)
        {
            BuildHammer();
        }
        try
        {
            // Prefers 'piece_banner01' as the prop's look and falls back to 'sign' when the banner
            // prefab does not exist.
            var source = PrefabManager.Instance.GetPrefab("piece_banner01") != null ? "piece_banner01" : "sign";
            var prop = PrefabManager.Instance.CreateClonedPrefab("ALIVE_Signpost", source);
            if (prop == null)
            {
                _log?.Warning("ALIVE: this game has neither 'piece_banner01' nor 'sign', so NPCs have nothing to stand as.");
                return;
            }

            // The new look is switched on before the WearNTear components are stripped below,
            // since stripping removes the component that names the new, worn and broken children.
            foreach (var wear in prop.GetComponentsInChildren<WearNTear>(true))
            {
                ShowNew(wear);
            }

            // Stripping takes these components off every child, inactive ones included, so the
            // prop keeps its look and colliders before the NPC components are added.
            Strip<WearNTear>(prop);
            Strip<Sign>(prop);
            Strip<Piece>(prop);
            prop.AddComponent<AliveInteractable>();
            prop.AddComponent<AliveNpcLabel>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prop, false));
            // The renderer and collider counts only feed the log line. Inactive children are left
            // out of both counts.
            var visible = 0;
            foreach (var part in prop.GetComponentsInChildren<Renderer>(false))
            {
                if (part.enabled)
                {
                    visible++;
                }
            }

            var solid = prop.GetComponentsInChildren<Collider>(false).Length;
            _log?.Info($"ALIVE: NPC prop ready, built from '{source}' ({visible} visible part(s), {solid} collider(s)).");
        }
        catch (Exception exception)
        {
            _log?.Failure("ALIVE: could not build the NPC prop; placed NPCs will not show in this game session.", exception);
        }
    }

    // Built from the game's own 'Player'; everything but its ZNetView and VisEquipment is taken off.
    private static void BuildPerson()
    {
        try
        {
            var body = PrefabManager.Instance.CreateClonedPrefab("ALIVE_Villager", "Player");
            if (body == null)
            {
                _log?.Warning("ALIVE: this game has no 'Player' prefab, so NPC people have no body.");
                return;
            }

            // shed collects the type names that were really removed and kept those left
            // afterwards. Both lists only feed the log.
            var shed = new List<string>();
            var kept = new List<string>();
            // Up to four passes, because Unity will not destroy a component that another one on
            // the object still requires. Each pass removes what it can, freeing required ones for
            // the next. The loop stops early once only ZNetView and VisEquipment remain.
            for (var pass = 0; pass < 4; pass++)
            {
                var awake = new List<MonoBehaviour>();
                foreach (var part in body.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (part is not ZNetView and not VisEquipment)
                    {
                        awake.Add(part);
                    }
                }

                if (awake.Count == 0)
                {
                    break;
                }

                foreach (var part in awake)
                {
                    // Unity's overloaded == reports a destroyed object as null, so parts already
                    // gone are skipped.
                    if (part == null)
                    {
                        continue;
                    }
                    var name = part.GetType().Name;
                    UnityEngine.Object.DestroyImmediate(part);
                    // A part that DestroyImmediate refused still compares non-null here, so only
                    // removed components are recorded, each type name once.
                    if (part == null && !shed.Contains(name))
                    {
                        shed.Add(name);
                    }
                }
            }

            // Rigidbodies are not MonoBehaviours, so the passes above leave them. They are removed
            // here instead.
            foreach (var rigidbody in body.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rigidbody);
            }

            foreach (var part in body.GetComponentsInChildren<MonoBehaviour>(true))
            {
                kept.Add(part.GetType().Name);
            }

            var view = body.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
            }

            // NameToLayer returns -1 for an unknown layer; in that case the layer cloned from
            // 'Player' is kept.
            var layer = LayerMask.NameToLayer("character");
            if (layer >= 0)
            {
                body.layer = layer;
            }

            // The NPC behaviours are added only after stripping, so the passes above never remove
            // them.
            body.AddComponent<AliveInteractable>();
            body.AddComponent<AliveNpcLife>();
            body.AddComponent<AliveNpcBody>();
            body.AddComponent<AliveNpcLabel>();
            body.AddComponent<AliveSentry>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(body, false));
            var solid = body.GetComponentsInChildren<Collider>(false).Length;
            _log?.Info($"ALIVE: NPC body ready ({solid} collider(s); kept {string.Join(", ", kept)}; took off {string.Join(", ", shed)}).");
        }
        catch (Exception exception)
        {
            _log?.Failure("ALIVE: could not build the NPC body; NPC people will not show in this game session.", exception);
        }
    }

    private static void BuildSentry()
    {
        try
        {
            // Whichever way Build turns out, made is used as the text for the log. On success the
            // callback adds AliveSentryBody to the body it builds.
            if (SentryBodyPrefab.Build(body => body.AddComponent<AliveSentryBody>(), out var made))
            {
                _log?.Info($"ALIVE: a sentry's fighting body is ready ({made}).");
            }
            else
            {
                _log?.Warning($"ALIVE: {made}; sentries keep watch, but cannot fight.");
            }
        }
        catch (Exception exception)
        {
            _log?.Failure("ALIVE: could not make a sentry's fighting body; sentries keep watch, but cannot fight in this game session.", exception);
        }
    }

    // A stand-in for NPCs that look like a creature or an object.
    private static void BuildModel()
    {
        try
        {
            var body = PrefabManager.Instance.CreateClonedPrefab("ALIVE_Model", "piece_chest_wood");
            if (body == null)
            {
                _log?.Warning("ALIVE: this game has no 'piece_chest_wood', so NPCs that look like creatures or objects will not show.");
                return;
            }

            Hollow(body);

            var view = body.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
            }

            var layer = LayerMask.NameToLayer("piece");
            if (layer >= 0)
            {
                body.layer = layer;
            }

            var block = body.AddComponent<BoxCollider>();
            block.center = new Vector3(0f, 1f, 0f);
            block.size = new Vector3(1f, 2f, 1f);
            body.AddComponent<AliveInteractable>();
            body.AddComponent<AliveModelBody>();
            body.AddComponent<AliveNpcLabel>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(body, false));
            _log?.Info("ALIVE: NPC model stand-in ready; each one looks like the prefab its NPC names.");
        }
        catch (Exception exception)
        {
            _log?.Failure("ALIVE: could not build the NPC model stand-in; NPCs that look like creatures or objects will not show in this game session.", exception);
        }
    }

    // Takes every child and every component but the transform and the ZNetView off a clone.
    private static void Hollow(GameObject clone)
    {
        // Children are gathered into a list first, because destroying them while enumerating the
        // transform would change the collection being walked.
        var parts = new List<GameObject>();
        foreach (Transform child in clone.transform)
        {
            parts.Add(child.gameObject);
        }
        foreach (var part in parts)
        {
            UnityEngine.Object.DestroyImmediate(part);
        }

        // Two passes let a component that another still requires go once that other one is gone.
        // Components on children need no pass, since the children were already destroyed.
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var component in clone.GetComponents<Component>())
            {
                if (component is not Transform and not ZNetView)
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
        }
    }

    private static void BuildTill()
    {
        try
        {
            var till = PrefabManager.Instance.CreateClonedPrefab("ALIVE_Till", "piece_chest_wood");
            if (till == null)
            {
                _log?.Warning("ALIVE: this game has no 'piece_chest_wood', so there is no till to pay into.");
                return;
            }

            Hollow(till);
            // Read after Hollow only for the log. With just a transform and a ZNetView left, the
            // till has no renderer or collider, so it cannot be seen or touched.
            var kept = till.GetComponents<Component>().Length;
            var view = till.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
            }

            PrefabManager.Instance.AddPrefab(new CustomPrefab(till, false));
            _log?.Info($"ALIVE: till ready, unseen ({kept} component(s) kept: its transform and network identity).");
        }
        catch (Exception exception)
        {
            _log?.Failure("ALIVE: could not build the till; paying with items (barter or coins) will not work in this game session.", exception);
        }
    }

    // Made from the game's own 'Hammer'; AdminToolLook gives it its look.
    private static void BuildHammer()
    {
        try
        {
            // The source is looked up first so that a missing 'Hammer' gives a clear warning
            // instead of a failed clone.
            var source = PrefabManager.Instance.GetPrefab("Hammer");
            if (source == null)
            {
                _log?.Warning("ALIVE: this game has no 'Hammer', so there is no ALIVE Admin Tool; the console's Place… and Move… still work.");
                return;
            }

            var hammer = new CustomItem("ALIVE_NpcHammer", "Hammer");
            var shared = hammer.ItemDrop.m_itemData.m_shared;
            shared.m_name = "ALIVE Admin Tool";
            shared.m_description = "Right-click to choose an NPC, creature or spawner to place; click one in the world to move it; the wheel turns it. Only admins on this server's admin list can use it.";
            shared.m_buildPieces = null; // not a build tool
            // Durability, repair, value, stacking and quality are switched off or pinned to 1, so
            // the tool is a single unbreakable item with no value.
            shared.m_useDurability = false;
            shared.m_canBeReparied = false;
            shared.m_destroyBroken = false;
            shared.m_value = 0;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.5f;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            // The look is applied before AddItem, so the item is registered with its final look
            // and text.
            AdminToolLook.Apply(hammer.ItemPrefab, shared, _log);
            ItemManager.Instance.AddItem(hammer);
            _log?.Info("ALIVE: the ALIVE Admin Tool is ready, made from 'Hammer'.");
        }
        catch (Exception exception)
        {
            _log?.Failure("ALIVE: could not make the ALIVE Admin Tool; the console's Place… and Move… still work.", exception);
        }
    }

    // Shows a WearNTear's new look and hides its worn and broken ones.
    private static void ShowNew(WearNTear wear)
    {
        if (wear.m_new == null)
        {
            return;
        }
        wear.m_new.SetActive(true);
        // Skips a worn or broken look that is the same object as the new one, which would
        // otherwise switch the new look back off.
        if (wear.m_worn != null && wear.m_worn != wear.m_new)
        {
            wear.m_worn.SetActive(false);
        }
        if (wear.m_broken != null && wear.m_broken != wear.m_new)
        {
            wear.m_broken.SetActive(false);
        }
    }

    /// <summary>
    /// Destroys every T on the prop and its children, inactive ones included, at once rather than
    /// at frame end, so later counts and AddComponent calls see the stripped object.
    /// </summary>
    private static void Strip<T>(GameObject prop) where T : Component
    {
        foreach (var component in prop.GetComponentsInChildren<T>(true))
        {
            UnityEngine.Object.DestroyImmediate(component);
        }
    }
}
