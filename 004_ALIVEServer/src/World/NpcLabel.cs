using ALIVE.Core.Content;
using ALIVE.Core.Content.Npcs;

namespace ALIVE.Server.World;

/// <summary>
/// What one NPC's nameplate shows of it — or that it shows nothing.
/// </summary>
public sealed class NpcLabel
{
    private NpcLabel(
        bool show,
        string text,
        string subtitle,
        Rgb color,
        Rgb subtitleColor,
        double size,
        double height,
        double range,
        int style)
    {
        Show = show;
        Text = text;
        Subtitle = subtitle;
        Color = color;
        SubtitleColor = subtitleColor;
        Size = size;
        Height = height;
        Range = range;
        Style = style;
    }

    /// <summary>Whether one floats at all — the effective nameplate.</summary>
    public bool Show { get; }
    /// <summary>The line's text.</summary>
    public string Text { get; }
    /// <summary>The line under it, empty when the nameplate shows no subtitle.</summary>
    public string Subtitle { get; }
    /// <summary>The nameplate's resolved color.</summary>
    public Rgb Color { get; }
    /// <summary>The subtitle line's resolved color.</summary>
    public Rgb SubtitleColor { get; }
    /// <summary>The line's size.</summary>
    public double Size { get; }
    /// <summary>Height above the body.</summary>
    public double Height { get; }
    /// <summary>The range it shows within.</summary>
    public double Range { get; }
    /// <summary>The style bits: 1 bold, 2 italic, 4 outline.</summary>
    public int Style { get; }

    /// <summary>What <paramref name="npc"/>'s nameplate asks to show.</summary>
    public static NpcLabel For(NpcDefinition? npc)
    {
        // With no NPC the default nameplate still supplies colors, size, height and range, but
        // Show stays false.
        NpcNameplate nameplate = npc?.Nameplate ?? NpcNameplate.Default;
        // Only a null Text falls back to the display name. An empty Text is kept, and it hides the
        // nameplate.
        string text = nameplate.Text ?? ((ContentDefinition?)npc)?.Envelope.DisplayName ?? string.Empty;
        string subtitle = nameplate.ShowSubtitle ? npc?.Subtitle ?? string.Empty : string.Empty;
        // Bits add up: bold with outline is 1 + 4 = 5.
        int style =
            (nameplate.Bold ? 1 : 0)
            + (nameplate.Italic ? 2 : 0)
            + (nameplate.Outline ? 4 : 0);
        // A hidden label still carries the resolved text and styling. Show is true only with an
        // NPC, a nameplate that shows, and non-empty text.
        return new NpcLabel(
            show: npc is not null && nameplate.Show && text.Length > 0,
            text,
            subtitle,
            nameplate.Color,
            nameplate.SubtitleColor,
            nameplate.Size,
            nameplate.Height,
            nameplate.Range,
            style);
    }
}
