/*
 * Turns one LandRead into a ranked LandList per land, then publishes the lists for lookups. Set
 * calls Build, which walks the spawns and then the growth, gathering each land's items in a
 * private Making. Each Making is then frozen by Done into a LandList. Prefabs marked EveryLand go
 * to one shared list instead of any land's own lists. Build runs outside the lock; the finished
 * dictionary, the every-land list, ReadFrom and Version are swapped in together under _gate, and
 * every reader takes that same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/**********************************************************************************\
  ALIVE server · the lands finding runs, catalogued once.

  A finding planned land ranks what it knows: an unnamed item is never
  listed, and a drop below an even chance is not listed either. Each
  creature's drops are kept commonest first.

\**********************************************************************************/

namespace ALIVE.Server.Jobs
{
    /// What one land can name, ranked the way the runs are.
    ///
    /// <para>
    /// Built once, when the reaction packages arrive, so a finding which plans
    /// ten runs does not read every reaction ten times over.
    /// </para>
    public sealed class LandCatalog : ILandCatalog
    {
        /// <summary>
        /// Creature compares a drop's Chance with this, so a drop of exactly 0.5 is kept and one of
        /// 0.49 is not. The drop's item still reaches the land's AllItems either way.
        /// </summary>
        public const double LeastChance = 0.5;

        private readonly object _gate = new object();

        // Keyed by land, ordinal.
        private System.Collections.Generic.Dictionary<string, ALIVE.Server.Jobs.LandList> _lists;
        /// <summary>
        /// Spawns are read before growth, so an every-land creature met first comes before an
        /// every-land plant.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<string> _everywhere = System.Array.Empty<string>();

        /// <summary>
        /// Holds the From of the last read passed to Set, or empty when that From was null.
        /// </summary>
        public string ReadFrom { get; private set; } = string.Empty;

        /// Reads the shipped reactions again. Null until something sets it.
        public System.Func<bool> Rebuild { get; set; }

        /// Whether the catalogue has been built at all.
        public bool Ready
        {
            get
            {
                lock (_gate)
                {
                    // Turns true at the first Set and never turns back, since Set always stores a
                    // non-null dictionary.
                    return _lists != null;
                }
            }
        }

        /// <summary>How many times the catalogue has been set.</summary>
        public int Version { get; private set; }

        /// <summary>The prefabs declared <c>EveryLand</c>, in the order they were first met.
        /// Ordinal.</summary>
        public System.Collections.Generic.IReadOnlyList<string> Everywhere
        {
            get
            {
                lock (_gate)
                {
                    return _everywhere;
                }
            }
        }

        public IReadOnlyList<string> Lands
        {
            get
            {
                lock (_gate)
                {
                    // Before the first Set there are no lands, so an empty list comes back rather
                    // than null.
                    if (_lists == null) return System.Array.Empty<string>();
                    // Returns a fresh list sorted by ordinal order, so the caller never holds the
                    // live dictionary's keys.
                    return _lists.Keys.OrderBy(k => k, System.StringComparer.Ordinal).ToList();
                }
            }
        }

        public void Set(LandRead read)
        {
            if (read == null) throw new ArgumentNullException(nameof(read));
            System.Collections.Generic.List<string> everywhere = new System.Collections.Generic.List<string>();
            // Built before the lock is taken, so readers are not held up while the reactions are
            // walked.
            System.Collections.Generic.Dictionary<string, ALIVE.Server.Jobs.LandList> built = Build(read, everywhere);
            lock (_gate)
            {
                // All four fields change under one lock, so no reader sees new lists paired with
                // the old every-land list or version.
                _lists      = built;
                _everywhere = everywhere;
                ReadFrom    = read.From ?? string.Empty;
                // Starts at 0 and goes up by one on every Set, even when the read is the same as
                // before.
                Version++;
            }
        }

        public ALIVE.Server.Jobs.LandList ListOf(string land)
        {
            lock (_gate)
            {
                // Both a catalogue that is not built yet and a blank land name give
                // LandList.Empty.
                if (_lists == null || string.IsNullOrEmpty(land)) return ALIVE.Server.Jobs.LandList.Empty;
                ALIVE.Server.Jobs.LandList found;
                // A named land with no entry gets a new list carrying just that name.
                return _lists.TryGetValue(land, out found) ? found : new ALIVE.Server.Jobs.LandList { Land = land };
            }
        }

        public IReadOnlyCollection<string> ItemsOf(string land)
        {
            lock (_gate)
            {
                // Null here, unlike the empty array below, tells a caller that the catalogue has
                // not been built yet.
                if (_lists == null) return null;
                ALIVE.Server.Jobs.LandList list;
                // A null land becomes the empty string. Build skips blank land names, so that
                // lookup always falls through to the empty array.
                return _lists.TryGetValue(land ?? string.Empty, out list) ? list.AllItems : System.Array.Empty<string>();
            }
        }

