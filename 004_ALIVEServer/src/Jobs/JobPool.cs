using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Economy;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Economy;
using ALIVE.Server.Content;
using ALIVE.Server.World;

namespace ALIVE.Server.Jobs;

/// <summary>
/// What a board's job pool makes of its land: the jobs its land can carry (by what it is made of),
/// what one asks of what it pays, and how many kinds of job a board with a pool curates (ADR-0015).
/// </summary>
public sealed class JobPool(ContentService content, ILandCatalog lands)
{
    private readonly ContentService _content = content
        ?? throw new ArgumentNullException(nameof(content));

    private readonly ILandCatalog _lands = lands
        ?? throw new ArgumentNullException(nameof(lands));

    /// <summary>The job pool's rules, which are declared as a content file and not in code.</summary>
    public JobPoolRules Rules()
    {
        // Default rules apply when no pack is loaded or the economy entry is missing or of another
        // type.
        return _content.Current?.Published.TryGetValue(
            EconomyId, out var loaded) == true
            && loaded.Definition is EconomyDefinition economy
            ? economy.JobPool
            : JobPoolRules.Default;
    }

    private static readonly AliveId EconomyId =
        AliveId.Parse("alive:economy/server");

    public const string Spawns = "spawns";
    public const string Pickups = "pickups";
    public const string Drops = "drops";
    public const string ChoppedAndMined = "chopped_and_mined";
    public const string Added = "added";

    /// <summary>Counts below this are not rounded.</summary>
    public const int RoundFrom = 10;

    /// <summary>
    /// What the prefab <c>prefab</c> is called, for the job it is made into. Set by the host;
    /// without it, or when it has no name, the prefab's own name is used.
    /// </summary>
    public Func<string, string>? ThingName { get; set; }

    /// <summary>
    /// The world keys the server has reached, by name: <c>true</c> for reached, <c>false</c> for not
    /// reached, <c>null</c> for a key it does not know. Set by the host.
    /// </summary>
    public Func<string, bool?>? WorldKey { get; set; }

    /// <summary>Whether an entry may be made up now: it has no world key, or its key is not known to be unreached.</summary>
    public bool KeyReached(JobPoolEntry? entry)
    {
        return entry is not null && KeyReached(entry.RequiredKey);
    }

    /// <summary>Whether a job that can ask for a world key may be made up now.</summary>
    public bool KeyReached(string? key)
    {
        // Only a key known to be unreached blocks. An unknown key, no key, or no host callback all
        // allow the entry.
        if (!string.IsNullOrEmpty(key) && WorldKey is not null && WorldKey(key!) == false)
            return false;
        return true;
    }

    /// <summary>The catalog of lands the pool reads from.</summary>
    public ILandCatalog Lands => _lands;

    public bool Ready => _lands.Ready;

    /// <summary>The rules a board of this pool pays by: the placed board's own, else the board's, else the default.</summary>
    public static NpcBoardPay PayOf(ObjectRecord? placed, NpcBoard? board)
    {
        return placed?.Pay
            ?? board?.Pay
            ?? NpcBoardPay.Default;
    }

    /// <summary>
    /// A count rounded to the nearest five, for what a quest asks for. Counts below
    /// <see cref="RoundFrom"/> stay as they are, but at least one.
    /// </summary>
    public static int Rounded(int count)
    {
        // Counts from 1 to 9 stay as they are; zero or a negative count becomes 1.
        if (count < RoundFrom)
            return Math.Max(1, count);
        // Rounds to the nearest five, halves up: 12 gives 14 / 5 * 5 = 10, and 13 gives 15 / 5 * 5
        // = 15. Anything past 999 comes back as 995, so 998 (which would give 1000) becomes 995.
        // Near int.MaxValue the checked addition throws OverflowException.
        var up = checked((count + 2) / 5 * 5);
        return up > 999 ? 995 : up;
    }

    /// <summary>The job entries a land has: kind, target and the land's own count range.</summary>
    public IReadOnlyList<JobPoolEntry> Entries(string? land)
    {
        return Entries(land, Rules());
    }

