/*
 * Holds a creature variant read from content: a definition built on a named base prefab, plus the
 * parts it carries for colour, drops and the Cllc options. The definition's setters are internal,
 * so code in this assembly fills it in after construction and other code only reads it. Any aspect
 * that is never set keeps the default shown on its property. The static lists give the accepted
 * words for damage types, modifiers, factions, infusions, extra effects and boss affixes.
 * CreatureColors turns a colour change into a short comma-separated key and parses one back,
 * clamping each value as it reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ALIVE.Core.Content.Creatures;

/// <summary>
///     A creature variant built on a base prefab. Optional aspects that are not set keep their defaults.
/// </summary>
public sealed class CreatureDefinition : ContentDefinition
{
    /// <summary>
    /// The constructor is internal, so only this assembly creates definitions. The base prefab name
    /// is fixed here, and every other aspect is set afterwards through the internal setters.
    /// </summary>
    internal CreatureDefinition(ContentEnvelope envelope, string baseName) : base(envelope)
        => Base = baseName;

    /// <summary>The prefab this variant is built on.</summary>
    public string Base { get; }

    /// <summary>
    /// The fixed set of damage-type words, exposed as read-only lists.
    /// </summary>
    public static readonly IReadOnlyList<string> DamageTypes =
        new[] { "blunt", "slash", "pierce", "chop", "pickaxe", "fire", "frost", "lightning", "poison", "spirit" };

    public static readonly IReadOnlyList<string> Modifiers =
        new[] { "normal", "resistant", "very_resistant", "slightly_resistant", "weak", "very_weak", "slightly_weak", "immune", "ignore" };

    public static readonly IReadOnlyList<string> Factions =
        new[]
        {
            "Players", "AnimalsVeg", "ForestMonsters", "Undead", "Demon", "MountainMonsters",
            "SeaMonsters", "PlainsMonsters", "Boss", "MistlandsMonsters", "Dverger",
            "PlayerSpawned", "TrainingDummy", "DeepNorth"
        };

    public static readonly IReadOnlyList<string> Infusions =
        new[] { "lightning", "fire", "frost", "poison", "chaos", "spirit" };

    public static readonly IReadOnlyList<string> ExtraEffects =
        new[] { "aggressive", "quick", "regenerating", "curious", "splitting", "armored" };

    public static readonly IReadOnlyList<string> BossAffixes =
        new[] { "reflective", "shielded", "mending", "summoner", "elementalist", "enraged", "twin" };

    /// <summary>
    /// A nullable value, so an unset health stays null rather than becoming 0.
    /// </summary>
    public System.Nullable<double> Health { get; internal set; }

    public string Faction { get; internal set; }

    public bool Boss { get; internal set; }

    public string DefeatKey { get; internal set; }

    public bool CountsAsBase { get; internal set; }

    public CreatureCllc Cllc { get; internal set; }

    public CreatureColors Colors { get; internal set; }

    /// <summary>
    /// Level, Damage and Scale all start at 1, so a definition that never sets them holds 1 for
    /// each.
    /// </summary>
    public int Level { get; internal set; } = 1;
    public double Damage { get; internal set; } = 1;
    public double Scale { get; internal set; } = 1;
    public IReadOnlyDictionary<string, string> Resistances { get; internal set; } = new Dictionary<string, string>();

    /// <summary>
    /// Temper and Drops use the word "as_base" as their default rather than null.
    /// </summary>
    public string Temper { get; internal set; } = "as_base";

    public string Drops { get; internal set; } = "as_base";
    /// <summary>
    /// DropTable starts as an empty list, so readers never see null when no drops are set.
    /// </summary>
    public IReadOnlyList<CreatureDrop> DropTable { get; internal set; } = new List<CreatureDrop>();
    /// <summary>
    /// The default of 1800 seconds is 30 minutes.
    /// </summary>
    public int DespawnAfterSeconds { get; internal set; } = 1800;
    public bool EliteMayChange { get; internal set; } = true;
}

/// <summary>
///     A colour change for a creature: hue, saturation and brightness shifts, and an optional glow.
/// </summary>
public sealed class CreatureColors
{
    public double Hue { get; init; }
    public double Saturation { get; init; }
    public double Brightness { get; init; }

    public IReadOnlyList<double> Glow { get; init; }

    public double GlowStrength { get; init; } = 1;

    /// <summary>
    /// The 0.0001 tolerance treats rounding noise as no shift. A set Glow counts as a change even
    /// when all its values are 0.
    /// </summary>
    public bool Any => Math.Abs(Hue) > 0.0001 || Math.Abs(Saturation) > 0.0001
                       || Math.Abs(Brightness) > 0.0001 || Glow != null;

    /// <summary>Three comma-separated numbers, or seven when a glow colour and strength are set.</summary>
    public string ToKey()
    {
        // For example, Hue 20, Saturation -0.5 and Brightness 0 give "20,-0.5,0". Adding Glow [1,
        // 0.5, 0] with strength 2 gives "20,-0.5,0,1,0.5,0,2".
        var values = new List<double> { Hue, Saturation, Brightness };
        // A Glow that does not hold exactly three values is left out, so the key has three parts
        // and TryParse reads back no glow.
        if (Glow != null && Glow.Count == 3)
        {
            values.AddRange(Glow);
            values.Add(GlowStrength);
        }
        var parts = new string[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            // The "0.####" format keeps at most four decimals. The invariant culture always writes
            // '.' as the decimal point, so the commas between values stay unambiguous.
            parts[i] = values[i].ToString("0.####", CultureInfo.InvariantCulture);
        }
        return string.Join(",", parts);
    }

    /// <summary>Reads a key written by <see cref="ToKey"/>, clamping each value to its range; false when nothing would change.</summary>
    public static bool TryParse(string key, out CreatureColors colors)
    {
        // colors is never null on return, even when the result is false.
        colors = new CreatureColors();
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }
        var parts = key.Split(',');
        // Only the two shapes that ToKey writes are accepted. Four, five or six parts fail.
        if (parts.Length != 3 && parts.Length != 7)
        {
            return false;
        }
        var values = new double[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // Float style also accepts a leading sign and an exponent. NaN and infinity are
            // rejected so that the clamping below always works on finite numbers.
            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                || double.IsNaN(values[i]) || double.IsInfinity(values[i]))
            {
                return false;
            }
        }
        // Out-of-range values are clamped rather than rejected. For example, "200,0,2" reads as
        // Hue 180, Saturation 0 and Brightness 1.
        colors = new CreatureColors
        {
            Hue = Clamp(values[0], -180, 180),
            Saturation = Clamp(values[1], -1, 1),
            Brightness = Clamp(values[2], -1, 1),
            Glow = parts.Length == 7 ? new[] { Clamp(values[3], 0, 1), Clamp(values[4], 0, 1), Clamp(values[5], 0, 1) } : null,
            GlowStrength = parts.Length == 7 ? Clamp(values[6], 0.1, 4) : 1
        };
        // "0,0,0" parses but returns false. Any seven-part key returns true, because its Glow is
        // set.
        return colors.Any;
    }

    private static double Clamp(double v, double min, double max) => v < min ? min : (v > max ? max : v);
}

/// <summary>
/// An immutable drop entry whose fields are set once by the internal constructor.
/// </summary>
public sealed class CreatureDrop
{
    internal CreatureDrop(string item, int min, int max, double chance)
    {
        Item = item;
        Min = min;
        Max = max;
        Chance = chance;
    }

    public string Item { get; }

    public int Min { get; }

    public int Max { get; }

    public double Chance { get; }
}

/// <summary>
/// An immutable holder of the Cllc choices, set once by the internal constructor.
/// </summary>
public sealed class CreatureCllc
{
    internal CreatureCllc(string infusion, string extraEffect, string bossAffix, bool letCllcAdd)
    {
        Infusion = infusion;
        ExtraEffect = extraEffect;
        BossAffix = bossAffix;
        LetCllcAdd = letCllcAdd;
    }

    public string Infusion { get; }

    public string ExtraEffect { get; }

    public string BossAffix { get; }

    public bool LetCllcAdd { get; }
}