        public bool Reread()
        {
            // False both when Rebuild is unset and when it reports failure.
            return Rebuild?.Invoke() == true;
        }

        private static System.Collections.Generic.Dictionary<string, ALIVE.Server.Jobs.LandList> Build(LandRead read, System.Collections.Generic.List<string> everywhere)
        {
            System.Collections.Generic.HashSet<string> unnamed = new System.Collections.Generic.HashSet<string>(read.Unnamed ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);
            System.Collections.Generic.Dictionary<string, Making> making = new System.Collections.Generic.Dictionary<string, Making>(System.StringComparer.Ordinal);

            foreach (LandSpawn spawn in read.Spawns ?? System.Array.Empty<LandSpawn>())
            {
                // A null, disabled or prefab-less spawn adds nothing at all, not even its items to
                // AllItems.
                if (spawn == null || !spawn.Enabled || spawn.Prefab.Length == 0) continue;
                foreach (string each in spawn.Lands)
                {
                    if (string.IsNullOrEmpty(each)) continue;
                    // Get-or-create comes before the creature filter, so a land named only by
                    // skipped spawns still gets a list and still shows in Lands.
                    Making land = Of(making, each);

                    foreach (LandDrop drop in spawn.Drops)
                    {
                        // Every drop with a name goes into AllItems, whatever its chance, whether
                        // the item is unnamed, and whether the spawn passes the filter below.
                        if (drop.Item.Length > 0) land.All.Add(drop.Item);
                    }

                    // Only a character with health, and no boss, is listed as a
                    // creature to fight.
                    if (!spawn.IsCharacter || spawn.Boss || !(spawn.Health > 0)) continue;

                    // An every-land creature is recorded once, in the shared list, and never among
                    // any single land's creatures.
                    if (spawn.EveryLand) { if (!everywhere.Contains(spawn.Prefab)) everywhere.Add(spawn.Prefab); continue; }

                    land.Creature(spawn, unnamed);
                }
            }

            foreach (LandGrowth growth in read.Growth ?? System.Array.Empty<LandGrowth>())
            {
                if (growth == null || !growth.Enabled) continue;
                foreach (string each in growth.Lands)
                {
                    if (string.IsNullOrEmpty(each)) continue;
                    Making land = Of(making, each);

                    // A prefab which grows on every land is named once, for all of them.
                    if (growth.EveryLand && growth.Prefab.Length > 0 && !everywhere.Contains(growth.Prefab)) everywhere.Add(growth.Prefab);

                    foreach (LandPick pick in growth.Pickups)
                    {
                        if (pick.Item.Length == 0) continue;
                        land.All.Add(pick.Item);
                        // A pickup amount of 0 or less counts as 1. Every-land growth and unnamed
                        // items still reach AllItems but stay off the ranked pickups.
                        if (!unnamed.Contains(pick.Item) && !growth.EveryLand) Keep(land.Pickups, pick.Item, System.Math.Max(1, pick.Amount));
                    }
                    foreach (string item in growth.Gathered)
                    {
                        if (string.IsNullOrEmpty(item)) continue;
                        land.All.Add(item);
                        // Gathered items have no amount, so each is kept at 0.
                        if (!unnamed.Contains(item) && !growth.EveryLand) Keep(land.Gathered, item, 0);
                    }
                }
            }

            System.Collections.Generic.Dictionary<string, ALIVE.Server.Jobs.LandList> done = new System.Collections.Generic.Dictionary<string, ALIVE.Server.Jobs.LandList>(System.StringComparer.Ordinal);
            // Done runs once for each land met, in dictionary order; Lands does the sorting.
            foreach (System.Collections.Generic.KeyValuePair<string, Making> each in making) done[each.Key] = each.Value.Done(each.Key);
            return done;
        }

        private static Making Of(System.Collections.Generic.Dictionary<string, Making> lands, string land)
        {
            Making made;
            if (!lands.TryGetValue(land, out made)) { made = new Making(); lands[land] = made; }
            return made;
        }

        // Keeps each item once, at the largest amount it was named with.
        private static void Keep(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> into, string item, double amount)
        {
            // A linear scan keeps each item where it was first met. Keep(x, "wood", 2) and then
            // Keep(x, "wood", 5) leave one entry of 5, and a later Keep(x, "wood", 3) leaves it at
            // 5.
            for (int i = 0; i < into.Count; i++)
            {
                if (!string.Equals(into[i].Key, item, System.StringComparison.Ordinal)) continue;
                if (amount > into[i].Value) into[i] = new System.Collections.Generic.KeyValuePair<string, double>(item, amount);
                return;
            }
            into.Add(new System.Collections.Generic.KeyValuePair<string, double>(item, amount));
        }

