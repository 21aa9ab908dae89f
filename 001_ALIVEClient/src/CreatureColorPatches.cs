using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Diagnostics;
using HarmonyLib;
using ALIVE.Core.Content.Creatures;
using UnityEngine;
using UnityEngine.Rendering;
namespace ALIVE.Client
{
    /// <summary>
    /// Paints a placed creature from the colours recorded on it under alive_cr_colors: its body shifted through the
    /// hue, saturation and value of the shader the game's star levels use, and any glow it gives off.
    /// </summary>
    /// <remarks>
    /// Creatures are the characters other than players. Only materials whose shader has _Hue are shifted; each shifted
    /// copy is made once per material and colours and cached, and a creature with no colours recorded is left unchanged.
    ///
    /// The original materials are put back while the game sets up a creature's star levels and shifted again afterwards,
    /// and the creature's own shifts are added to those the game works out for its level.
    /// </remarks>
    [HarmonyPatch]
    internal static class CreatureColorPatches
    {
        private static readonly int HueId = Shader.PropertyToID ("_Hue");
        private static readonly int SaturationId = Shader.PropertyToID ("_Saturation");
        private static readonly int ValueId = Shader.PropertyToID ("_Value");
        private static readonly int EmissionId = Shader.PropertyToID ("_EmissionColor");
        /// <summary>
        /// Only used to list these properties in the log from Ranges.
        /// </summary>
        private static readonly string[] Shifts = { "_Hue", "_Saturation", "_Value" };
        /// <summary>
        /// Keyed by the original's instance id and the recorded colour text, so creatures with the
        /// same colours share a copy.
        /// </summary>
        private static readonly Dictionary<string, Material> Made = new Dictionary<string, Material>(StringComparer.Ordinal);
        /// <summary>
        /// Copies this class made. Paint skips them, so a material already shifted is never shifted
        /// a second time.
        /// </summary>
        private static readonly HashSet<Material> Ours = new HashSet<Material>();
        /// <summary>
        /// Prefab names already logged by Tell; each is logged once per session.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Only the first failure is logged, so a fault hit on every creature does not flood the
        /// log.
        /// </summary>
        private static bool _saidFailed;

        [HarmonyPostfix, HarmonyPatch (typeof (Character), "Awake")]
        private static void Awake (Character __instance)
        {
            // Every patch catches its own exceptions, so a colour fault never breaks the game's
            // own Awake or level setup.
            try
            {
                if (__instance == null || __instance.IsPlayer ())
                    return;
                ZNetView view = __instance.GetComponent<ZNetView> ();
                if (view == null || !view.IsValid ())
                    return;
                ZDO zdo = view.GetZDO ();
                if (zdo == null)
                    return;
                string text = zdo.GetString ("alive_cr_colors", string.Empty);
                // Text that does not parse leaves the creature as it is and adds no component.
                if (text.Length == 0 || !CreatureColors.TryParse (text, out CreatureColors colours))
                    return;
                GameObject gameObject = __instance.gameObject;
                // Reused if present, so a second Awake does not stack components.
                AliveCreaturePaint aliveCreaturePaint = gameObject.GetComponent<AliveCreaturePaint> ();
                if (aliveCreaturePaint == null)
                    aliveCreaturePaint = gameObject.AddComponent<AliveCreaturePaint> ();
                aliveCreaturePaint.Colors = colours;
                aliveCreaturePaint.Key = text;
                Paint (__instance, aliveCreaturePaint);
            }
            catch (Exception e)
            {
                Fail (e);
            }
        }

        /// <summary>
        /// Puts a character's original materials back for the moment the game sets up the star
        /// levels on its renderers.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch (typeof (LevelEffects), "SetupLevelVisualization")]
        private static void BeforeStars (LevelEffects __instance)
        {
            try
            {
                // Looked up in the parents, since the component sits on the character and
                // LevelEffects may be on a child.
                AliveCreaturePaint? aliveCreaturePaint = __instance == null ? null : __instance.GetComponentInParent<AliveCreaturePaint> ();
                if (aliveCreaturePaint != null)
                    aliveCreaturePaint.Restore ();
            }
            catch (Exception e)
            {
                Fail (e);
            }
        }

        /// <summary>Shifts the materials again once the game has set up the star levels.</summary>
        [HarmonyPostfix, HarmonyPatch (typeof (LevelEffects), "SetupLevelVisualization")]
        private static void AfterStars (LevelEffects __instance)
        {
            try
            {
                AliveCreaturePaint? aliveCreaturePaint = __instance == null ? null : __instance.GetComponentInParent<AliveCreaturePaint> ();
                Character? character = aliveCreaturePaint == null ? null : aliveCreaturePaint.GetComponent<Character> ();
                if (aliveCreaturePaint != null && character != null)
                    Paint (character, aliveCreaturePaint);
            }
            catch (Exception e)
            {
                Fail (e);
            }
        }

