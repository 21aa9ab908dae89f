using System;
using System.Collections.Generic;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// Plays a sound when the player's active quest changes, using sounds the game already ships.
    /// </summary>
    /// <remarks>
    /// Each sound is looked for in the clips the running game has actually loaded, by the
    /// name it would have there, and a sound that is not there is skipped quietly rather
    /// than guessed at.
    /// </remarks>
    internal sealed class QuestSounds
    {
        private readonly IAliveLog _log;
        private AudioSource _source;
        private bool _searched;
        /// <summary>
        /// Makes sure the nothing-found note is logged only once.
        /// </summary>
        private bool _saidNothingFound;

        // Kept once found, by the name the clip carries rather than by which bundle it came
        // from, because the same clip name turns up under more than one bundle's copy.
        private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);

        /// <summary>Whether the player has this switched on, already settled by the caller.</summary>
        internal bool Enabled { get; set; } = true;

        /// <summary>How loud the cue is, from 0 to 1.</summary>
        internal float Volume { get; set; } = 0.5f;

        internal QuestSounds(IAliveLog log)
        {
            _log = log;
        }

        /// <summary>Plays the cue that fits the kind of change.</summary>
        internal void Play(QuestNotice notice)
        {
            // Zero or negative volume plays nothing; anything above 1 is clamped below.
            if (!Enabled || notice == null || Volume <= 0f) return;

            string[] names;
            switch (notice.Change)
            {
                // Change 4 gets Completed, 5 and 6 get Lost, and every other value, including
                // unknown ones, gets Accepted.
                case 4: names = Completed; break;
                case 5: names = Lost; break;
                case 6: names = Lost; break;
                default: names = Accepted; break;
            }

            var clip = Find(names);
            if (clip == null)
            {
                if (_saidNothingFound) return;
                _saidNothingFound = true;
                _log.Info("ALIVE: this game build has none of the sounds ALIVE uses for quests, so quest cues stay silent.");
                return;
            }

            var source = Speaker();
            // With no host there is no speaker, and the cue is dropped.
            source?.PlayOneShot(clip, Mathf.Clamp01(Volume));
        }

        private AudioClip Find(IReadOnlyList<string> names)
        {
            // The null check matters because a cached clip can be destroyed; it then reads as null
            // and the lookup moves on.
            foreach (var name in names)
                if (_clips.TryGetValue(name, out var cached) && cached != null) return cached;

            // Looked for the first time something actually needs one, not at startup.
            if (!_searched)
            {
                // Set before searching, so a failed search is not retried. There is only ever one
                // search, so clips loaded after it are not picked up.
                _searched = true;
                try
                {
                    // The first clip found under a name is kept, and later ones with the same name
                    // are ignored.
                    foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
                        if (clip != null && !_clips.ContainsKey(clip.name)) _clips[clip.name] = clip;
                }
                catch (Exception e)
                {
                    _log.Warning("ALIVE: could not look up the game's sounds: " + e.Message);
                }
            }

            foreach (var name in names)
                if (_clips.TryGetValue(name, out var found) && found != null) return found;
            return null;
        }

        private AudioSource Speaker()
        {
            if (_source != null) return _source;
            var host = ClientRunner.Object;
            if (host is null) return null;
            _source = host.GetComponent<AudioSource>() ?? host.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            // No spatial blend, these are quest UI cues, not something in the world, so they
            // should be heard wherever the camera is rather than only near a point in space.
            _source.spatialBlend = 0f;
            return _source;
        }

        /// <summary>
        /// Names are tried in order and the first one loaded wins; sfx_gui_select is the shared
        /// last resort.
        /// </summary>
        private static readonly string[] Accepted = { "sfx_rune_use", "sfx_guardstone_activate", "sfx_gui_select" };
        private static readonly string[] Completed = { "sfx_skill_levelup", "sfx_levelup", "sfx_gui_craft" };
        private static readonly string[] Lost = { "sfx_gui_denied", "sfx_build_hammer_wood", "sfx_gui_select" };
    }
}
