using System;
using System.Collections.Generic;
using ALIVE.Core.Diagnostics;
using BepInEx.Configuration;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// How the admin console looks and where it was left, kept in ALIVE's configuration file
    /// where the settings manager reads it.
    /// </summary>
    /// <remarks>
    /// The text size is a single number rather than a menu: a small step either way is what a
    /// player wants, and the window is laid out by the 1340x820 panel it resizes as a whole, so
    /// the screen's proportions survive at any size.
    ///
    /// The console's window is found again from what was bound at start-up, so a malformed
    /// line, from a hand edit, at most means the window opens in its usual place.
    /// </remarks>
    internal static class ConsolePrefs
    {
        /// <summary>The smallest the admin console's text gets.</summary>
        internal const float MinScale = 0.7f;

        /// <summary>The largest the admin console's text gets.</summary>
        internal const float MaxScale = 2.5f;

        /// <summary>
        /// How many of the admin console's recently used placements the file keeps: the most
        /// the rail has room to show between the Your own label and the filter.
        /// </summary>
        internal const int RecentMost = 6;

        /// <summary>
        /// The size the console's text, boxes and indents are laid out at, which the text size
        /// grows and shrinks about.
        /// </summary>
        internal static readonly Vector2 BaseSize = new Vector2(1340f, 820f);

        /// <summary>
        /// The fonts the console's text is drawn in, the first the one a player gets: the
        /// game's serif, its light weight, or Unity's own GUI font.
        /// </summary>
        internal static readonly string[] Fonts = { "averia", "averia_light", "plain" };

        /// <summary>
        /// Which set of textures the console is drawn from, the first the one a player gets:
        /// the game's own rune-carved look, or Unity's own.
        /// </summary>
        internal static readonly string[] Looks = { "rune", "plain" };
        /// <summary>
        /// Each default below is also what the file is seeded with on Bind and what Reset puts
        /// back. The second argument marks a look setting, whose changes bump LookVersion.
        /// </summary>
        private static readonly Setting<float> ScaleSetting = new Setting<float> (1f, false);
        private static readonly Setting<bool> GrowSetting = new Setting<bool> (true, false);
        private static readonly Setting<string> FontSetting = new Setting<string> ("averia", true);
        private static readonly Setting<string> LookSetting = new Setting<string> ("rune", true);
        private static readonly Setting<string> AccentSetting = new Setting<string> ("gold", true);
        private static readonly Setting<string> TextSetting = new Setting<string> ("parchment", true);
        private static readonly Setting<float> OpacitySetting = new Setting<float> (0.98f, true);
        private static readonly Setting<string> WindowSetting = new Setting<string> (string.Empty, false);
        private static readonly Setting<string> RecentSetting = new Setting<string> (string.Empty, false);
        /// <summary>
        /// The separator for the recent list; UsedRecently refuses ids containing it.
        /// </summary>
        private static readonly char[] Comma = { ',' };

        /// <summary>
        /// Counts of changes a panel caches, so its look is rebuilt when it changes while
        /// still open.
        /// </summary>
        internal static int LookVersion { get; private set; }

        /// <summary>
        /// One of the admin console's settings: the value a player set, found in or written to
        /// the configuration entry it is bound to, with the value that was there first kept for
        /// when the file is not read, and a change counted when looks are covered.
        /// </summary>
        private sealed class Setting<T>
        {
            private readonly T _default;
            private readonly bool _look;
            private ConfigEntry<T>? _entry;
            private T _value;

            /// <summary>
            /// Until Bind is called the value lives only in memory, so the console works even where
            /// no configuration file was read.
            /// </summary>
            internal Setting (T fallback, bool look)
            {
                _default = fallback;
                _value = fallback;
                _look = look;
            }

            internal T Value
            {
                // Once bound, reads and writes go to the entry, so a hand edit picked up by
                // BepInEx shows here.
                get => _entry != null ? _entry.Value : _value;
                set
                {
                    if (_entry != null)
                        _entry.Value = value;
                    else
                        _value = value;
                    // Counted after the write, so a panel that sees the new version already reads
                    // the new value.
                    if (_look)
                        LookVersion++;
                }
            }

            internal void Bind (ConfigFile config, string key, string description)
            {
                // The file's default is the fallback given here, not any value set in memory
                // before binding.
                _entry = config.Bind ("Console", key, _default, description);
            }

            internal void Reset ()
            {
                // Goes through the setter, so resetting a look setting also bumps LookVersion.
                Value = _default;
            }
        }

        /// <summary>
        /// How big the admin console's text and the parts laid out around it are shown at,
        /// 1 the usual size, kept between 0.7 and 2.5.
        /// </summary>
        internal static float TextScale
        {
            // Clamped again on read, since the file can hold anything a player typed.
            get => Mathf.Clamp (ScaleSetting.Value, MinScale, MaxScale);
            // Snapped to steps of 0.05 before clamping. For example, 1.23 gives round(24.6) = 25,
            // so 1.25; and 3 gives 2.5.
            set => ScaleSetting.Value = Mathf.Clamp (Mathf.Round (value * 20f) / 20f, MinScale, MaxScale);
        }

        /// <summary>Whether the admin console's text grows and shrinks as its window is resized.</summary>
        internal static bool GrowWithWindow
        {
            get => GrowSetting.Value;
            set => GrowSetting.Value = value;
        }

        /// <summary>
        /// The font the admin console's text is drawn in, one of <see cref="Fonts"/>; anything
        /// else, and a malformed file is given, reads back as the first.
        /// </summary>
        internal static string Font
        {
            // Any name not in Fonts, including null from a blank entry, reads as the first font.
            get => Array.IndexOf (Fonts, FontSetting.Value) >= 0 ? FontSetting.Value : Fonts[0];
            // An unknown name is stored as the first font, so the file never keeps one the console
            // cannot draw.
            set => FontSetting.Value = Array.IndexOf (Fonts, value) >= 0 ? value : Fonts[0];
        }

        /// <summary>
        /// Which textures the admin console is drawn from, one of <see cref="Looks"/>; anything
        /// else, and a malformed file is given, reads back as the game's own.
        /// </summary>
        internal static string Look
        {
            get => Array.IndexOf (Looks, LookSetting.Value) >= 0 ? LookSetting.Value : Looks[0];
            set => LookSetting.Value = Array.IndexOf (Looks, value) >= 0 ? value : Looks[0];
        }

        /// <summary>
        /// What the admin console's accent is coloured: gold, steel, moss, amber, heather or
        /// silver, kept as written by the player; a null value is kept as gold.
        /// </summary>
        internal static string Accent
        {
            get => AccentSetting.Value;
            // Unlike Font, the name is not checked against a list; only null is replaced.
            set => AccentSetting.Value = value ?? "gold";
        }

        /// <summary>
        /// What the admin console's running text is coloured: parchment, white, grey or
        /// pale_gold, kept as written by the player; a null value is kept as parchment.
        /// </summary>
        internal static string TextColour
        {
            get => TextSetting.Value;
            set => TextSetting.Value = value ?? "parchment";
        }

        /// <summary>
        /// How solid the admin console's panel is, its opacity, 0.7 to 1, so the world can
        /// show through it a little while something is placed.
        /// </summary>
        internal static float Opacity
        {
            // The lower bound shares MinScale's 0.7; the upper is 1.
            get => Mathf.Clamp (OpacitySetting.Value, MinScale, 1f);
            // Snapped to hundredths. For example, 0.987 gives round(98.7) = 99, so 0.99.
            set => OpacitySetting.Value = Mathf.Clamp (Mathf.Round (value * 100f) / 100f, MinScale, 1f);
        }

        /// <summary>
        /// Bind the settings into a player's configuration, getting in the value a player set.
        /// </summary>
        /// <param name="config">The player's configuration.</param>
        internal static void Bind (ConfigFile config)
        {
            if (config == null)
                throw new ArgumentNullException (nameof (config));
            ScaleSetting.Bind (config, "TextSize", "How big the admin console's text is: 1 is the usual size, 0.7 to 2.5.");
            GrowSetting.Bind (config, "TextGrowsWithWindow", "Whether the console's text grows and shrinks as you resize its window.");
            FontSetting.Bind (config, "Font", "The console's font for running text: averia, averia_light or plain.");
            LookSetting.Bind (config, "Look", "rune for the rune-carved look, plain for Unity's own.");
            AccentSetting.Bind (config, "Accent", "The accent colour: gold, steel, moss, amber, heather or silver.");
            TextSetting.Bind (config, "TextColour", "The colour of running text: parchment, white, grey or pale_gold.");
            OpacitySetting.Bind (config, "Opacity", "How solid the console's panel is, 0.7 to 1.");
            WindowSetting.Bind (config, "Window", "Where the console was left: x, y, width and height in screen pixels. Empty for the middle of the screen.");
            RecentSetting.Bind (config, "AdminToolRecent", "The NPCs the ALIVE Admin Tool placed lately, newest first, shown at the top of its chooser.");
            // Bumped once after binding, because the file's values have just replaced the
            // in-memory ones.
            LookVersion++;
        }

        /// <summary>Where the admin console was left, or null when it should open in the middle.</summary>
        internal static Rect? Window ()
        {
            // An empty entry splits into one part and so gives null, which means the middle of the
            // screen.
            string[] parts = (WindowSetting.Value ?? string.Empty).Split (',');
            if (parts.Length != 4)
                return null;
            var v = new float[4];
            for (var i = 0; i < 4; i++)
            {
                // Parsed with the invariant culture, to match SaveWindow; any unreadable part
                // drops the whole rectangle.
                if (!float.TryParse (parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float n))
                    return null;
                v[i] = n;
            }
            return new Rect (v[0], v[1], v[2], v[3]);
        }

        /// <summary>Remember where the admin console is now, writing only when it has moved.</summary>
        internal static void SaveWindow (Rect rect)
        {
            // Each value is truncated to a whole pixel, so 12.7 is written as 12. A value beyond
            // int's range throws OverflowException from the checked cast.
            string text = string.Join (",", new[] { rect.x, rect.y, rect.width, rect.height }.Select (v => checked ((int) v).ToString (CultureInfo.InvariantCulture)));
            // Compared as text, so a window that moved by less than a pixel does not rewrite the
            // file.
            if (!string.Equals (text, WindowSetting.Value, StringComparison.Ordinal))
                WindowSetting.Value = text;
        }

        /// <summary>The NPCs the admin console's placer chose lately and got through, newest first.</summary>
        internal static IReadOnlyList<string> Recent => (RecentSetting.Value ?? string.Empty)
            .Split (Comma, StringSplitOptions.RemoveEmptyEntries)
            .Take (RecentMost).ToList ();

        /// <summary>
        /// Remember that an NPC was just placed, moving it to the front of <see cref="Recent"/>
        /// and writing only when the list has changed.
        /// </summary>
        internal static void UsedRecently (string npcId)
        {
            // A comma would split into two entries on the next read, so such ids, null and empty
            // are ignored.
            if (string.IsNullOrEmpty (npcId) || npcId.Contains ($"{ Comma[0] }"))
                return;
            // The new id goes first and any earlier copy of it is dropped, so an id appears at
            // most once.
            var next = new List<string> { npcId };
            next.AddRange (
                from r in Recent
                where !string.Equals (r, npcId, StringComparison.Ordinal)
                select r);
            // Trimmed to RecentMost; for example, a seventh distinct id pushes the oldest out.
            string value = string.Join ($"{ Comma[0] }", next.Take (RecentMost));
            if (!string.Equals (value, RecentSetting.Value, StringComparison.Ordinal))
                RecentSetting.Value = value;
        }

        /// <summary>Forget where the admin console was left, so it opens in the middle next time.</summary>
        internal static void ForgetWindow ()
        {
            WindowSetting.Value = string.Empty;
        }

        /// <summary>
        /// Put every setting back the way the mod keeps it, for the recovery path when one was
        /// garbled past what might fall back.
        /// </summary>
        internal static void Reset ()
        {
            ScaleSetting.Reset ();
            GrowSetting.Reset ();
            FontSetting.Reset ();
            LookSetting.Reset ();
            AccentSetting.Reset ();
            TextSetting.Reset ();
            OpacitySetting.Reset ();
            // RecentSetting is not part of this reset.
            WindowSetting.Reset ();
        }
    }
}
