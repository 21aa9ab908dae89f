// Stand-in for the host: the game's own spawn system putting a wild creature into the world. The server's script step
// `spawn PREFAB X Z` makes one of the game's creatures (or pickables) on the ground there, as the game's spawning does.
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ALIVE.Stubs
{
    public static class Wilds
    {
        [ModuleInitializer]
        internal static void Add() => Script.Steps["spawn"] = Spawn;

        private static bool Spawn(string text, StepRun run)
        {
            var words = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 3) throw new ScriptException("say 'spawn PREFAB X Z'");
            var prefab = ZNetScene.instance?.GetPrefab(words[0]);
            if (prefab == null || prefab.GetComponent<Character>() == null && prefab.GetComponent<Pickable>() == null) throw new ScriptException("the game has no creature or pickable '" + words[0] + "'");
            var at = new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), 0f, float.Parse(words[2], CultureInfo.InvariantCulture));
            at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : 0f;
            var made = Object.Instantiate(prefab, at, Quaternion.identity);
            Debug.Log("[script] the game spawns " + words[0] + " " + made.GetComponent<ZNetView>()?.GetZDO()?.m_uid + " at " + at);
            return true;
        }
    }
}
