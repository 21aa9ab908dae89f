using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Npcs;

namespace ALIVE.Server.World;

/// <summary>The slice of an NPC's definition the world needs to make it
/// look like what it is, and the equipment it takes in along with it.
/// Pure data over the content model; no game types.</summary>
public sealed class NpcLook
{
    /// <summary>The slots the NPC drops, in the order the look applies
    /// them.</summary>
    public static readonly IReadOnlyList<string> Slots = new[]
    {
        "helmet", "chest", "legs", "shoulder", "utility", "right_hand", "left_hand",
    };

    private static readonly IReadOnlyDictionary<string, Rgb> NoColours =
        new Dictionary<string, Rgb>(StringComparer.Ordinal);

    private NpcLook(
        bool person,
        string shape,
        int model,
        string hair,
        string beard,
        Rgb skin,
        Rgb hairColor,
        double scale,
        double faceRange,
        string subtitle,
        IReadOnlyDictionary<string, string> equipment,
        IReadOnlyDictionary<string, Rgb> colors,
        string note)
    {
        Person = person;
        Shape = shape;
        Colors = colors;
        Model = model;
        Hair = hair;
        Beard = beard;
        Skin = skin;
        HairColor = hairColor;
        Scale = scale;
        FaceRange = faceRange;
        Subtitle = subtitle;
        Equipment = equipment;
        Note = note;
    }

    /// <summary>True for a generated character, False for one shaped like
    /// another creature.</summary>
    public bool Person { get; }

    /// <summary>The creature an NPC that is not humanoid becomes, by
    /// its prefab. Empty for a generated character.</summary>
    public string Shape { get; }

    /// <summary>True for an NPC that is shaped like another creature.</summary>
    public bool IsModel => Shape.Length > 0;

    /// <summary>The colours chosen for slots that hold an item, keyed by
    /// slot. Empty where nothing but white was chosen.</summary>
    public IReadOnlyDictionary<string, Rgb> Colors { get; }

    /// <summary>0 Viking male, 1 female.</summary>
    public int Model { get; }

    /// <summary>The hair and beard the client exposes by name; empty for
    /// none.</summary>
    public string Hair { get; }

    public string Beard { get; }

    /// <summary>White for a model, where it does not apply.</summary>
    public Rgb Skin { get; }

    public Rgb HairColor { get; }

    public double Scale { get; }

    /// <summary>The range of an NPC whose behaviour faces players, else 0.</summary>
    public double FaceRange { get; }

    public string Subtitle { get; }

    /// <summary>The item each slot holds, by slot. Empty for a model: a
    /// deer has no slots to put clothes into.</summary>
    public IReadOnlyDictionary<string, string> Equipment { get; }

    /// <summary>Why what is asked for could not be done exactly, when it
    /// could not. Empty when the look is exactly as authored.</summary>
    public string Note { get; }

    public static NpcLook For(NpcDefinition npc)
    {
        // Built before the null check so every early return still hands out an empty,
        // ordinal-keyed map rather than null.
        var equipment = new Dictionary<string, string>(StringComparer.Ordinal);
        if (npc is null)
        {
            // With no definition the look is neither a person nor a model: Person is false and
            // Shape is empty.
            return new NpcLook(
                false, string.Empty, 0, string.Empty, string.Empty, White, White, 1,
                0, string.Empty, equipment, NoColours, string.Empty);
        }

        // Only a guard, or an NPC whose behaviour says it faces players, keeps its face range. For
        // example, a guard with a range of 6 gets 6, and every other NPC gets 0.
        double face = npc.Behavior.AiProfile == AiProfile.Guard || npc.Behavior.FacesPlayers
            ? npc.Behavior.FacePlayerRange
            : 0.0;

        // Non-humanoid kinds take their prefab as the shape and drop any authored clothes without
        // a note. Only the humanoid bases routed through LooksLike produce one.
        if (npc.NpcKind != NpcKind.Humanoid)
        {
            string prefab = npc.Prefab ?? string.Empty;
            return new NpcLook(
                false, prefab, 0, string.Empty, string.Empty, White, White, 1,
                face, npc.Subtitle, equipment, NoColours, string.Empty);
        }

        var appearance = npc.Appearance;
        int model = 0;
        string baseName = appearance?.Base ?? "player_male";
        switch (baseName)
        {
            case "player_female":
                model = 1;
                break;
            case "dvergr":
                // The Dvergr is a model of its own, not the human with
                // different proportions.
                return LooksLike(npc, "Dverger", appearance!.Scale, face);
            case "custom_prefab":
                return LooksLike(npc, appearance!.CustomPrefab ?? string.Empty, appearance.Scale, face);
        }

        var colors = new Dictionary<string, Rgb>(StringComparer.Ordinal);
        if (appearance is not null)
        {
            // Walking the fixed slot list sets the order the look applies. It also ignores any
            // equipment key that is not one of these slots.
            foreach (var slot in Slots)
            {
                // A slot is skipped when it has no item, an empty id, or is hidden. Its colour is
                // then dropped too, because colours are only kept for slots that took an item.
                if (!appearance.Equipment.TryGetValue(slot, out var itemId)
                    || string.IsNullOrEmpty(itemId)
                    || appearance.EquipmentHidden.Contains(slot, StringComparer.Ordinal))
                {
                    continue;
                }

                equipment[slot] = itemId;
                if (appearance.EquipmentColors.TryGetValue(slot, out var chosen) && !IsWhite(chosen))
                {
                    colors[slot] = chosen;
                }
            }
        }

        return new NpcLook(
            true,
            string.Empty,
            model,
            Named(appearance?.Hair ?? "Hair1"),
            // A female NPC with no beard authored is drawn without one.
            Named(appearance?.Beard ?? (model == 1 ? "BeardNone" : "Beard1")),
            appearance?.SkinTone ?? White,
            appearance?.HairColor ?? White,
            appearance?.Scale ?? 1.0,
            face,
            npc.Subtitle,
            equipment,
            colors,
            string.Empty);
    }

    private static NpcLook LooksLike(NpcDefinition npc, string shape, double scale, double face)
    {
        var appearance = npc.Appearance;
        // One note is enough: it says what happens to the clothes, once.
        string note = appearance is not null && appearance.Equipment.Count > 0
            ? $"{npc.Envelope.DisplayName} looks like '{shape}', which cannot wear the clothes in their appearance; they are left off"
            : string.Empty;
        return new NpcLook(
            false, shape, 0, string.Empty, string.Empty, White, White, scale,
            face, npc.Subtitle, new Dictionary<string, string>(StringComparer.Ordinal), NoColours, note);
    }

    /// <summary>
    /// Any channel below 0.999 counts as dyed, so (1, 1, 0.998) is kept as a colour while (1, 1,
    /// 0.9995) is treated as white.
    /// </summary>
    private static bool IsWhite(Rgb rgb) => rgb.R >= 0.999 && rgb.G >= 0.999 && rgb.B >= 0.999;

    /// <summary>Colour with no dye is material white.</summary>
    private static Rgb White => Rgb.White;

    /// <summary>The definition writes "HairNone" or "BeardNone" for none;
    /// the look names none with an empty string.</summary>
    private static string Named(string item)
    {
        return string.Equals(item, "HairNone", StringComparison.Ordinal)
               || string.Equals(item, "BeardNone", StringComparison.Ordinal)
            ? string.Empty
            : item;
    }
}