        /// <summary>
        /// The mutable per-land state used only during Build; Done turns it into the published
        /// LandList.
        /// </summary>
        private sealed class Making
        {
            /// <summary>
            /// Records creatures in the order first met, because the dictionaries below do not keep
            /// order.
            /// </summary>
            private readonly System.Collections.Generic.List<string> _order = new System.Collections.Generic.List<string>();
            private readonly System.Collections.Generic.Dictionary<string, ALIVE.Server.Jobs.LandSpawn> _creatures = new System.Collections.Generic.Dictionary<string, ALIVE.Server.Jobs.LandSpawn>(System.StringComparer.Ordinal);
            /// <summary>
            /// Holds a creature's required key. Empty means at least one of its spawns needs no
            /// key.
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<string, string> _keys = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ALIVE.Server.Jobs.LandDrop>> _drops = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ALIVE.Server.Jobs.LandDrop>>(System.StringComparer.Ordinal);

            internal System.Collections.Generic.HashSet<string> All { get; } = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            internal System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> Pickups { get; } = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>();
            internal System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> Gathered { get; } = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>();

            // An exact repeat is the same creature dropping the same line twice:
            // counting it twice would treat the line it bears out as twice as likely.
            internal void Creature(LandSpawn spawn, System.Collections.Generic.HashSet<string> unnamed)
            {
                if (!_creatures.ContainsKey(spawn.Prefab))
                {
                    _order.Add(spawn.Prefab);
                    _creatures[spawn.Prefab] = spawn;
                    // Health and the starting key come from the first spawn of a prefab; later
                    // spawns never replace the stored spawn.
                    _keys[spawn.Prefab]      = spawn.RequiredKey ?? string.Empty;
                    _drops[spawn.Prefab]     = new System.Collections.Generic.List<LandDrop>();
                }
                else if (string.IsNullOrEmpty(spawn.RequiredKey))
                {
                    // One keyless spawn is enough to clear the key. A later keyed spawn does not
                    // set it back, because only empty RequiredKeys reach this line.
                    _keys[spawn.Prefab] = string.Empty;
                }

                System.Collections.Generic.List<LandDrop> drops = _drops[spawn.Prefab];
                foreach (LandDrop drop in spawn.Drops)
                {
                    if (drop.Item.Length == 0) continue;
                    // A drop below LeastChance or on the unnamed list is left off the ranking
                    // here, though it already went into All.
                    if (drop.Chance < LeastChance || unnamed.Contains(drop.Item)) continue;
                    // Matching is by item alone, so the first drop of an item is kept and a later
                    // drop of that item with other numbers is ignored.
                    if (drops.Any(k => string.Equals(k.Item, drop.Item, System.StringComparison.Ordinal))) continue;
                    drops.Add(drop);
                }
            }

            internal ALIVE.Server.Jobs.LandList Done(string land)
            {
                System.Collections.Generic.List<ALIVE.Server.Jobs.LandCreature> creatures = new System.Collections.Generic.List<ALIVE.Server.Jobs.LandCreature>();
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> drops = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>();
                System.Collections.Generic.Dictionary<string, string> dropKeys = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

                foreach (string each in _order)
                {
                    // Sorts by Average, highest first. The sort is stable, so drops with equal
                    // averages keep the order they were added in.
                    System.Collections.Generic.List<LandDrop> creatureDrops = _drops[each].OrderByDescending(d => d.Average).ToList();
                    string key = _keys[each];
                    creatures.Add(new LandCreature { Prefab = each, Health = _creatures[each].Health, RequiredKey = key, Drops = creatureDrops });

                    foreach (LandDrop drop in creatureDrops)
                    {
                        // The land-wide drop list keeps each item once, at the highest Average any
                        // creature gives it. It is not sorted again, so it follows creature order
                        // and then each creature's commonest-first order.
                        Keep(drops, drop.Item, drop.Average);
                        string kept;
                        // If one creature needs key "k" to drop bone and a later one needs no key,
                        // bone's RequiredKey ends up empty. A keyless entry is never replaced by a
                        // keyed one.
                        if (!dropKeys.TryGetValue(drop.Item, out kept) || (kept.Length > 0 && key.Length == 0)) dropKeys[drop.Item] = key;
                    }
                }

                // Item amounts are carried over as they stand: pickup amounts, drop Averages and 0
                // for gathered items.
                return new LandList
                {
                    Land             = land,
                    Creatures        = creatures,
                    Pickups          = Pickups.Select(p => new LandItem { Item = p.Key, Amount = p.Value }).ToList(),
                    Drops            = drops.Select(p => new LandItem { Item = p.Key, Amount = p.Value, RequiredKey = dropKeys.TryGetValue(p.Key, out string k) ? k : string.Empty }).ToList(),
                    ChoppedAndMined  = Gathered.Select(p => new LandItem { Item = p.Key, Amount = p.Value }).ToList(),
                    AllItems         = All
                };
            }
        }
    }
}
