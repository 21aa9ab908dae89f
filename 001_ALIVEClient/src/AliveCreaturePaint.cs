using System.Collections.Generic;
using ALIVE.Core.Content.Creatures;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// What a placed creature's colours were read from, kept on the instance so the shifted copies can be put on again when the game sets up its star levels.
    /// </summary>
    /// <remarks>
    /// See <see cref="CreatureColorPatches"/> for where this class is used.
    ///
    /// Uses a list to keep track of the materials swapped out of each renderer's slots, so that they
    /// can be restored if needed.
    /// </remarks>
    internal sealed class AliveCreaturePaint : MonoBehaviour
    {
        /// <summary>
        /// Each entry is one renderer slot and the material that was in it before the shifted copy
        /// went in.
        /// </summary>
        private readonly List<(Renderer renderer, int slot, Material original)> _swapped = new List<(Renderer renderer, int slot, Material original)> ();

        /// <summary>The colours read from the creature's ZDO, null where none was recorded on it.</summary>
        internal CreatureColors? Colors { get; set; }

        /// <summary>The colours as recorded, which the shifted materials are cached by.</summary>
        internal string Key { get; set; } = string.Empty;

        /// <summary>Records a material swapped out of a renderer's slot, so it can be put back.</summary>
        internal void Remember (Renderer renderer, int slot, Material original) =>
            _swapped.Add ((renderer, slot, original));

        /// <summary>
        /// Puts the original materials back in their slots and forgets them.
        /// </summary>
        internal void Restore ()
        {
            foreach ((Renderer renderer, int slot, Material original) in _swapped)
            {
                // A renderer destroyed since then is skipped.
                if (renderer == null)
                    continue;
                Material[] shared = renderer.sharedMaterials;
                // A slot past the renderer's current materials is skipped rather than grown into.
                if (slot >= shared.Length)
                    continue;
                shared[slot] = original;
                // Assigned per entry, since each read of sharedMaterials is a fresh copy and would
                // lose an unsaved edit.
                renderer.sharedMaterials = shared;
            }
            // Cleared so the next Paint records the slots afresh rather than adding to them.
            _swapped.Clear ();
        }
    }
}
