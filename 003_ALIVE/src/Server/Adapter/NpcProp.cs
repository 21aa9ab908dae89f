using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ALIVE.Server.Adapter
{
    internal static class NpcProp
    {
        static ALIVE.Core.Abstractions.IAliveLog _log;
        /// <summary>
        /// Keeps Build from being subscribed twice, while _log is still replaced on every call.
        /// </summary>
        static bool _hooked;

        internal static void Register(ALIVE.Core.Abstractions.IAliveLog log)
        {
            _log = log;
            if (_hooked) return;
            _hooked = true;
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        static void Build()
        {
            // Unsubscribing makes Build run only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;

            // Each prop is cloned from a vanilla prefab and stripped down to a
            // bare networked object.

            // piece_banner01 does not exist on every game build; fall back to the
            // base 'sign' piece, which every build carries.
            var placeBase = PrefabManager.Instance.GetPrefab("piece_banner01") != null
                ? "piece_banner01" : "sign";
            Make("ALIVE_Signpost", placeBase);
            // Not solid, so players are not blocked by it.
            Make("ALIVE_Villager", "Player", persistent: true, solid: false);
            Make("ALIVE_Model", "piece_chest_wood");
            // The prefab LockTills creates by this name.
            Make("ALIVE_Till", "piece_chest_wood");
            Make("ALIVE_JobBoard", "sign");
            BuildSentry();
        }

        // Registers a sentry's fighting body, with the server's sentry behaviour
        // attached.
        static void BuildSentry()
        {
            try
            {
                string why;
                // why describes the result on success and the reason on failure.
                if (Client.SentryBodyPrefab.Build(
                        body => body.AddComponent<ALIVE.Server.Adapter.ServerSentryBody>(),
                        out why))
                {
                    _log?.Info("ALIVE npcs: registered 'ALIVE_Sentry', a sentry's fighting body (" + why + ").");
                }
                else
                {
                    _log?.Warning("ALIVE npcs: " + why + "; monsters this server's own game runs will not see sentries.");
                }
            }
            catch (System.Exception ex)
            {
                _log?.Failure("ALIVE npcs: could not register 'ALIVE_Sentry'; monsters this server's own game runs will not see sentries.", ex);
            }
        }

        static void Make(string name, string source, bool persistent = true, bool solid = true)
        {
            try
            {
                var clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (clone == null)
                {
                    _log?.Warning("ALIVE npcs: this game has no '" + source + "' to build '" + name + "' from; those NPCs will not show.");
                    return;
                }

                // Colliders and rigidbodies are not MonoBehaviours, so Bare only counts behaviours
                // and the colliders are handled below.
                int parts = Bare(clone);

                // A prop that is not solid loses its colliders, removed at once
                // rather than at the end of the frame.
                if (!solid)
                    foreach (var c in clone.GetComponentsInChildren<UnityEngine.Collider>(true))
                        UnityEngine.Object.DestroyImmediate(c);

                // Whether the game keeps the built object between restarts.
                var mine = clone.GetComponent<global::ZNetView>();
                if (mine != null) mine.m_persistent = persistent;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));

                _log?.Info("ALIVE npcs: registered '" + name + "', built from '" + source + "' (" + parts + " part(s) taken off).");
            }
            catch (System.Exception ex)
            {
                _log?.Failure("ALIVE npcs: could not register '" + name + "'.", ex);
            }
        }

        // Takes off every behaviour a clone brings except its ZNetView, in a few
        // passes since a component another one depends on only goes once that one
        // is gone, and then every rigidbody. Returns how many behaviours went.
        static int Bare(UnityEngine.GameObject clone)
        {
            int removed = 0;
            // Unity will not destroy a component another one requires, so later passes retry;
            // after four passes whatever remains stays.
            for (int pass = 0; pass < 4; pass++)
            {
                var doomed = new List<UnityEngine.Component>();
                foreach (var behaviour in clone.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
                {
                    // The ZNetView stays so the clone remains networked.
                    if (!(behaviour is global::ZNetView))
                        doomed.Add(behaviour);
                }
                if (doomed.Count == 0)
                    break;

                foreach (var component in doomed)
                {
                    // A component destroyed as a dependency earlier in the pass compares equal to
                    // null and is skipped.
                    if (component == null)
                        continue;
                    UnityEngine.Object.DestroyImmediate(component);
                    // Unity's == treats a destroyed object as null, so only components actually
                    // removed are counted.
                    if (component == null)
                        removed++;
                }
            }

            // Removed after the behaviours, so a behaviour that requires a rigidbody no longer
            // holds it in place.
            foreach (var body in clone.GetComponentsInChildren<UnityEngine.Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);

            return removed;
        }
    }
}
