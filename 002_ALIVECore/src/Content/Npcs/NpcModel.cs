using System;
using System.Collections.Generic;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Effects;
using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Npcs
{
    /// <summary>
    /// What a villager does with a Use press (doc 07).
    /// </summary>
    public sealed class NpcInteraction
    {
        /// <summary>
        /// Defaults to true, and Default leaves it so: a villager is usable unless an author turns
        /// this off.
        /// </summary>
        public bool Usable { get; init; } = true;

        public string HoverText { get; init; } = string.Empty;

        public string Prompt { get; }

        public double Range { get; }

        /// <summary>Gates the use itself (a quest beat, a faction, a flag), not the dialogue inside it.</summary>
        public Condition? Requires { get; }

        /// <summary>
        /// Always holds a message. Default carries its own, so read DeniedMessageWritten to tell an
        /// authored denial from the fallback.
        /// </summary>
        public string DeniedMessage { get; }

        /// <summary>True when the author actually wrote <c>denied</c> (the default is not a denial).</summary>
        public bool DeniedMessageWritten { get; init; }

        public int CooldownSeconds { get; }

        public string? Greeting { get; init; }

        /// <summary>
        /// Fires when this player's own press succeeds. Never on a denial, never for another player.
        /// </summary>
        public IReadOnlyList<Effect> OnUse { get; init; } = Array.Empty<Effect>();

        /// <summary>
        /// What this player's Use does once their OnUse has run (doc 07).
        /// </summary>
        public OnUseRepeat OnUseRepeat { get; init; } = OnUseRepeat.First;

        /// <summary>
        /// The fallback interaction: a "Talk" prompt at range 3.0, no condition, no cooldown and
        /// the stock refusal. DeniedMessageWritten stays false here.
        /// </summary>
        public static NpcInteraction Default { get; } = new NpcInteraction("Talk", 3.0, null, "They ignore you.", 0);

        internal NpcInteraction(string prompt, double range, Condition? requires, string deniedMessage, int cooldownSeconds)
        {
            Prompt = prompt;
            Range = range;
            Requires = requires;
            DeniedMessage = deniedMessage;
            CooldownSeconds = cooldownSeconds;
        }
    }

    /// <summary>Doc 06: relationships are exactly this, and no dream or mood system is added.</summary>
    public sealed class NpcRelationship
    {
        public bool Enabled { get; }
        public int Initial { get; }
        public int Min { get; }
        public int Max { get; }

        /// <summary>
        /// Disabled, starting at 0, with bounds of -100 to 100. The constructor stores all four
        /// values as given.
        /// </summary>
        public static NpcRelationship Off { get; } = new(false, 0, -100, 100);

        internal NpcRelationship(bool enabled, int initial, int min, int max)
        {
            Enabled = enabled;
            Initial = initial;
            Min = min;
            Max = max;
        }
    }

    /// <summary>The label above a villager's head (doc 06).</summary>
    public sealed class NpcNameplate
    {
        public static Rgb DefaultColor { get; } = new(0.902, 0.804, 0.576);
        public static Rgb DefaultSubtitleColor { get; } = new(0.498, 0.639, 0.749);

        /// <summary>
        /// Shown with the subtitle, Text left null, size 1.0, height 0.0, range 20.0, outlined but
        /// neither bold nor italic.
        /// </summary>
        public static NpcNameplate Default { get; } = new(
            true, null, true, DefaultColor, DefaultSubtitleColor,
            1.0, 0.0, 20.0, false, false, true);

        public bool Show { get; }
        public string? Text { get; }
        public bool ShowSubtitle { get; }
        public Rgb Color { get; }
        public Rgb SubtitleColor { get; }
        public double Size { get; }
        public double Height { get; }
        public double Range { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public bool Outline { get; }

        internal NpcNameplate(bool show, string? text, bool showSubtitle, Rgb color, Rgb subtitleColor,
            double size, double height, double range, bool bold, bool italic, bool outline)
        {
            Show = show;
            Text = text;
            ShowSubtitle = showSubtitle;
            Color = color;
            SubtitleColor = subtitleColor;
            Size = size;
            Height = height;
            Range = range;
            Bold = bold;
            Italic = italic;
            Outline = outline;
        }
    }

    /// <summary>
    /// What a villager will let you do to them (doc 06). Defaults are the safe, social ones: a new NPC is
    /// a person you can punch and shove only because an author asked for it.
    /// </summary>
    public sealed class NpcFlags
    {
        /// <summary>
        /// Invulnerable to players and creatures, not hostile, not pushable, not blocking
        /// projectiles, and listed on the admin map. Being hit or shoved has to be switched on.
        /// </summary>
        public static NpcFlags Default { get; } = new(true, true, false, false, false, true);

        /// <summary>Invulnerable to everyone.</summary>
        public bool Invulnerable => InvulnerableToPlayers && InvulnerableToCreatures;

        public bool InvulnerableToPlayers { get; }
        public bool InvulnerableToCreatures { get; }
        public bool Hostile { get; }
        public bool Pushable { get; }
        public bool BlocksProjectiles { get; }
        public bool ShowInAdminMap { get; }

        internal NpcFlags(bool toPlayers, bool toCreatures, bool hostile, bool pushable, bool blocksProjectiles, bool showInAdminMap)
        {
            InvulnerableToPlayers = toPlayers;
            InvulnerableToCreatures = toCreatures;
            Hostile = hostile;
            Pushable = pushable;
            BlocksProjectiles = blocksProjectiles;
            ShowInAdminMap = showInAdminMap;
        }
    }

    /// <summary>
    /// A character definition (doc 06). Everything a villager does hangs off <see cref="Interaction"/> and
    /// the named references below.
    /// </summary>
    public sealed class NpcDefinition : ContentDefinition
    {
        public NpcKind NpcKind { get; }

        public bool Mailbox { get; init; }

        public bool Banker { get; init; }

        public NpcBoard? Board { get; init; }

        public bool UsePlacedObject { get; init; }

        public NpcSentry? Sentry { get; init; }

        public string Subtitle { get; }
        public NpcAppearance Appearance { get; }
        public string Prefab { get; }
        public NpcBehavior Behavior { get; }
        public NpcInteraction Interaction { get; }
        public AliveId? DialogueRoot { get; }
        public AliveId? Shop { get; }
        public IReadOnlyList<AliveId> QuestsOffered { get; }
        public IReadOnlyList<AliveId> QuestsTurnedIn { get; }
        public NpcRelationship Relationship { get; }
        /// <summary>
        /// Set by init, separately from NameplateShow and NameplateRange below. Nothing here keeps
        /// those equal to Nameplate.Show and Nameplate.Range.
        /// </summary>
        public NpcNameplate Nameplate { get; init; } = NpcNameplate.Default;
        public bool NameplateShow { get; }
        public double NameplateRange { get; }
        public RespawnMode Respawn { get; }
        public NpcFlags Flags { get; }

        internal NpcDefinition(ContentEnvelope envelope, NpcKind npcKind, string subtitle,
            NpcAppearance appearance, string prefab, NpcBehavior behavior, NpcInteraction interaction,
            AliveId? dialogueRoot, AliveId? shop, IReadOnlyList<AliveId> questsOffered, IReadOnlyList<AliveId> questsTurnedIn,
            NpcRelationship relationship, bool nameplateShow, double nameplateRange,
            RespawnMode respawn, NpcFlags flags) : base(envelope)
        {
            NpcKind = npcKind;
            Subtitle = subtitle;
            Appearance = appearance;
            Prefab = prefab;
            Behavior = behavior;
            Interaction = interaction;
            DialogueRoot = dialogueRoot;
            Shop = shop;
            QuestsOffered = questsOffered;
            QuestsTurnedIn = questsTurnedIn;
            Relationship = relationship;
            NameplateShow = nameplateShow;
            NameplateRange = nameplateRange;
            Respawn = respawn;
            Flags = flags;
        }
    }
}