    /// <summary>The job entries a land has, under the given rules.</summary>
    public IReadOnlyList<JobPoolEntry> Entries(string? land, JobPoolRules rules)
    {
        if (rules is null)
            throw new ArgumentNullException(nameof(rules));
        var entries = new List<JobPoolEntry>();
        // A null or empty land has no entries rather than throwing.
        if (string.IsNullOrEmpty(land))
            return entries;

        var list = _lands.ListOf(land!);
        var creatures = new HashSet<string>(rules.LeaveOutCreatures, StringComparer.Ordinal);
        var noItem = new HashSet<string>(rules.LeaveOutItems, StringComparer.Ordinal);
        // Items used by currencies are never asked for. They are gathered afresh on every call.
        foreach (var own in OwnItems())
            noItem.Add(own);
        var creatureAdjusts = new Dictionary<string, JobPoolAdjust>(StringComparer.Ordinal);
        var itemAdjusts = new Dictionary<string, JobPoolAdjust>(StringComparer.Ordinal);
        foreach (var adjust in rules.Adjust)
        {
            // Adjustments naming a kind are not shared here. Of several kind-less adjustments for
            // one target, the last one wins.
            if (adjust.Kind.Length > 0)
                continue;
            if (adjust.Creature.Length > 0)
                creatureAdjusts[adjust.Creature] = adjust;
            else if (adjust.Item.Length > 0)
                itemAdjusts[adjust.Item] = adjust;
        }

        var bringTail = new List<JobPoolEntry>();
        foreach (var creature in Swapped(list.Creatures, rules))
        {
            if (creatures.Contains(creature.Prefab))
                continue;
            // A creature that is swapped for another is not offered itself. Its replacement,
            // appended by Swapped, is offered in its place.
            if (rules.SwappedFor(creature.Prefab).Length > 0)
                continue;

            var declared = rules.HuntCountFor(creature.Health);
            creatureAdjusts.TryGetValue(creature.Prefab, out var own);
            var off = rules.JobLine("hunt", creature.Prefab);
            // A kind-specific line with Off set drops only this kind for the creature. Otherwise
            // its counts and weight take precedence in Counted.
            if (off is not { Off: true })
            {
                var (from, to, weight) = Counted(off, own, declared);
                entries.Add(new JobPoolEntry
                {
                    Kind = "hunt",
                    Target = creature.Prefab,
                    From = from,
                    To = to,
                    Weight = weight,
                    Source = Spawns,
                    Health = creature.Health,
                    RequiredKey = creature.RequiredKey
                });
            }

            // Only the first usable drop, in list order, gets a hunt-and-bring job, so each
            // creature gives at most one.
            var drop = creature.Drops.FirstOrDefault(d =>
                !noItem.Contains(d.Item)
                && rules.SwappedFor(d.Item).Length == 0
                && d.Average > 0);
            var andBring = rules.JobLine("hunt_and_bring", creature.Prefab);
            if (drop is not null && andBring is not { Off: true })
            {
                var (from, to, weight) = Counted(andBring, own, declared);
                bringTail.Add(new JobPoolEntry
                {
                    Kind = "hunt_and_bring",
                    Target = creature.Prefab,
                    From = from,
                    To = to,
                    Weight = weight,
                    Source = Spawns,
                    Item = drop.Item,
                    ItemsPerKill = drop.Average,
                    Health = creature.Health,
                    RequiredKey = creature.RequiredKey
                });
            }
        }
        // Hunt-and-bring entries go after every hunt entry.
        entries.AddRange(bringTail);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        Collect(entries, seen, Swapped(list.Pickups, rules), Pickups, rules.Pickups, noItem, itemAdjusts, rules);
        Collect(entries, seen, Swapped(list.Drops, rules), Drops, rules.Drops, noItem, itemAdjusts, rules);
        Collect(entries, seen, Swapped(list.ChoppedAndMined, rules), ChoppedAndMined, rules.ChoppedAndMined,
            noItem, itemAdjusts, rules);

        // What an admin wrote out by hand: it is offered on this land even when nothing there makes
        // what it is, and it replaces an entry of the same kind and target from the lists.
        foreach (var add in rules.Add)
        {
            if (!string.Equals(add.Land, land, StringComparison.Ordinal))
                continue;
            if (add.Target.Length == 0)
                continue;
            var carries = string.Equals(add.Kind, "hunt_and_bring", StringComparison.Ordinal);
            // A hunt-and-bring add without an item or a positive item count is dropped entirely.
            if (carries && (add.Item.Length == 0 || add.ItemCountFrom <= 0))
                continue;
            // A hand-written entry replaces list entries of the same kind and target, including an
            // earlier add for this land. The last add therefore wins.
            entries.RemoveAll(e =>
                string.Equals(e.Kind, add.Kind, StringComparison.Ordinal)
                && string.Equals(e.Target, add.Target, StringComparison.Ordinal));
            // From is held to at least 1, To to at least From, and the weight to 1..10.
            entries.Add(new JobPoolEntry
            {
                Kind = add.Kind,
                Target = add.Target,
                From = Math.Max(1, add.CountFrom),
                To = Math.Max(Math.Max(1, add.CountFrom), add.CountTo),
                Weight = Math.Max(1, Math.Min(RoundFrom, add.Weight)),
                Source = Added,
                Item = carries ? add.Item : string.Empty,
                ItemFrom = carries ? add.ItemCountFrom : 0,
                ItemTo = carries ? Math.Max(add.ItemCountFrom, add.ItemCountTo) : 0
            });
        }
        return entries;
    }

