/*
 * Reaches the PoV mod's public API by reflection only. Find runs once: it locates the API assembly
 * through the BepInEx plugin table and caches version, feature tags, modifiers and professions in
 * a PovFacts. It also stores MethodInfo, PropertyInfo and Type handles in static fields. Later
 * entry points test _facts, a feature tag through Has and their own handles before calling. They
 * turn a reflection failure into false, null or a fallback value instead of throwing. All state is
 * static and shared by every caller for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content;
using ALIVE.Core.Protocol.Messages;
using BepInEx.Bootstrap;
using HarmonyLib;
using ALIVE.Core.Content.Mods;

namespace ALIVE.Client
{
    // Path of Valheiman reached by reflection, without referencing its
    // assembly, and nothing when it is not there. Public members only.
    internal static class PovLink
    {
        /// <summary>
        /// Set before the lookup starts, so Find does its reflection at most once even when that
        /// attempt fails.
        /// </summary>
        private static bool _looked;
        /// <summary>
        /// Null until Find succeeds, and cleared again if reading the API throws; every gate in
        /// this class tests it first.
        /// </summary>
        private static PovFacts _facts;

        internal static PovFacts Facts => _facts;

        // Checked once. When missing, says in the log that PoV was not there,
        // so "why are my quest's PoV conditions ignored" has an answer in one
        // grep.
        internal static PovFacts Find(IAliveLog log, string where)
        {
            // The first call's result is returned to every later caller, a null from a missing mod
            // included, and nothing is logged again.
            if (_looked)
            {
                return _facts;
            }
            _looked = true;
            try
            {
                var assembly = ApiAssembly();
                var api = assembly?.GetType("Valheiman.Api.Pov", false);
                if (api == null)
                {
                    log.Info("ALIVE: Path of Valheiman is not on " + where + ": PoV settings in quests and dialogue are kept and not used.");
                    return null;
                }
                // The mod's own version comes from its BepInEx plugin metadata. ApiAssembly only
                // returns an assembly when this id is registered, so the empty fallback is not
                // reached here.
                var mod = Chainloader.PluginInfos.TryGetValue(PovTerms.PluginId, out var info)
                    ? info.Metadata.Version.ToString()
                    : string.Empty;
                // Prefers a static ApiVersion member, then Version, then empty; Field accepts
                // either a field or a property.
                var version = Field(api, "ApiVersion")?.ToString() ?? Field(api, "Version")?.ToString() ?? string.Empty;
                // Null and empty tags are dropped; a Features member that is missing or not a
                // string array leaves no tags.
                var features = Field(api, "Features") is string[] tags
                    ? tags.Where(f => !string.IsNullOrEmpty(f)).ToArray()
                    : Array.Empty<string>();
                // Creatures may be absent; the null-conditional lookups then leave all four
                // creature handles null, which ReadsCreatures and LeaveAlone treat as not offered.
                var creatures = assembly.GetType("Valheiman.Api.Creatures", false);
                var character = typeof(Character);
                // Overloads are picked by exact parameter types, so a changed signature yields a
                // null handle rather than a call with the wrong arguments.
                _rarityOf = creatures?.GetMethod("RarityOf", new[] { character });
                _modifiersOf = creatures?.GetMethod("ModifiersOf", new[] { character });
                _isPovBoss = creatures?.GetMethod("IsPovBoss", new[] { character });
                _leaveAlone = creatures?.GetMethod("LeaveAlone", new[] { typeof(string), typeof(string) });
                _facts = new PovFacts
                {
                    ModVersion = mod,
                    ApiVersion = version,
                    Features = features,
                    Modifiers = Modifiers(creatures),
                    Professions = Professions(assembly.GetType("Valheiman.Api.Crafting", false))
                };
                // Runs after _facts is set; if it throws, the catch below clears _facts, so
                // nothing half-found is used.
                FindPlayerParts(assembly);
                log.Info("ALIVE: " + _facts + " is on " + where + " (" + string.Join(", ", features) + ").");
                return _facts;
            }
            catch (Exception e)
            {
                // A surface that has moved, on a build of the mod that is not
                // the one ALIVE knows, turns the PoV parts off; it never takes
                // the session down.
                log.Warning("ALIVE: Path of Valheiman could not be read on " + where + ", so ALIVE's PoV parts are off here: " + e.Message);
                // Handles assigned before the throw stay set, but every gate checks _facts first,
                // so clearing it is enough to turn everything off.
                _facts = null;
                return null;
            }
        }

        // Path of Valheiman's Creatures.LeaveAlone(prefab, owner). False when
        // PoV is not there or does not offer it.
        internal static bool LeaveAlone(string prefab, string owner, IAliveLog log)
        {
            // Needs the handle and the creatures.leave-alone tag. The call's return value is
            // ignored, so only an exception counts as a refusal.
            if (_facts == null || _leaveAlone == null || !_facts.Has("creatures.leave-alone"))
            {
                return false;
            }
            try
            {
                _leaveAlone.Invoke(null, new object[] { prefab, owner });
                log.Info("ALIVE: Path of Valheiman leaves " + prefab + " alone (no rarity, stars, modifiers or scaling).");
                return true;
            }
            catch (Exception e)
            {
                // Invoke wraps the target's exception, so the inner one carries the mod's own
                // message.
                log.Warning("ALIVE: Path of Valheiman would not leave " + prefab + " alone: " + (e.InnerException ?? e).Message);
                return false;
            }
        }

        /// <summary>
        /// True only with the creatures tag and all three reading methods found, since Read calls
        /// all three.
        /// </summary>
        internal static bool ReadsCreatures =>
            _facts != null && _facts.Has("creatures")
            && _rarityOf != null && _modifiersOf != null && _isPovBoss != null;

        // One creature's colours, read when it is said killed. Returns whether
        // there was an answer at all: false means nothing about this creature
        // is known, and a rule that names a colour never counts it.
        internal static bool Read(Character creature, out int rarity, out IReadOnlyList<string> modifiers, out bool boss, IAliveLog log)
        {
            // Outputs get neutral values first, so they are defined on every false return.
            rarity = 0;
            modifiers = Array.Empty<string>();
            boss = false;
            if (creature == null || !ReadsCreatures)
            {
                return false;
            }
            try
            {
                var arg = new object[] { creature };
                // The answer is converted with invariant culture and clamped to 0 through 4: a
                // returned 7 becomes 4 and -1 becomes 0.
                rarity = Math.Max(0, Math.Min(4, Convert.ToInt32(_rarityOf.Invoke(null, arg), CultureInfo.InvariantCulture)));
                // Any enumerable is accepted. Each entry becomes its string, and nulls and empty
                // strings are dropped. A result that is not enumerable gives no modifiers.
                modifiers = _modifiersOf.Invoke(null, arg) is System.Collections.IEnumerable items
                    ? items.Cast<object>().Select(m => m?.ToString() ?? string.Empty).Where(m => m.Length > 0).ToList()
                    : Array.Empty<string>();
                // Anything but a boxed true, null included, counts as not a boss.
                boss = _isPovBoss.Invoke(null, arg) is bool mine && mine;
                return true;
            }
            catch (Exception e)
            {
                // Read runs for each kill, so _saidRead limits this warning to the first failure;
                // later failures return false silently.
                if (!_saidRead)
                {
                    _saidRead = true;
                    log?.Warning("ALIVE: Path of Valheiman could not be asked about a creature, so kill steps with a PoV filter will not count it: " + (e.InnerException ?? e).Message);
                }
                return false;
            }
        }

        // Each surface is found by name, the grant's methods by name and
        // parameter count, so ALIVE is not pinned to one build of the mod.
        private static void FindPlayerParts(Assembly api)
        {
            var grant = api.GetType("Valheiman.Api.Grant", false);
            _xpKind = api.GetType("Valheiman.Api.XpKind", false);
            // Matched by name and parameter count only. Grant passes TreeXp a float, an XpKind
            // value and a string, and ProfessionXp a string and a double. If a build's parameter
            // types differ, Invoke throws and Grant reports it.
            _treeXp = grant?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "TreeXp" && m.GetParameters().Length == 3);
            _professionXp = grant?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "ProfessionXp" && m.GetParameters().Length == 2);
            var progression = api.GetType("Valheiman.Api.Progression", false);
            _level = progression?.GetProperty("Level", BindingFlags.Public | BindingFlags.Static);
            _nodes = progression?.GetProperty("Nodes", BindingFlags.Public | BindingFlags.Static);
            var build = api.GetType("Valheiman.Api.Build", false);
            _path = build?.GetProperty("Path", BindingFlags.Public | BindingFlags.Static);
            _ascendancy = build?.GetProperty("AscendancyClass", BindingFlags.Public | BindingFlags.Static);
            var items = api.GetType("Valheiman.Api.Items", false);
            // Looked up by exact ItemData parameter; a mismatch leaves the handle null, which
            // keeps ChecksItems false.
            _itemRarity = items?.GetMethod("RarityOf", new[] { typeof(ItemDrop.ItemData) });
            _identified = items?.GetMethod("IsIdentified", new[] { typeof(ItemDrop.ItemData) });
        }

        // The grant, reached without referencing Path of Valheiman:
        // Valheiman.Api.Grant, by name.
        internal static bool Grants => _facts != null && _facts.Has("grant") && _treeXp != null && _professionXp != null && _xpKind != null;

        // Whether item tiers can be asked of Path of Valheiman.
        internal static bool ChecksItems => _facts != null && _facts.Has("rarity") && _itemRarity != null;

        internal static bool CanGrant(string prefab, out string detail)
        {
            detail = string.Empty;
            if (!Grants)
            {
                detail = "this game has no Path of Valheiman to add its experience";
                return false;
            }
            if (prefab.StartsWith("@pov:tree:", StringComparison.Ordinal))
            {
                var name = prefab.Substring("@pov:tree:".Length);
                if (Enum.GetNames(_xpKind).Contains(name, StringComparer.Ordinal))
                {
                    return true;
                }
                detail = "this Path of Valheiman has no '" + name + "' experience";
                return false;
            }
            return prefab.StartsWith("@pov:prof:", StringComparison.Ordinal);
        }

        // Through Grant.TreeXp or Grant.ProfessionXp. Amounts above the API's
        // own 5000 ceiling are split, so the reward simply arrives.
        internal static bool Grant(string prefab, int amount, out string detail)
        {
            // CanGrant fills detail, which then carries its reason when granting is refused.
            if (!CanGrant(prefab, out detail))
            {
                return false;
            }
            try
            {
                var paid = true;
                // An amount of zero or less makes no call and returns true. Larger amounts are
                // paid in steps of at most 5000: 12000 becomes calls with 5000, 5000 and 2000.
                for (var left = Math.Max(0, amount); left > 0; left -= 5000)
                {
                    var step = Math.Min(left, 5000);
                    // The enum value is parsed from the name CanGrant has already checked.
                    var returned = prefab.StartsWith("@pov:tree:", StringComparison.Ordinal)
                        ? _treeXp.Invoke(null, new[] { (object)(float)step, Enum.Parse(_xpKind, prefab.Substring("@pov:tree:".Length)), "ALIVE" })
                        : _professionXp.Invoke(null, new object[] { prefab.Substring("@pov:prof:".Length), (double)step });
                    // Only an explicit false marks a shortfall. A void or non-bool return counts
                    // as paid, and the remaining steps still run after a false.
                    if (returned is bool ok && !ok)
                    {
                        paid = false;
                    }
                }
                if (!paid)
                {
                    detail = "Path of Valheiman did not take all of " + PovXp.Words(prefab, amount);
                }
                return paid;
            }
            catch (Exception e)
            {
                // An exception ends the loop, so steps paid before it stay paid while false is
                // returned.
                detail = "Path of Valheiman refused " + PovXp.Words(prefab, amount) + ": " + (e.InnerException ?? e).Message;
                return false;
            }
        }

        // This client's own character as Path of Valheiman reports it: level,
        // nodes, path and ascendancy.
        internal static PovBuildReport Build()
        {
            // Null means there is no local player or a read threw; a report with HasPov false
            // means PoV, its progress tag or the Level handle is missing.
            if (Player.m_localPlayer == null)
            {
                return null;
            }
            if (_facts == null || !_facts.Has("progress") || _level == null)
            {
                return new PovBuildReport { HasPov = false };
            }
            try
            {
                var level = Convert.ToInt32(_level.GetValue(null), CultureInfo.InvariantCulture);
                // Nodes become strings; only entries that PovTerms.IsId accepts are kept, and at
                // most 512 of them.
                var nodes = _nodes?.GetValue(null) is System.Collections.IEnumerable found
                    ? found.Cast<object>().Select(n => n?.ToString() ?? string.Empty).Where(PovTerms.IsId).Take(512).ToList()
                    : new List<string>();
                // Path and ascendancy are read only with the build tag; a missing handle or a
                // non-string value gives empty.
                var path = _facts.Has("build") ? _path?.GetValue(null) as string ?? string.Empty : string.Empty;
                var ascendancy = _facts.Has("build") ? _ascendancy?.GetValue(null) as string ?? string.Empty : string.Empty;
                // The level is clamped into ushort range (70000 becomes 65535, -3 becomes 0). A
                // path that fails PovTerms.IsId is blanked, and the ascendancy is cut to 64
                // characters.
                return new PovBuildReport
                {
                    HasPov = true,
                    Level = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, level)),
                    Path = PovTerms.IsId(path) ? path : string.Empty,
                    Ascendancy = ascendancy.Length > 64 ? ascendancy.Substring(0, 64) : ascendancy,
                    Nodes = nodes
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Delegates attached by Hook; a non-empty list is what stops WhenBuildChanges from hooking
        /// twice. Nothing in this class removes them.
        /// </summary>
        private static readonly List<Delegate> Hooked = new List<Delegate>();

        // Follows Path of Valheiman's own change events, once; each one that is
        // missing or has another shape is simply not followed.
        internal static void WhenBuildChanges(Action changed, IAliveLog log)
        {
            // If no event matched on an earlier call, Hooked is still empty and this call tries
            // again.
            if (_facts == null || Hooked.Count > 0 || changed == null)
            {
                return;
            }
            try
            {
                var assembly = ApiAssembly();
                // Each handler ignores its argument and calls changed.
                Hook(assembly?.GetType("Valheiman.Api.Pov", false), "Changed", new Action<string[]>(_ => changed()));
                var events = assembly?.GetType("Valheiman.Api.Events", false);
                Hook(events, "LevelUp", new Action<int>(_ => changed()));
                Hook(events, "NodeTaken", new Action<string>(_ => changed()));
                Hook(events, "NodeRemoved", new Action<string>(_ => changed()));
                Hook(events, "CharacterLoaded", new Action<Player>(_ => changed()));
            }
            catch (Exception e)
            {
                log.Warning("ALIVE: Path of Valheiman's changes could not be followed; your build is read when you join only: " + e.Message);
            }
        }

        private static void Hook(Type type, string name, Delegate handler)
        {
            var found = type?.GetEvent(name, BindingFlags.Public | BindingFlags.Static);
            // The delegate type must equal the event's handler type exactly. An event with another
            // shape is skipped rather than failing in AddEventHandler.
            if (found == null || found.EventHandlerType != handler.GetType())
            {
                return;
            }
            // A null target attaches to the static event.
            found.AddEventHandler(null, handler);
            Hooked.Add(handler);
        }

        // An item with no PoV tier, and identified where PoV can say so.
        internal static bool Plain(ItemDrop.ItemData item)
        {
            // Null items, and games where tiers cannot be asked, count as plain.
            if (item == null || !ChecksItems)
            {
                return true;
            }
            try
            {
                var arg = new object[] { item };
                // Any tier above 0 makes the item not plain.
                if (Convert.ToInt32(_itemRarity.Invoke(null, arg), CultureInfo.InvariantCulture) > 0)
                {
                    return false;
                }
                // Without the IsIdentified handle or the items.details tag, a tier-0 item counts
                // as plain.
                if (_identified == null || !_facts.Has("items.details"))
                {
                    return true;
                }
                // A non-bool answer counts as identified; only an explicit false makes the item
                // not plain.
                return !(_identified.Invoke(null, arg) is bool identified) || identified;
            }
            catch (Exception)
            {
                // A failed call counts as not plain, the opposite of the unavailable case above.
                return false;
            }
        }

        // One item's name with its tier by PoV's own rule, or "unidentified".
        internal static string Describe(ItemDrop.ItemData item)
        {
            // A null item or null shared data gives an empty name; the name is localized only once
            // Localization.instance exists.
            var name = item?.m_shared?.m_name ?? string.Empty;
            var label = Localization.instance != null ? Localization.instance.Localize(name) : name;
            try
            {
                // With item checks off the tier is 0, so the label is prefixed 'unidentified'; a
                // tier above 0 is prefixed with PovTerms.RarityTitle of that tier.
                var tier = ChecksItems ? Convert.ToInt32(_itemRarity.Invoke(null, new object[] { item }), CultureInfo.InvariantCulture) : 0;
                return (tier > 0 ? PovTerms.RarityTitle(tier) + " " : "unidentified ") + label;
            }
            catch (Exception)
            {
                // If the rarity call throws, the bare label is returned.
                return label;
            }
        }

        // The PoV API assembly: the plugin's own, or wherever
        // Valheiman.Api.Pov is found.
        private static Assembly ApiAssembly()
        {
            // Without this plugin id in the BepInEx table the mod counts as absent, even if its
            // types are loaded.
            if (!Chainloader.PluginInfos.TryGetValue(PovTerms.PluginId, out var info))
            {
                return null;
            }
            // A live plugin instance gives its own assembly; otherwise Harmony's AccessTools
            // searches loaded types by full name.
            if (info.Instance != null)
            {
                return info.Instance.GetType().Assembly;
            }
            return AccessTools.TypeByName("Valheiman.Api.Pov")?.Assembly;
        }

        // Properties or fields, constants included; null when absent, so a
        // newer build that grows its API does not shut PoV off here either.
        private static object Field(Type type, string name)
        {
            // A field that exists but holds null also falls through to the property lookup, and a
            // property holding null returns null.
            var value = type.GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (value == null)
            {
                var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
                if (property == null)
                {
                    return null;
                }
                value = property.GetValue(null);
            }
            return value;
        }

        /// <summary>
        /// Reads Creatures.Modifiers as any enumerable and takes Id, Title and About by property
        /// name from each entry. Null entries and entries without an Id are skipped, and a missing
        /// Title falls back to the Id. A throw here reaches Find's catch.
        /// </summary>
        private static IReadOnlyList<PovModifier> Modifiers(Type creatures)
        {
            if (creatures == null || !(Field(creatures, "Modifiers") is System.Collections.IEnumerable items))
            {
                return Array.Empty<PovModifier>();
            }
            var found = new List<PovModifier>();
            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }
                var kind = item.GetType();
                var id = kind.GetProperty("Id")?.GetValue(item)?.ToString() ?? string.Empty;
                if (id.Length == 0)
                {
                    continue;
                }
                found.Add(new PovModifier
                {
                    Id = id,
                    Title = kind.GetProperty("Title")?.GetValue(item)?.ToString() ?? id,
                    About = kind.GetProperty("About")?.GetValue(item)?.ToString() ?? string.Empty
                });
            }
            return found;
        }

        /// <summary>
        /// Entries may be strings, objects with an Id property, or anything else by its ToString.
        /// Only ids that PovTerms.IsId accepts are kept. Any failure gives an empty list instead of
        /// failing Find.
        /// </summary>
        private static IReadOnlyList<string> Professions(Type crafting)
        {
            try
            {
                if (crafting == null || !(Field(crafting, "Professions") is System.Collections.IEnumerable items))
                {
                    return Array.Empty<string>();
                }
                var found = new List<string>();
                foreach (var item in items)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    var id = item as string ?? item.GetType().GetProperty("Id")?.GetValue(item)?.ToString() ?? item.ToString();
                    if (PovTerms.IsId(id))
                    {
                        found.Add(id);
                    }
                }
                return found;
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Handles set by Find and FindPlayerParts; any may be null, and each gate checks its own
        /// handles before use.
        /// </summary>
        private static MethodInfo _rarityOf;
        private static MethodInfo _modifiersOf;
        private static MethodInfo _isPovBoss;
        private static MethodInfo _leaveAlone;
        /// <summary>
        /// Set after the first Read failure so that warning is logged only once.
        /// </summary>
        private static bool _saidRead;

        private static MethodInfo _treeXp;
        private static MethodInfo _professionXp;
        private static Type _xpKind;
        private static PropertyInfo _level;
        private static PropertyInfo _nodes;
        private static PropertyInfo _path;
        private static PropertyInfo _ascendancy;
        private static MethodInfo _itemRarity;
        private static MethodInfo _identified;
    }
}
