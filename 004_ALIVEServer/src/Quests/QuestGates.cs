using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Quests;

/// <summary>
/// Whether a player may take a quest: whether they have been handed it, whether what they have already
/// done allows it again, and whether its hours, season and prerequisites allow it at all. One place
/// asks, because taking and looking at one are the same question.
///
/// Reputation is not part of it. Whether somebody will give you a job at all is what you think of them,
/// and it is asked where the job is taken up - or offered - with how their place sees you.
/// </summary>
public sealed class QuestGates
{
    // Conditions may point at other quests, and one that did would send an evaluator
    // straight back here - the one mistake that would hang the whole server - so the
    // depth is cut off at the source rather than trusted.
    [ThreadStatic] private static int _depth;

    private readonly IAliveStore _store;
    private readonly QuestCatalog _catalog;
    private readonly Rewards.RewardLocks _locks;
    private readonly IClock _clock;

    public QuestGates(IAliveStore store, Content.ContentService content, Rewards.RewardLocks locks, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // The catalog reads content.Current on every lookup, so it follows pack reloads.
        _catalog = new QuestCatalog(content ?? throw new ArgumentNullException(nameof(content)));
        _locks = locks ?? throw new ArgumentNullException(nameof(locks));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public Runtime.ConditionEvaluator? Conditions { get; set; }

    /// <summary>How the game's clock reads today, as an hour of the day, or null while it is unknown.</summary>
    public Func<double?>? GameHour { get; set; }

    /// <summary>The day of the world the game's clock reads today, or null while it is unknown.</summary>
    public Func<long?>? GameDay { get; set; }

    /// <summary>Whether a player could start this quest right now.</summary>
    public bool Available(string platformId, string questId)
    {
        var quest = Definition(questId);
        // An id with no definition is never available.
        return quest != null && CanStart(quest, platformId, out _, out _);
    }

    /// <summary>What to say to somebody whose quest is locked for what they are yet to do, or null.</summary>
    public string? LockedHint(string platformId, string questId)
    {
        var quest = Definition(questId);
        // A hint is given only for the denials that set locked: season, hours and prerequisites.
        // Anything else, "not unlocked" included, gets null.
        if (quest == null || CanStart(quest, platformId, out string reason, out bool locked) || !locked) return null;

        // A quest that is not shown while locked does not say what it is waiting for.
        IReadOnlyDictionary<string, object> settings = quest.Settings;
        // Only an explicit false hides the hint. A missing or non-bool setting shows it.
        if (settings.TryGetValue("visible_when_locked", out var visible) && visible is bool shown && !shown) return null;

        return settings.TryGetValue("prerequisite_hint", out var hint) && hint is string { Length: > 0 } text
            ? text
            : Capital(reason) + ".";
    }

    /// <summary>Whether a player may start a quest now - everything except reputation.</summary>
    public bool CanStart(QuestDefinition quest, string platformId, out string reason, out bool locked)
    {
        if (quest == null) throw new ArgumentNullException(nameof(quest));
        locked = false;
        long now = NowMs();
        // Order matters: availability, then unlocks, then the window, then prerequisites. The
        // first that fails sets the reason.
        if (!QuestAvailability.CanStart(_store, quest, platformId, now, out reason)) return false;

        string questId = quest.Envelope.Id.ToString();
        if (_locks.QuestLocked(platformId, questId))
        {
            reason = "not unlocked";
            return false;
        }

        if (!InWindow(quest, now, out reason))
        {
            locked = true;
            return false;
        }

        if (quest.Prerequisites == null) return true;
        // With no evaluator, or more than four checks nested on this thread, prerequisites count
        // as unmet rather than evaluated.
        if (Conditions == null || _depth > 4)
        {
            reason = "not yet";
            locked = true;
            return false;
        }

        _depth++;
        try
        {
            var met = Conditions.Evaluate(quest.Prerequisites, platformId, string.Empty, null);
            if (met.Met) return true;
            reason = "not yet";
            locked = true;
            return false;
        }
        finally
        {
            // The count is restored even if Evaluate throws, so one failure cannot lock out later
            // checks on the thread.
            _depth--;
        }
    }

    /// <summary>
    /// Whether a quest's seasonal window says it may be given out now, or null when it counts in days
    /// of the world and the day is not known yet. A quest with no window at all is always in season.
    /// A quest with only one end is still a window, and matters on the other side of it.
    ///
    /// A window counts either in days of the world or in dates, read as UTC.
    /// </summary>
    public bool? SeasonOpen(QuestDefinition quest, long nowMs)
    {
        if (quest == null) throw new ArgumentNullException(nameof(quest));
        IReadOnlyDictionary<string, object> settings = quest.Settings;
        bool onGameTime = settings.TryGetValue("time_window.domain", out var domain)
            && string.Equals(domain as string, "world", StringComparison.Ordinal);
        settings.TryGetValue("time_window.available_from", out var from);
        settings.TryGetValue("time_window.available_to", out var to);
        // With neither end set, the quest is always in season, whatever the domain.
        if (from == null && to == null) return true;

        if (onGameTime)
        {
            // A window that counts in days of the world cannot be judged until the
            // game's day is known.
            long? day = GameDay?.Invoke();
            if (day == null) return null;
            // The first day is included and the last is not. From 10 to 20, day 10 is open and day
            // 20 is shut. An end that is not a long is no limit.
            return (from is not long first || day >= first) && (to is not long last || day < last);
        }

        // An end that is not a readable date string is treated as absent.
        long? start = Utc(from);
        if (start != null && nowMs < start) return false;

        long? end = Utc(to);
        // As with days, the end is excluded: at exactly the end time the window is shut.
        return end == null || nowMs < end;
    }

    /// <summary>The definition in the packs the server is running on.</summary>
    public QuestDefinition? Definition(string questId) => _catalog.Find(questId);

    /// <summary>
    /// Whether the clock says this quest may be out at all - its seasonal window - and, where it
    /// has one, whether it is within the hours of the day it asks for.
    ///
    /// A window with no daily hours is simply the days it says.
    /// </summary>
    private bool InWindow(QuestDefinition quest, long now, out string reason)
    {
        reason = string.Empty;

        // A season that cannot be judged yet counts as shut.
        bool? season = SeasonOpen(quest, now);
        // Both false and unknown shut the quest here.
        if (season != true)
        {
            reason = "not in season";
            return false;
        }

        IReadOnlyDictionary<string, object> settings = quest.Settings;
        // Daily hours apply only when both ends are stored as doubles. Otherwise the quest is open
        // at any hour.
        if (!settings.TryGetValue("time_window.daily_hours.from", out var first) || first is not double from
            || !settings.TryGetValue("time_window.daily_hours.to", out var last) || last is not double to)
        {
            return true;
        }

        // Until the game's clock has been read, the hour counts as wrong.
        double? hour = GameHour?.Invoke();
        if (hour == null)
        {
            reason = "not at this hour";
            return false;
        }

        // When from is not below to, the hours wrap past midnight: 22 to 4 is open at 23 and at 3,
        // and shut at 4. If from equals to, it is always open.
        bool open = from < to ? hour >= from && hour < to : hour >= from || hour < to;
        if (!open) reason = "not at this hour";
        return open;
    }

    /// <summary>Upper-cases the first letter, so a sentence written the way it is spoken
    /// can end as one.</summary>
    private static string Capital(string text)
    {
        // An empty reason still gives a sentence: "Not yet".
        return string.IsNullOrEmpty(text) ? "Not yet" : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    /// <summary>A date written in a quest, as milliseconds since the epoch, or null when it is not one.</summary>
    private static long? Utc(object? value)
    {
        // AssumeUniversal reads a date with no offset as UTC, and AdjustToUniversal converts one
        // that has an offset.
        if (value is not string text
            || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at))
        {
            return null;
        }
        return at.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// SpecifyKind makes the clock's value count as UTC whatever Kind it carries.
    /// </summary>
    private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
}