    /// <summary>A kind's own count range and weight, or the shared ones, else the land's.</summary>
    private static (int From, int To, int Weight) Counted(JobPoolAdjust? own, JobPoolAdjust? shared,
        JobPoolRange declared)
    {
        // Counts and weight are chosen separately. A kind line setting only weight 5, with a
        // shared adjustment setting counts 2 to 4, gives (2, 4, 5). A weight of zero falls back to
        // 3.
        var counts = own is not null && own.SetsCount ? own
            : shared is not null && shared.SetsCount ? shared
            : null;
        var weight = own is not null && own.Weight > 0 ? own.Weight
            : shared is not null && shared.Weight > 0 ? shared.Weight
            : 3;
        return counts is not null
            ? (counts.CountFrom, counts.CountTo, weight)
            : (declared.From, declared.To, weight);
    }

    /// <summary>A land's creatures, with what each is swapped for put on after it.</summary>
    private List<LandCreature> Swapped(IReadOnlyList<LandCreature> creatures, JobPoolRules rules)
    {
        var result = new List<LandCreature>();
        foreach (var creature in creatures)
        {
            result.Add(creature);
            var to = rules.SwappedFor(creature.Prefab);
            if (to.Length == 0)
                continue;
            // No replacement is added when the land already has it or it was already added.
            if (creatures.Any(c => string.Equals(c.Prefab, to, StringComparison.Ordinal)))
                continue;
            if (result.Any(c => string.Equals(c.Prefab, to, StringComparison.Ordinal)))
                continue;
            // The replacement's record comes from the first land that spawns it. Otherwise it is a
            // bare creature with the original's health.
            result.Add(Elsewhere(to) ?? new LandCreature { Prefab = to, Health = creature.Health });
        }
        return result;
    }

    /// <summary>A land's items, with what each is swapped for put on after it.</summary>
    private static List<LandItem> Swapped(IReadOnlyList<LandItem> items, JobPoolRules rules)
    {
        var result = new List<LandItem>();
        foreach (var item in items)
        {
            result.Add(item);
            var to = rules.SwappedFor(item.Item);
            if (to.Length == 0)
                continue;
            if (items.Any(i => string.Equals(i.Item, to, StringComparison.Ordinal)))
                continue;
            if (result.Any(i => string.Equals(i.Item, to, StringComparison.Ordinal)))
                continue;
            result.Add(new LandItem { Item = to, Amount = item.Amount });
        }
        return result;
    }

