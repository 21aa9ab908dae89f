// Stand-in for another mod, Path of Valheiman (character progression: a passive tree, paths, professions, creature
// and item rarity), which can't be had here. Only its plug-in id and the API members that ALIVE's PovLink looks up,
// doing their work plainly: creatures get a rarity and modifiers when they wake, XP grants raise the level, the build
// (path, ascendancy, nodes taken) is read from this mod's settings file, and its events say each change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Valheiman
{
    [BepInPlugin("prirazo.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public sealed class PovPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private bool _loaded;

        private void Awake()
        {
            Log = Logger;
            Api.Build.Path = Config.Bind("Build", "Path", string.Empty, "The path the character walks.").Value;
            Api.Build.AscendancyClass = Config.Bind("Build", "Ascendancy", string.Empty, "The character's ascendancy class.").Value;
            foreach (var node in Config.Bind("Build", "Nodes", string.Empty, "The passive nodes taken, comma-separated.").Value
                         .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                Api.Progression.Take(node);
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(Api.Creatures));
        }

        // The character is loaded once the game has its local player.
        private void Update()
        {
            if (_loaded || Player.m_localPlayer == null) return;
            _loaded = true;
            Api.Events.Loaded(Player.m_localPlayer);
        }
    }
}

namespace Valheiman.Api
{
    public static class Pov
    {
        public const string ApiVersion = "1.0";

        public static string[] Features { get; } = { "creatures", "creatures.leave-alone", "grant", "rarity", "items.details", "progress", "build" };

        /// <summary>Raised with what changed in the character's build.</summary>
        public static event Action<string[]> Changed;

        internal static void Say(params string[] what) => Changed?.Invoke(what);
    }

    public static class Events
    {
        public static event Action<int> LevelUp;
        public static event Action<string> NodeTaken;
        public static event Action<string> NodeRemoved;
        public static event Action<Player> CharacterLoaded;

        internal static void Leveled(int level) => LevelUp?.Invoke(level);
        internal static void Took(string node) => NodeTaken?.Invoke(node);
        internal static void Loaded(Player player) => CharacterLoaded?.Invoke(player);
    }

    public enum XpKind { Combat, Kills, Crafting, Gathering, Mining, Building, Travel, Map }

    public static class Grant
    {
        /// <summary>The most XP one call may carry.</summary>
        public const int MaxPerCall = 5000;

        public static bool TreeXp(float amount, XpKind kind, string source)
        {
            if (amount <= 0f || amount > MaxPerCall) return false;
            PovPlugin.Log.LogInfo("Path of Valheiman: " + amount.ToString(CultureInfo.InvariantCulture) + " " + kind + " XP from " + source + ".");
            Progression.Add(amount);
            return true;
        }

        public static bool ProfessionXp(string name, double amount)
        {
            if (!Crafting.Professions.Contains(name) || amount <= 0 || amount > MaxPerCall) return false;
            Crafting.Xp[name] = Crafting.Xp.GetValueOrDefault(name) + amount;
            PovPlugin.Log.LogInfo("Path of Valheiman: " + amount.ToString(CultureInfo.InvariantCulture) + " " + name + " XP, " + Crafting.Xp[name].ToString(CultureInfo.InvariantCulture) + " in all.");
            return true;
        }
    }

    public static class Progression
    {
        public const float XpPerLevel = 1000f;
        private static float _xp;
        private static readonly List<string> Taken = new List<string>();

        public static int Level => 1 + (int)(_xp / XpPerLevel);

        public static IReadOnlyList<string> Nodes => Taken;

        internal static void Add(float xp)
        {
            int before = Level;
            _xp += xp;
            for (int level = before + 1; level <= Level; level++)
            {
                PovPlugin.Log.LogInfo("Path of Valheiman: level " + level + ".");
                Events.Leveled(level);
            }
            if (Level > before) Pov.Say("level");
        }

        internal static void Take(string node)
        {
            if (Taken.Contains(node)) return;
            Taken.Add(node);
            Events.Took(node);
            Pov.Say("nodes");
        }
    }

    public static class Build
    {
        public static string Path { get; internal set; } = string.Empty;
        public static string AscendancyClass { get; internal set; } = string.Empty;
    }

    public static class Crafting
    {
        public static string[] Professions { get; } = { "blacksmithing", "alchemy", "cooking", "jewelcrafting" };
        internal static readonly Dictionary<string, double> Xp = new Dictionary<string, double>();
    }

    /// <summary>An item's tier and whether it is identified are in its own data.</summary>
    public static class Items
    {
        public static int RarityOf(ItemDrop.ItemData item) =>
            item != null && item.m_customData.TryGetValue("pov_rarity", out var r) && int.TryParse(r, out var rarity) ? rarity : 0;

        public static bool IsIdentified(ItemDrop.ItemData item) => item == null || !item.m_customData.ContainsKey("pov_unidentified");
    }

    public sealed class Modifier
    {
        public Modifier(string id, string title, string about)
        {
            Id = id;
            Title = title;
            About = about;
        }

        public string Id { get; }
        public string Title { get; }
        public string About { get; }
    }

    /// <summary>A creature's rarity (0 common to 4 legendary), its modifiers (one a rarity step) and whether it is
    /// one of this mod's bosses, rolled by its owner when it first wakes and kept on its object.</summary>
    [HarmonyPatch]
    public static class Creatures
    {
        public static IReadOnlyList<Modifier> Modifiers { get; } = new[]
        {
            new Modifier("frenzied", "Frenzied", "Attacks faster."),
            new Modifier("armored", "Armored", "Takes less damage."),
            new Modifier("vampiric", "Vampiric", "Heals from the blows it lands."),
            new Modifier("swift", "Swift", "Runs faster."),
        };

        private static readonly Dictionary<string, string> Alone = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Random Dice = new Random();

        /// <summary>Creatures of this prefab get no rarity, stars, modifiers or scaling.</summary>
        public static void LeaveAlone(string prefab, string owner)
        {
            if (string.IsNullOrEmpty(prefab)) throw new ArgumentException("a prefab is needed");
            Alone[prefab] = owner ?? string.Empty;
            PovPlugin.Log.LogInfo("Path of Valheiman: " + prefab + " is left alone for " + owner + ".");
        }

        public static int RarityOf(Character character) => Zdo(character)?.GetInt("pov_rarity") ?? 0;

        public static IEnumerable<string> ModifiersOf(Character character) =>
            (Zdo(character)?.GetString("pov_mods") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);

        public static bool IsPovBoss(Character character) => Zdo(character)?.GetBool("pov_boss") ?? false;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        private static void Roll(Character __instance)
        {
            var zdo = Zdo(__instance);
            if (zdo == null || __instance.IsPlayer() || !__instance.GetNView().IsOwner() || zdo.GetBool("pov_rolled")) return;
            zdo.Set("pov_rolled", true);
            var prefab = Utils.GetPrefabName(__instance.gameObject);
            if (Alone.ContainsKey(prefab)) return;
            int roll = Dice.Next(100);
            int rarity = roll < 60 ? 0 : roll < 85 ? 1 : roll < 95 ? 2 : roll < 99 ? 3 : 4;
            var mods = Modifiers.OrderBy(_ => Dice.Next()).Take(rarity).Select(m => m.Id);
            zdo.Set("pov_rarity", rarity);
            zdo.Set("pov_mods", string.Join(",", mods));
            zdo.Set("pov_boss", rarity == 4);
            PovPlugin.Log.LogInfo("Path of Valheiman: " + prefab + " is of rarity " + rarity + " (" + zdo.GetString("pov_mods") + ").");
        }

        private static ZDO Zdo(Character character)
        {
            var view = character == null ? null : character.GetNView();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }
}
