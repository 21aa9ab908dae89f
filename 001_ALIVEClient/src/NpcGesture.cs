using System;
using ALIVE.Core.Abstractions;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// A gesture an NPC plays, signalled through the animator the creature already has. The name
    /// is never trusted from the server: only a parameter the creature really has is ever driven.
    /// A gesture the creature does not make is skipped, not improvised.
    /// </summary>
    internal static class NpcGesture
    {
        private const string Stop = "emote_stop";
        private const float HoldSeconds = 8f;
        private static Animator _holding;
        private static string _held = string.Empty;
        private static float _releaseAt;

        /// <summary>Plays a gesture on an NPC: a trigger fires once, a held gesture is released later.</summary>
        internal static void Play(GameObject npc, string emote, IAliveLog log)
        {
            // An empty name, or one with ':', is never played.
            if (npc == null || string.IsNullOrEmpty(emote) || emote.Contains(':')) return;
            var animator = npc.GetComponentInChildren<Animator>();
            if (animator == null) return;
            // Runs before the checks below, so an earlier held gesture ends even if the new one is
            // skipped.
            Release(); // only one gesture at a time
            var parameter = "emote_" + emote;
            bool haveStop = false;
            AnimatorControllerParameterType? type = null;
            // Matched by exact name: "wave" looks for "emote_wave".
            foreach (var p in animator.parameters)
            {
                if (p.name == Stop) haveStop = true;
                if (p.name == parameter) type = p.type;
            }
            if (type == null)
            {
                log.Info("ALIVE: an NPC cannot make the gesture '" + emote + "'; skipped.");
                return;
            }
            // Clears a stop still pending, so it cannot cancel the gesture that is about to start.
            if (haveStop) animator.ResetTrigger(Stop);
            // A float or int parameter of that name is found but never driven.
            if (type == AnimatorControllerParameterType.Trigger)
            {
                animator.SetTrigger(parameter);
            }
            else if (type == AnimatorControllerParameterType.Bool)
            {
                animator.SetBool(parameter, true);
                _holding = animator;
                _held = parameter;
                // One hold at a time: a later Play releases this one first.
                _releaseAt = Time.time + HoldSeconds; // a safety release if nothing releases it sooner
            }
        }

        internal static void Tick()
        {
            // Must run every frame for the timed release to happen.
            if (_holding != null && Time.time >= _releaseAt) Release();
        }

        internal static void Release()
        {
            var animator = _holding;
            // Cleared first, so calling Release again does nothing.
            _holding = null;
            if (animator == null || _held.Length == 0) return;
            animator.SetBool(_held, false);
            foreach (var p in animator.parameters)
            {
                // The stop is fired only where it is a trigger; Play resets it by name alone.
                if (p.name == Stop && p.type == AnimatorControllerParameterType.Trigger) { animator.SetTrigger(Stop); break; }
            }
            _held = string.Empty;
        }
    }
}