    /// <summary>A creature a land does not have, as another land's spawns list has it, or <c>null</c>.</summary>
    private LandCreature? Elsewhere(string prefab)
    {
        foreach (var land in JobInfo.Lands)
        {
            var creature = _lands.ListOf(land).Creatures
                .FirstOrDefault(c => string.Equals(c.Prefab, prefab, StringComparison.Ordinal));
            if (creature is not null)
                return creature;
        }
        return null;
    }

    private static void Collect(List<JobPoolEntry> into, HashSet<string> seen, IReadOnlyList<LandItem> items,
        string source, JobPoolRange range, HashSet<string> noItem, Dictionary<string, JobPoolAdjust> adjusts,
        JobPoolRules rules)
    {
        foreach (var item in items)
        {
            if (item.Item.Length == 0)
                continue;
            if (noItem.Contains(item.Item) || rules.SwappedFor(item.Item).Length > 0)
                continue;
            // The seen set is shared by pickups, drops and chopped-and-mined, in that order, so
            // the first list to name an item sets its source and range.
            if (!seen.Add(item.Item))
                continue;    // Listed once a land, whatever two lists call it
            var off = rules.JobLine("collect", item.Item);
            if (off is { Off: true })
                continue;
            adjusts.TryGetValue(item.Item, out var adjust);
            var (from, to, weight) = Counted(off, adjust, range);
            into.Add(new JobPoolEntry
            {
                Kind = "collect",
                Target = item.Item,
                From = from,
                To = to,
                Weight = weight,
                Source = source,
                RequiredKey = item.RequiredKey
            });
        }
    }

    /// <summary>
    /// What a board puts up: up to <c>slots</c> notices, drawn by weight from the quests it was
    /// assigned and, where its pool allows, from quests made up on the spot (ADR-0015).
    /// </summary>
    public IReadOnlyList<JobPoolNotice> Draw(ObjectRecord placedBoard, long posting, int slots, Random rng)
    {
        return Draw(placedBoard, posting, slots, rng, new JobPoolPosting());
    }

    /// <summary>
    /// What a board puts up, taking into account what the posting so far already holds
    /// (<see cref="JobPoolPosting"/>): its ids and targets are not drawn again.
    /// </summary>
    public IReadOnlyList<JobPoolNotice> Draw(ObjectRecord placedBoard, long posting, int slots, Random rng,
        JobPoolPosting sofar)
    {
        if (placedBoard is null)
            throw new ArgumentNullException(nameof(placedBoard));
        if (rng is null)
            throw new ArgumentNullException(nameof(rng));
        if (sofar is null)
            throw new ArgumentNullException(nameof(sofar));

        var notices = new List<JobPoolNotice>();
        var board = BoardOf(placedBoard);
        var pool = board?.Pool;
        if (board is null || pool is null || !pool.Enabled || slots <= 0
            || !_lands.Ready || placedBoard.Land.Length == 0)
            return notices;

        // Quests already in the posting, and quests without an id, are not offered again.
        var left = sofar.Assigned
            .Where(a => a.QuestId.Length > 0 && !sofar.Ids.Contains(a.QuestId))
            .ToList();
        var makeUp = pool.MadeUpWeight > 0;
        while (notices.Count < slots)
        {
            var choices = left.Select(a => Math.Max(1, a.Weight)).ToList();
            if (makeUp)
                choices.Add(pool.MadeUpWeight);
            if (choices.Count == 0)
                break;
            var index = Pick(rng, choices);
            // The made-up choice is always appended last, so any index past the assigned quests
            // means "make one up".
            if (index < left.Count)
            {
                var quest = left[index];
                left.RemoveAt(index);
                sofar.Ids.Add(quest.QuestId);
                // Targets of assigned quests count as taken, so a made-up notice does not ask for
                // the same thing again.
                Take(sofar.Targets, quest.Rolled);
                notices.Add(new JobPoolNotice { QuestId = quest.QuestId, Rolled = quest.Rolled });
                continue;
            }
            var made = MakeUp(placedBoard, board, rng, sofar.Targets);
            if (made is null)
            {
                // Once making up fails, it stays off for this draw. Every pass either removes an
                // assigned quest, adds a notice or turns this off, so the loop ends.
                makeUp = false;
                continue;
            }
            // The count grows with every notice added to the posting, so two made-up notices in
            // one posting get different counts.
            var id = MadeUpIds.Make(placedBoard.Id, posting, sofar.Ids.Count);
            sofar.Ids.Add(id);
            Take(sofar.Targets, made);
            notices.Add(new JobPoolNotice { QuestId = id, Rolled = made, MadeUp = true });
        }
        return notices;
    }

