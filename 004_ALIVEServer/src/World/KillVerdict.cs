using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Content.Quests;

namespace ALIVE.Server.World;

/// <summary>
/// The verdict on a kill entered against a quest: whether it counted, why not, and whose quests moved.
/// </summary>
public sealed class KillVerdict
{
    internal KillVerdict(
        bool plausible,
        string reason,
        IReadOnlyList<string> participants,
        int questsMoved,
        IReadOnlyList<string>? near = null,
        IReadOnlyList<string>? tameOnly = null)
    {
        Plausible = plausible;
        Reason = reason;
        Participants = participants;
        QuestsMoved = questsMoved;
        // Near is never null: with no list given it is the participants list itself.
        Near = near ?? participants;
        // TameOnly is never null, so callers can enumerate it without a check.
        TameOnly = tameOnly ?? Array.Empty<string>();
    }

    /// <summary>Whether the kill was the quest's to count.</summary>
    public bool Plausible { get; }
    /// <summary>Why it was not.</summary>
    public string Reason { get; }
    /// <summary>Whose quest moved.</summary>
    public IReadOnlyList<string> Participants { get; }
    /// <summary>Who was near; the participants when none were given.</summary>
    public IReadOnlyList<string> Near { get; }
    /// <summary>Those who count only as tamers; empty when none were given.</summary>
    public IReadOnlyList<string> TameOnly { get; }
    /// <summary>How many quests moved.</summary>
    public int QuestsMoved { get; }

    /// <summary>The verdict for a kill that was not watched.</summary>
    public static KillVerdict NotWatched { get; } = new(
        plausible: false,
        reason: "not watched",
        participants: Array.Empty<string>(),
        questsMoved: 0);
}

/// <summary>The modifiers an <see cref="Objective"/> asks a kill to be of.</summary>
public sealed class KillFilter
{
    private KillFilter(int rarity, string modifier, bool povBoss)
    {
        RarityAtLeast = rarity;
        Modifier = modifier;
        PovBoss = povBoss;
    }

    /// <summary>0 when the step wants no rarity; the asked-for rank otherwise.</summary>
    public int RarityAtLeast { get; }
    /// <summary>The asked-for wear, or empty when the step wants none.</summary>
    public string Modifier { get; }
    /// <summary>Whether the step wants a POV boss.</summary>
    public bool PovBoss { get; }

    /// <summary>The filter a <paramref name="objective"/> carries; <c>null</c> when it carries none.</summary>
    public static KillFilter? Of(Objective? objective)
    {
        if (objective is null)
        {
            return null;
        }

        // A rank below zero is clamped to 0, which means no rarity is asked. A value that is
        // missing or not a string also gives 0.
        int rarity = objective.Args.TryGetValue("pov_rarity", out object? r) && r is string s
            ? Math.Max(0, PovTerms.RarityRank(s))
            : 0;
        string modifier = objective.Args.TryGetValue("pov_modifier", out object? n) && n is string m ? m : string.Empty;
        // Only a stored bool true asks for a boss. Any other value, including the string "true",
        // does not.
        bool boss = objective.Args.TryGetValue("pov_boss", out object? b) && b is bool flag && flag;

        // A step that asks for nothing gets no filter, so callers treat a missing filter and an
        // empty one the same way.
        return rarity == 0 && modifier.Length == 0 && !boss ? null : new KillFilter(rarity, modifier, boss);
    }

    /// <summary>
    /// Whether a <paramref name="traits"/> body is one the step counts, and, when it is not, why.
    /// </summary>
    public bool Fits(CreatureTraits traits, out string why)
    {
        if (traits is null)
        {
            throw new ArgumentNullException(nameof(traits));
        }

        // The out value is set before any check. It stays empty when the kill fits.
        why = string.Empty;
        // Checks run rarity, then modifier, then boss, so why names only the first one that fails.
        if (traits.Rarity < RarityAtLeast)
        {
            // "or better" is left off when the asked-for rank is 4 or higher.
            why = $"it was {PovTerms.RarityTitle(traits.Rarity)}; " +
                $"the step wants {PovTerms.RarityTitle(RarityAtLeast)}" + (RarityAtLeast < 4 ? " or better" : string.Empty);
            return false;
        }

        // An empty Modifier skips this check. The match ignores case.
        if (Modifier.Length > 0 && !traits.Modifiers.Any(x => string.Equals(x, Modifier, StringComparison.OrdinalIgnoreCase)))
        {
            why = $"it was not {Modifier}";
            return false;
        }

        if (PovBoss && !traits.PovBoss)
        {
            why = "it was not one of Path of Valheiman's bosses";
            return false;
        }

        return true;
    }

    /// <summary>How a star count reads; zero or fewer is "no stars".</summary>
    public static string Stars(int stars) => stars switch
    {
        <= 0 => "no stars",
        1 => "1 star",
        _ => $"{stars.ToString(System.Globalization.CultureInfo.InvariantCulture)} stars",
    };
}
