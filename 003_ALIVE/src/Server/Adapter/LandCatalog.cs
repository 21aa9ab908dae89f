/*
 * Builds the server's catalog of what spawns and grows in each biome. It reads the zone controller
 * prefab's SpawnSystem lists, the most recently woken live SpawnSystem, and ZoneSystem's
 * vegetation. Update is polled with a clock: it retries Build until a read succeeds or when a
 * rebuild is asked through the Rebuild callback, then reads once more after a live spawner has
 * stood for SettleSeconds. Build merges spawner rows through one shared seen-set, turns biome
 * masks into land names, keeps only items ObjectDB knows, and hands the result to LandCatalog.Set.
 * LiveSpawners supplies the live spawner through a Harmony postfix on SpawnSystem.Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Server.Jobs;
using UnityEngine;

namespace ALIVE.Server.Adapter
{
    /// <summary>
    /// The lands and what can be made to grow in them, read the same way the game itself lays out its spawners (SpawnSystem
    /// on the zone's spawn controller, one per zone) and growing things (ZoneVegetation). Read once the game has its tables:
    /// of any spawner that is live, the world's own until one exists (next thing below).
    /// </summary>
    internal sealed class LandCatalogBuilder
    {
        /// <summary>
        /// How long a live spawner has stood before the read is done against its lists rather than the zone prefab's alone.
        /// </summary>
        private const float SettleSeconds = 10f;
        /// <summary>
        /// After this many failed reads in a row, polling slows from every 2 seconds to every 30
        /// and an empty read is published.
        /// </summary>
        private const int GiveUpAfter = 5;

        private readonly LandCatalog _lands;
        private readonly IAliveLog _log;
        /// <summary>
        /// Clock time before which Update does nothing.
        /// </summary>
        private float _nextLook;
        /// <summary>
        /// _built means a read has succeeded; _readLive means that read included a live spawner;
        /// _again means a rebuild was asked; _saidFailed means the failure warning was already
        /// given.
        /// </summary>
        private bool _built, _readLive, _again, _saidFailed;
        private int _failures;

        internal LandCatalogBuilder(LandCatalog lands, IAliveLog log)
        {
            _lands = lands;
            _log = log;
            // The catalog can ask for a fresh read, which the next due Update performs; the answer
            // tells the caller whether a read has already been done.
            lands.Rebuild = () => { _again = true; return _built; };
        }

        internal void Update(float now)
        {
            if (now < _nextLook) return;
            // Scheduled before any work, so a failing Build is not retried on every call; for
            // example, after the fifth failure in a row the next look is 30 seconds on.
            _nextLook = now + (_failures >= GiveUpAfter ? 30f : 2f);
            if (!_built || _again)
            {
                Build();
                return;
            }
            // the world's own spawner appears as the game builds that world's zones, and a table read early says nothing of the
            // whole of it until the read is done again: one read against a settled live one's lists once any has stood long enough
            if (_readLive || LiveSpawners.Current == null) return;
            // The first Update that sees a live spawner only starts the clock. Once SettleSeconds
            // have passed a Build runs, and its success sets _readLive so the extra read happens
            // once.
            if (_stoodSince < 0f) _stoodSince = now;
            else if (now - _stoodSince >= SettleSeconds) Build();
        }

        // when a live spawner was first seen standing, or -1 before that
        private float _stoodSince = -1f;

        /// <summary>False while the game itself has nothing loaded to read from yet; the read is then asked again.</summary>
        internal bool Build()
        {
            var zones = global::ZoneSystem.instance;
            // Returning false here counts no failure, so the read is simply tried again at the
            // next look.
            if (zones == null || global::ZNetScene.instance == null || global::ObjectDB.instance == null) return false;
            try
            {
                var unnamed = new HashSet<string>(StringComparer.Ordinal);
                var spawns = new List<LandSpawn>();
                // Shared by both spawners, so a row the live spawner repeats from the prefab's
                // lists is added only once.
                var doneSpawns = new HashSet<string>(StringComparer.Ordinal);
                var preparations = zones.m_zoneCtrlPrefab == null ? null : zones.m_zoneCtrlPrefab.GetComponent<global::SpawnSystem>();
                var preparedSpawns = preparations == null ? 0 : Rows(preparations, spawns, doneSpawns, unnamed);
                var live = LiveSpawners.Current;
                var liveSpawns = live == null ? 0 : Rows(live, spawns, doneSpawns, unnamed);

                var growth = new List<LandGrowth>();
                foreach (var v in zones.m_vegetation)
                {
                    if (v == null || v.m_prefab == null) continue;
                    var picks = new List<LandPick>();
                    var gathered = new List<string>();
                    Gathered(v.m_prefab, picks, gathered, unnamed);
                    // Vegetation that yields nothing collectable is left out.
                    if (picks.Count == 0 && gathered.Count == 0) continue;
                    growth.Add(new LandGrowth
                    {
                        Prefab = v.m_prefab.name,
                        Lands = LandsOf((int)v.m_biome),
                        Enabled = v.m_enable,
                        Pickups = picks,
                        Gathered = gathered,
                        EveryLand = NamesEveryLand((int)v.m_biome),
                    });
                }
                var from = live == null ? $"the spawner prefab's lists ({preparedSpawns} rows; no live spawner yet)"
                    : $"the spawner prefab's lists ({preparedSpawns} rows) and a live spawner's ({liveSpawns} more rows)";
                _lands.Set(new LandRead { Spawns = spawns, Growth = growth, Unnamed = unnamed, From = from });
                _built = true;
                _again = false;
                // Only a read that included a live spawner ends the settle wait in Update.
                _readLive = live != null;
                // Success resets the failure count, so polling goes back to every 2 seconds.
                _failures = 0;

                var names = new List<string>();
                // Lands, ListOf and Everywhere are read back from the catalog after Set to
                // summarize each land for the log.
                foreach (var name in _lands.Lands)
                {
                    var list = _lands.ListOf(name);
                    names.Add($"{name} {list.Creatures.Count} creatures, {list.Pickups.Count + list.Drops.Count + list.ChoppedAndMined.Count} things to collect");
                }
                _log.Info($"ALIVE jobs: the land list is ready, read from {from}: {(names.Count == 0 ? "nothing in any land" : string.Join("; ", names))}.");
                if (_lands.Everywhere.Count > 0)
                    _log.Info($"ALIVE jobs: left out of every land, as the game's lists name all of them for it (no job asks for it): {string.Join(", ", _lands.Everywhere)}.");
                return true;
            }
            catch (Exception by)
            {
                _failures++;
                // A failed read clears a pending rebuild request, so a catalog already built keeps
                // its last good read until asked again, while one never built is retried at the
                // next look.
                _again = false;
                if (!_saidFailed)
                {
                    _saidFailed = true;
                    _log.Warning($"ALIVE jobs: could not read what lives and grows in each land, so no job can be made up yet and "
                        + $"merchants that buy a biome's drops buy nothing: {by.Message}");
                }
                // At exactly the fifth failure, and only if no good read was ever published, an
                // empty read is set so users of the catalog stop waiting; later failures do not
                // repeat it.
                if (_failures == GiveUpAfter && !_lands.Ready)
                {
                    _lands.Set(new LandRead { From = "nothing: the game's tables could not be read" });
                    _log.Warning("ALIVE jobs: the game's tables still cannot be read. Boards that use the job pool post their own jobs only until they can.");
                }
                return false;
            }
        }

        /// <summary>Copies the spawner's rows (the zone prefab's lists or a run's own) into <paramref name="into"/>, keeping each row once.</summary>
        private static int Rows(global::SpawnSystem spawner, List<LandSpawn> into, HashSet<string> seen,
            HashSet<string> unnamed)
        {
            // Counts only the rows this call adds, which Build reports for each source.
            var added = 0;
            if (spawner.m_spawnLists == null) return 0;
            foreach (var list in spawner.m_spawnLists)
            {
                if (list == null || list.m_spawners == null) continue;
                foreach (var s in list.m_spawners)
                {
                    if (s == null || s.m_prefab == null) continue;
                    var key = RowKey(s);
                    // The key holds prefab, biome mask, required global key and enabled state, so
                    // rows that differ only in other fields count once.
                    if (!seen.Add(key)) continue;
                    var character = s.m_prefab.GetComponent<global::Character>();
                    var drops = new List<LandDrop>();
                    var dropListAt = s.m_prefab.GetComponent<global::CharacterDrop>();
                    if (dropListAt != null && dropListAt.m_drops != null)
                    {
                        foreach (var d in dropListAt.m_drops)
                        {
                            if (d == null || d.m_prefab == null) continue;
                            var item = d.m_prefab.name;
                            // Drops whose prefab ObjectDB does not know as an item are skipped.
                            if (!IsItem(item, unnamed)) continue;
                            drops.Add(new LandDrop { Item = item, Min = d.m_amountMin, Max = d.m_amountMax, Chance = d.m_chance });
                        }
                    }
                    into.Add(new LandSpawn
                    {
                        Prefab = s.m_prefab.name,
                        Lands = LandsOf((int)s.m_biome),
                        Enabled = IsEnabled(s),
                        RequiredKey = s.m_requiredGlobalKey ?? string.Empty,
                        IsCharacter = character != null,
                        Health = character == null ? 0 : character.m_health,
                        Boss = character != null && character.m_boss,
                        Drops = drops,
                        EveryLand = NamesEveryLand((int)s.m_biome),
                    });
                    added++;
                }
            }
            return added;
        }

        /// <summary>True when the game knows the item; one without a display name is also noted in <paramref name="unnamed"/>.</summary>
        private static bool IsItem(string name, HashSet<string> unnamed)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // The prefab is looked up by name in ObjectDB, and a name it does not know is not an
            // item.
            var item = global::ObjectDB.instance.GetItemPrefab(name);
            if (item == null) return false;
            var drop = item.GetComponent<global::ItemDrop>();
            // An item without a display name is still kept, only recorded as unnamed.
            if (drop == null || string.IsNullOrEmpty(drop.m_itemData?.m_shared?.m_name)) unnamed.Add(name);
            return true;
        }

        /// <summary>
        /// Two rows for one prefab with the same biome mask and key, one of them disabled, get keys
        /// ending in "1" and "0", so both stay.
        /// </summary>
        private static string RowKey(global::SpawnSystem.SpawnData s) =>
            $"{s.m_prefab.name}|{(int)s.m_biome}|{s.m_requiredGlobalKey}|{(s.m_enabled && !s.m_devDisabled ? "1" : "0")}";

        /// <summary>
        /// Enabled means switched on and not dev-disabled; RowKey folds in the same test.
        /// </summary>
        private static bool IsEnabled(global::SpawnSystem.SpawnData s) => s.m_enabled && !s.m_devDisabled;

        /// <summary>True only when the row names every land.</summary>
        private static bool NamesEveryLand(int mask) { LandsOf(0); return _everyLand != 0 && (mask & _everyLand) == _everyLand; }

        /// <summary>One "land" per single-bit biome the mask holds; combined biome values are skipped.</summary>
        private static List<string> LandsOf(int mask)
        {
            // The tables are built on the first call and shared by every builder, which is why
            // NamesEveryLand calls LandsOf(0) before reading _everyLand.
            if (_landNames == null || _landBits == null)
            {
                var names = new List<string>();
                var bits = new List<int>();
                foreach (global::Heightmap.Biome b in Enum.GetValues(typeof(global::Heightmap.Biome)))
                {
                    var value = (int)b;
                    // Zero and multi-bit values are skipped: value & (value - 1) is non-zero only
                    // when more than one bit is set, for example 6 & 5 = 4 while 4 & 3 = 0.
                    if (value == 0 || (value & (value - 1)) != 0) continue;
                    names.Add(b.ToString());
                    bits.Add(value);
                }
                _landNames = names.ToArray();
                _landBits = bits.ToArray();
                var every = 0;
                foreach (var v in bits) every |= v;
                // The union of every single-bit land; NamesEveryLand is true only for a mask
                // holding all of these bits.
                _everyLand = every;
            }
            var at = new List<string>();
            // With single-bit members 1, 2 and 4, mask 5 yields the names of 1 and 4, and mask 0
            // yields an empty list.
            for (var i = 0; i < _landBits.Length; i++)
                if ((mask & _landBits[i]) != 0) at.Add(_landNames[i]);
            return at;
        }

        /// <summary>
        /// Filled once by LandsOf, with names and bits lined up index by index.
        /// </summary>
        private static string[] _landNames;
        private static int[] _landBits;
        private static int _everyLand;

        private static void Gathered(GameObject prefab, List<LandPick> picks, List<string> gathered, HashSet<string> unnamed)
        {
            // A Pickable gives its item and amount, and an amount under 1 counts as 1.
            var pickable = prefab.GetComponent<global::Pickable>();
            if (pickable != null && pickable.m_itemPrefab != null)
            {
                var item = pickable.m_itemPrefab.name;
                if (IsItem(item, unnamed)) picks.Add(new LandPick { Item = item, Amount = Math.Max(1, pickable.m_amount) });
            }
            var loose = prefab.GetComponent<global::PickableItem>();
            if (loose != null && loose.m_itemPrefab != null)
            {
                var item = loose.m_itemPrefab.name;
                if (IsItem(item, unnamed)) picks.Add(new LandPick { Item = item, Amount = Math.Max(1, loose.m_stack) });
            }
            // Names from every drop table are collected first and checked against ObjectDB
            // together at the end, so the same item can appear more than once.
            var dropped = new List<string>();
            var split = prefab.GetComponent<global::DropOnDestroyed>();
            if (split != null) Table(split.m_dropWhenDestroyed, dropped);
            var tree = prefab.GetComponent<global::TreeBase>();
            if (tree != null)
            {
                Table(tree.m_dropWhenDestroyed, dropped);
                // Trees also drop through the log they fall into, followed down its sub-logs.
                Log(tree.m_logPrefab, dropped, 0);
            }
            var rock = prefab.GetComponent<global::MineRock>();
            if (rock != null) Table(rock.m_dropItems, dropped);
            var rock5 = prefab.GetComponent<global::MineRock5>();
            if (rock5 != null) Table(rock5.m_dropItems, dropped);
            var broken = prefab.GetComponent<global::Destructible>();
            // A destructible that leaves a mine rock behind is credited with that rock's drops.
            if (broken != null && broken.m_spawnWhenDestroyed != null)
            {
                var cave = broken.m_spawnWhenDestroyed.GetComponent<global::MineRock5>();
                if (cave != null) Table(cave.m_dropItems, dropped);
                var place = broken.m_spawnWhenDestroyed.GetComponent<global::MineRock>();
                if (place != null) Table(place.m_dropItems, dropped);
            }
            foreach (var item in dropped)
                if (IsItem(item, unnamed)) gathered.Add(item);
        }

        private static void Log(GameObject prefab, List<string> into, int depth)
        {
            // Depth starts at 0 and stops past 3, so at most four logs of a chain are read, which
            // also ends a chain that loops back.
            if (prefab == null || depth > 3) return;
            var log = prefab.GetComponent<global::TreeLog>();
            if (log == null) return;
            Table(log.m_dropWhenDestroyed, into);
            Log(log.m_subLogPrefab, into, depth + 1);
        }

        private static void Table(global::DropTable table, List<string> into)
        {
            // A null table adds nothing, and entries without an item are skipped.
            foreach (var d in table?.m_drops ?? new List<global::DropTable.DropData>())
                if (d.m_item != null) into.Add(d.m_item.name);
        }
    }

    /// <summary>
    /// Keeps the most recently woken live spawner, for the catalog read above to read against once one stands.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class LiveSpawners
    {
        /// <summary>
        /// A later Awake replaces an earlier spawner here. A destroyed spawner compares equal to
        /// null under Unity's rule, and Current turns that into a plain null.
        /// </summary>
        private static global::SpawnSystem _latest;

        /// <summary>The live spawner a read should read, while one stands; the game has none outside a world being run.</summary>
        internal static global::SpawnSystem Current => _latest == null ? null : _latest;

        /// <summary>
        /// Runs after each SpawnSystem.Awake, so the spawner that woke last is the one kept.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(global::SpawnSystem), "Awake")]
        private static void Woke(global::SpawnSystem __instance) => _latest = __instance;
    }
}