    /// <summary>A rolled quest's target and item among what is taken; nothing for a deliver.</summary>
    private static void Take(HashSet<string> targets, JobRolled? rolled)
    {
        if (rolled is null || rolled.IsDeliver)
            return;
        if (rolled.Target.Length > 0)
            targets.Add(rolled.Target);
        if (rolled.Item.Length > 0)
            targets.Add(rolled.Item);
    }

    /// <summary>
    /// One quest ALIVE makes up now, or <c>null</c> when the board's pool has nothing to make up.
    /// <paramref name="taken"/> holds the targets and items already on offer, which are not
    /// made up again.
    /// </summary>
    public JobRolled? MakeUp(ObjectRecord placed, NpcBoard? board, System.Random rng,
        ICollection<string>? taken = null, JobPoolRules? given = null)
    {
        if (placed is null)
            throw new ArgumentNullException(nameof(placed));
        if (board is null)
            throw new ArgumentNullException(nameof(board));
        if (rng is null)
            throw new ArgumentNullException(nameof(rng));
        var pool = board.Pool;
        if (pool is null || placed.Land.Length == 0 || !_lands.Ready)
            return null;

        var rules = given ?? Rules();
        // Entries are left out when their world key is not yet reached, or when their target or
        // item is already on offer.
        var entries = Entries(placed.Land, rules)
            .Where(KeyReached)
            .Where(e => taken is null
                || (!taken.Contains(e.Target) && (e.Item.Length == 0 || !taken.Contains(e.Item))))
            .ToList();
        var kinds = pool.Kinds
            .Where(k => entries.Any(e => string.Equals(e.Kind, k, StringComparison.Ordinal)))
            .ToList();
        if (kinds.Count == 0)
            return null;

        // A kind is drawn first by its kind weight, then an entry within that kind. A kind with
        // many entries is therefore not favoured over one with few.
        var weights = kinds.Select(k => Math.Max(1, rules.KindWeight(k))).ToList();
        var kind = kinds[Pick(rng, weights)];
        var fitting = entries.Where(e => string.Equals(e.Kind, kind, StringComparison.Ordinal)).ToList();
        var entry = fitting[Pick(rng, fitting.Select(e => Math.Max(1, e.Weight)).ToList())];

        var count = Rounded(Between(rng, entry.From, entry.To));
        var items = 0;
        if (entry.Item.Length > 0)
        {
            // Without a fixed item range, the item count is count × items per kill × a factor in
            // [1, 2), rounded half up and held to 1..999. For example, 10 × 1.5 × 1.2 = 18, which
            // is then rounded to 20.
            items = entry.ItemFrom > 0
                ? Between(rng, entry.ItemFrom, entry.ItemTo)
                : checked((int)Math.Min(999,
                    Math.Max(1, Math.Floor(count * entry.ItemsPerKill * (1 + rng.NextDouble()) + 0.5))));
            items = Rounded(items);
        }

        var pay = PayOf(placed, board);
        // Coin is zero only when the board pays in items and not in coin. A board with neither
        // still rolls coin from its range.
        long coin = !pay.HasCoin && pay.HasItems ? 0 : Between(rng, pay.CoinFrom, pay.CoinTo);
        var payItems = new List<JobPayItem>();
        if (pay.HasItems)
        {
            var recipe = pay.Items[Pick(rng, pay.Items.Select(i => Math.Max(1, i.Weight)).ToList())];
            payItems.Add(new JobPayItem
            {
                Prefab = recipe.Prefab,
                Count = Between(rng, recipe.CountFrom, recipe.CountTo),
                Quality = recipe.Quality
            });
        }

        var wording = rules.OwnWords(kind, entry.Target, placed.Land);
        var wordings = JobPoolWords.WordingsFor(rules, pool, kind, wording);
        var words = wordings.Count == 0
            ? string.Empty
            : wordings[Math.Min(wordings.Count - 1, (int)(rng.NextDouble() * wordings.Count))];
        // The quest is built once without a title so the title template can be filled from it,
        // then built again with that title.
        var rolled = Rolled(kind, entry, count, items, placed.Land, coin, payItems, words, string.Empty);
        var title = JobRolls.Fill(rolled,
            JobPoolWords.TitleFor(rules, pool, kind, wording),
            Thing, id => id, PlaceService.LandWords, null);
        title = title.Trim();
        // Titles are cut to 64 characters, and any space left at the cut is trimmed.
        if (title.Length > 64)
            title = title[..64].TrimEnd();
        return Rolled(kind, entry, count, items, placed.Land, coin, payItems, words, title);
    }