        /// <summary>Adds the creature's own shifts to the colour changes the game works out for its star level.</summary>
        [HarmonyPostfix, HarmonyPatch (typeof (LevelEffects), "GetColorChanges")]
        private static void Fallen (LevelEffects __instance, ref float hue, ref float saturation, ref float value)
        {
            try
            {
                AliveCreaturePaint? aliveCreaturePaint = __instance == null ? null : __instance.GetComponentInParent<AliveCreaturePaint> ();
                if (aliveCreaturePaint == null || aliveCreaturePaint.Colors is not { } colours)
                    return;
                // The recorded hue is in degrees and the game's is in turns. For example, 90
                // degrees adds 0.25; the sum is then folded by Wrap.
                hue = Wrap (hue + (float) (colours.Hue / 360.0));
                saturation = saturation + (float) colours.Saturation;
                value = value + (float) colours.Brightness;
            }
            catch (Exception e)
            {
                Fail (e);
            }
        }

        private static void Paint (Character character, AliveCreaturePaint aliveCreaturePaint)
        {
            // A component with no parsed colours paints nothing.
            if (aliveCreaturePaint.Colors is not { } c)
                return;
            int shifted = 0;
            int kept = 0;
            string keptShader = string.Empty;
            string ranges = string.Empty;
            Renderer[] renderers = character.GetComponentsInChildren<Renderer> (true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                    continue;
                // Only mesh and skinned-mesh renderers are changed; particle and other renderers
                // keep their materials.
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer))
                    continue;
                // sharedMaterials hands back a copy, so the array is edited and then assigned back
                // in one go.
                Material[] shared = renderer.sharedMaterials;
                bool changed = false;
                // every material the creature carries is shifted in its own right; a slot whose shader
                // has no _Hue is left as it is, and a renderer with none of them is not touched at all
                for (int slot = 0; slot < shared.Length; slot++)
                {
                    Material original = shared[slot];
                    if (original == null || Ours.Contains (original))
                        continue;
                    if (!original.HasProperty (HueId))
                    {
                        kept++;
                        if (keptShader.Length == 0 && original.shader != null)
                            keptShader = original.shader.name;
                        continue;
                    }
                    // Only the first shifted material's properties are described in the log.
                    if (ranges.Length == 0)
                        ranges = Ranges (original);
                    // Recorded before the swap, so Restore can put this slot back.
                    aliveCreaturePaint.Remember (renderer, slot, original);
                    shared[slot] = Shifted (original, c, aliveCreaturePaint.Key);
                    changed = true;
                    shifted++;
                }
                // Skipped when nothing changed, so an untouched renderer is not reassigned.
                if (changed)
                    renderer.sharedMaterials = shared;
            }
            Tell (character, shifted, kept, keptShader, ranges, c);
        }

        /// <summary>
        /// A copy of a material with the creature's shifts and glow on it, named after the original so the
        /// substitute is traceable, cached by the original and the colours so the same copy is handed out
        /// each time it is asked for.
        /// </summary>
        private static Material Shifted (Material m, CreatureColors c, string key)
        {
            // For example, instance id 12345 with colour text K gives the key "12345|K".
            string cacheKey = $"{ m.GetInstanceID ().ToString (CultureInfo.InvariantCulture) }|{ key }";
            // A destroyed material compares equal to null in Unity, so it is made afresh.
            if (Made.TryGetValue (cacheKey, out Material? cached) && cached != null)
                return cached;
            var shifted = new Material (m)
            {
                name = $"{ m.name } (ALIVE colours)"
            };
            // shifted from the material's own values rather than from zero
            float hue = Wrap (m.GetFloat (HueId) + (float) (c.Hue / 360.0));
            Set (shifted, HueId, "_Hue", hue, turns: true);
            if (m.HasProperty (SaturationId))
                Set (shifted, SaturationId, "_Saturation", m.GetFloat (SaturationId) + (float) c.Saturation, turns: false);
            if (m.HasProperty (ValueId))
                Set (shifted, ValueId, "_Value", m.GetFloat (ValueId) + (float) c.Brightness, turns: false);
            // A glow is used only with exactly three components and where the shader has an
            // emission colour.
            if (c.Glow is IReadOnlyList<double> g && g.Count == 3 && m.HasProperty (EmissionId))
            {
                float strength = (float) c.GlowStrength;
                // The colour is scaled by the strength. For example, (1, 0.5, 0) at strength 2
                // gives (2, 1, 0).
                shifted.SetColor (EmissionId, new Color ((float) g[0] * strength, (float) g[1] * strength, (float) g[2] * strength, 1f));
                shifted.EnableKeyword ("_EMISSION");
                shifted.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            Made[cacheKey] = shifted;
            Ours.Add (shifted);
            return shifted;
        }

        private static void Set (Material m, int id, string name, float v, bool turns)
        {
            Shader shader = m.shader;
            int index = shader == null ? -1 : shader.FindPropertyIndex (name);
            if (index >= 0 && shader.GetPropertyType (index) == ShaderPropertyType.Range)
            {
                Vector2 limits = shader.GetPropertyRangeLimits (index);
                // On a range that starts at 0 or above, a negative hue is moved up a turn before
                // clamping. For example, -0.25 becomes 0.75.
                if (turns && limits.x >= 0f && v < 0f)
                    v += 1f;
                v = Mathf.Clamp (v, limits.x, limits.y);
            }
            // A property that is not a range is set unclamped.
            m.SetFloat (id, v);
        }

        /// <summary>A hue shift in turns, folded back to between minus half a turn and half a turn.</summary>
        private static float Wrap (float turns)
        {
            // The result is at least -0.5 and below 0.5. For example, 0.75 gives 0.75 -
            // floor(1.25) = -0.25, and 0.5 gives -0.5.
            return turns - Mathf.Floor (turns + 0.5f);
        }

        /// <summary>
        /// A shader's shift properties with their values and, where they are ranges, their limits, read from
        /// the shader rather than assumed.
        /// </summary>
        private static string Ranges (Material m)
        {
            Shader shader = m.shader;
            if (shader == null)
                return "no shader";
            var parts = new List<string> ();
            foreach (string name in Shifts)
            {
                int index = shader.FindPropertyIndex (name);
                if (index < 0)
                    continue;
                string value = m.GetFloat (name).ToString ("0.###", CultureInfo.InvariantCulture);
                if (shader.GetPropertyType (index) == ShaderPropertyType.Range)
                {
                    Vector2 limits = shader.GetPropertyRangeLimits (index);
                    parts.Add ($"{ name } { value } ({ limits.x.ToString ("0.###", CultureInfo.InvariantCulture) } to { limits.y.ToString ("0.###", CultureInfo.InvariantCulture) })");
                }
                else
                    parts.Add ($"{ name } { value }");
            }
            return $"{ shader.name }: { string.Join (", ", parts) }";
        }

        /// <summary>
        /// What was found, once per prefab, with a warning where nothing of the creature's look shifted, since the colours are then saying nothing,
        /// and the glow's strength where there is one.
        /// </summary>
        private static void Tell (Character character, int shifted, int kept, string keptShader, string ranges, CreatureColors c)
        {
            GameObject gameObject = character.gameObject;
            string name = Utils.GetPrefabName (gameObject);
            // Add returns false for a name already seen, so later creatures of the same prefab are
            // not logged, even with other colours.
            if (!Told.Add (name))
                return;
            string message = $"ALIVE colours: { name }: { shifted } part{ (shifted == 1 ? string.Empty : "s") } of its look shifted" +
                (ranges.Length > 0 ? $" ({ ranges })" : string.Empty) +
                (kept > 0 ? $"; { kept } kept { (kept == 1 ? "its" : "their") } colours (not the creature shader" + (keptShader.Length > 0 ? $": { keptShader }" : string.Empty) + ")" : string.Empty) +
                (c.Glow != null ? $"; glow { c.GlowStrength.ToString ("0.#", CultureInfo.InvariantCulture) }" : string.Empty) +
                ".";
            // With nothing shifted, the recorded colours have no effect on the creature, so it is
            // a warning.
            if (shifted == 0)
                AliveProps.Log?.Warning (message + " Nothing of it is drawn with the creature shader, so it keeps the base's colours.");
            else
                AliveProps.Log?.Info (message);
            if (DebugLog.Game.On (DebugArea.LevelObject))
                DebugLog.Game.Write (DebugArea.LevelObject, message);
        }

        private static void Fail (Exception e)
        {
            if (_saidFailed)
                return;
            _saidFailed = true;
            // Only the exception's message is written, not its stack.
            AliveProps.Log?.Warning ("ALIVE: a creature's colours could not be applied: " + e.Message);
        }
    }
}