    /// <summary>
    /// The rolled quest for an entry on a land, at a rolled count, with its pay, words and title.
    /// </summary>
    private static JobRolled Rolled(string kind, JobPoolEntry entry, int count, int items,
        string land, long coin, List<JobPayItem> payItems, string words, string title)
    {
        return new JobRolled
        {
            Kind = JobPoolWords.RollKindOf(kind),
            Target = entry.Target,
            Count = count,
            Land = land,
            Item = entry.Item,
            ItemCount = items,
            Coin = coin,
            PayItems = payItems,
            Words = words,
            Source = "made_up",
            Title = title
        };
    }

    /// <summary>
    /// Why a board cannot make up a job on its land now, and how to fix it; empty if it can.
    /// </summary>
    public string WhyNot(ObjectRecord placed, NpcBoard? board, JobPoolRules? given = null)
    {
        if (placed is null)
            throw new ArgumentNullException(nameof(placed));
        // The checks run in this order, which decides which message a board with several problems
        // gets.
        if (board?.Pool is not { Enabled: true })
            return "This board does not use the job pool.";
        if (!_lands.Ready)
            return "The game's lands have not been read yet.";
        if (placed.Land.Length == 0)
            return "This board has no land. Set it on World → Boards.";
        // Targets already on offer are not considered here. A board that passes these checks can
        // still fail to make up a job when all its targets are taken.
        var entries = Entries(placed.Land, given ?? Rules())
            .Where(e => board.Pool.Kinds.Contains(e.Kind, StringComparer.Ordinal))
            .ToList();
        if (entries.Count == 0)
            return "ALIVE has nothing to make up in the " + PlaceService.LandWords(placed.Land)
                + " for the kinds of job this board allows.";
        if (!entries.Any(KeyReached))
            return "Everything ALIVE could make up in the " + PlaceService.LandWords(placed.Land)
                + " for this board waits for a world key this world does not have yet.";
        return string.Empty;
    }

    /// <summary>
    /// The warnings a board's job pool is worth: a placed board that uses it but has no land, a
    /// land with nothing to make up for the kinds the board allows, and a board that can pay more
    /// coin than its most valuable collect job is worth.
    /// </summary>
    public IEnumerable<string> WorldLines(NpcDefinition? npc,
        IEnumerable<ObjectRecord>? boards)
    {
        var board = npc?.Board;
        var pool = board?.Pool;
        if (npc is null || board is null || pool is not { Enabled: true })
            yield break;
        if (boards is null)
            yield break;
        var key = npc.Envelope.Id.ToString();

        var rules = Rules();
        var prices = Prices();
        foreach (var placed in boards)
        {
            // Only placed boards of this NPC are checked, with the NPC id compared as text.
            if (!string.Equals(placed.NpcId, key, StringComparison.Ordinal))
                continue;
            if (placed.Land.Length == 0)
            {
                yield return "Warning: The board '" + placed.Name + "' uses the job pool but has no land."
                    + " Set it on World → Boards.";
                continue;
            }
            if (!_lands.Ready)
                continue;
            var entries = Entries(placed.Land, rules)
                .Where(e => pool.Kinds.Contains(e.Kind, StringComparer.Ordinal))
                .ToList();
            if (entries.Count == 0)
            {
                // An empty land only warns when the board makes up quests at all.
                if (pool.MadeUpWeight > 0)
                    yield return "Warning: The board '" + placed.Name + "' uses the job pool, but ALIVE"
                        + " has nothing to make up in the " + PlaceService.LandWords(placed.Land)
                        + " for the kinds of job it allows.";
                continue;
            }

            var pay = PayOf(placed, board);
            if (!pay.HasCoin)
                continue;
            JobPoolEntry? worst = null;
            long worth = 0;
            foreach (var entry in entries)
            {
                if (!string.Equals(entry.Kind, "collect", StringComparison.Ordinal))
                    continue;
                var value = prices.ValueOf(entry.Target) ?? 0;
                // Worth is unit value × the top count after rounding. A value of 4 with a top
                // count of 23 (rounded to 25) is worth 100, so a board paying up to 150 coin is
                // warned about.
                var price = checked(value * Rounded(entry.To));
                if (value > 0 && price > worth)
                {
                    worth = price;
                    worst = entry;
                }
            }
            if (worst is not null && pay.CoinTo > worth)
                yield return "Warning: The board '" + placed.Name + "' can pay " + pay.CoinTo.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " Coin for " + Rounded(worst.To).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Thing(worst.Target)
                    + ", worth " + worth.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";
        }
    }

    /// <summary>An index, weighted: 0 to weights.Count - 1.</summary>
    private static int Pick(Random rng, List<int> weights)
    {
        long total = 0;
        foreach (var weight in weights)
            total = checked(total + Math.Max(0, weight));
        // The point is truncated into [0, total). With weights [3, 1], points 0 to 2 land on index
        // 0 and point 3 lands on index 1. Negative weights count as zero.
        var point = checked((long)(rng.NextDouble() * total));
        for (var i = 0; i < weights.Count - 1; i++)
        {
            point -= Math.Max(0, weights[i]);
            if (point < 0)
                return i;
        }
        // The last index takes whatever is left over, and also the whole draw when every weight is
        // zero. Callers must not pass an empty list.
        return weights.Count - 1;
    }

    private static int Between(Random rng, int from, int to)
    {
        int low = Math.Min(from, to), high = Math.Max(from, to);
        // Both ends are included, and the order of from and to does not matter: 5 and 8 give one
        // of 5, 6, 7 or 8. The span is taken as a long so a full int range does not overflow.
        var value = checked(low + (int)(rng.NextDouble() * ((long)high - low + 1)));
        return Math.Max(low, Math.Min(high, value));
    }

    private string Thing(string prefab)
    {
        // Any exception from the host's naming callback falls back to the prefab id.
        try
        {
            var name = ThingName?.Invoke(prefab);
            return string.IsNullOrWhiteSpace(name) ? prefab : name!;
        }
        catch (Exception)
        {
            return prefab;
        }
    }

    private NpcBoard? BoardOf(ObjectRecord placed)
    {
        var pack = _content.Current;
        // Null when there is no pack, the NPC id does not parse, or it does not name an NPC.
        return pack is not null
            && AliveId.TryParse(placed.NpcId, out var npcId, out _)
            && pack.Published.TryGetValue(npcId, out var loaded)
            && loaded.Definition is NpcDefinition npc
            ? npc.Board
            : null;
    }

    private EconomySettings Prices()
    {
        return _content.Current?.Published.TryGetValue(
            EconomyId, out var loaded) == true
            && loaded.Definition is EconomyDefinition economy
            ? economy.Settings
            : EconomySettings.Default;
    }

    /// <summary>The items the currencies of the loaded pack use, which a job never asks for.</summary>
    private List<string> OwnItems()
    {
        var items = new List<string>();
        var pack = _content.Current;
        if (pack is null)
            return items;
        foreach (var loaded in pack.Published.Values)
        {
            if (loaded.Definition is not CurrencyDefinition currency)
                continue;
            if (!string.IsNullOrEmpty(currency.NumeraireItem))
                items.Add(currency.NumeraireItem);
            if (!string.IsNullOrEmpty(currency.BankItem))
                items.Add(currency.BankItem);
        }
        return items;
    }
}
