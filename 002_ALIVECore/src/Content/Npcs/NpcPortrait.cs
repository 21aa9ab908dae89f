using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Npcs
{
    /// <summary>
    /// A character's look: a body, hair and beard, and per-slot worn items with an optional tint.
    /// Clothing is recolour, never a mesh swap: one template per item name, one bounded tint per slot.
    /// Its canonical JSON form is also the source of its memo key.
    /// </summary>
    public sealed class NpcPortrait
    {
        /// <summary>The seven worn things a look can name, in wardrobe-button order.</summary>
        public static readonly IReadOnlyList<string> Slots = new[]
        {
            "helmet", "chest", "legs", "shoulder", "utility", "right_hand", "left_hand"
        };

        /// <summary>
        /// A key is this prefix plus 16 lowercase hex digits, 27 characters in all. Changing the
        /// prefix changes every key and breaks IsKey.
        /// </summary>
        public const string KeyPrefix = "ALIVE_look_";

        /// <summary>The bound on a parsed look (a network message from a server mod we do not control).</summary>
        public const int MaxLookBytes = 2048;

        /// <summary>
        /// Of truncates longer names, while Parse rejects them.
        /// </summary>
        public const int MaxNameLength = 128;

        private NpcPortrait(int model, string hair, string beard,
            Rgb skin, Rgb hairColor,
            IReadOnlyDictionary<string, string> equipment,
            IReadOnlyDictionary<string, Rgb> colors)
        {
            Model = model;
            Hair = hair;
            Beard = beard;
            Skin = skin;
            HairColor = hairColor;
            Equipment = equipment;
            Colors = colors;
            // Json must be written after every field is set, and Key depends on Json, so this
            // order is fixed.
            Json = Write();
            Key = KeyOf(Json);
        }

        /// <summary>
        /// Of turns any value other than 1 into 0.
        /// </summary>
        public int Model { get; }                     //0 or 1
        public string Hair { get; }
        public string Beard { get; }
        public Rgb Skin { get; }
        public Rgb HairColor { get; }
        public IReadOnlyDictionary<string, string> Equipment { get; }   //slot -> item name
        public IReadOnlyDictionary<string, Rgb> Colors { get; }         //slot -> tint; absent is untinted. White is none.
        public string Json { get; }                                     //the canonical wire form
        public string Key { get; }                                      //the shared memo key

        /// <summary>
        /// A look built FROM a body: item names are not checked against any list, only bounded; colours
        /// are clamped, and slots outside <see cref="Slots"/> are dropped.
        /// </summary>
        public static NpcPortrait Of(int model, string hair, string beard, Rgb skin, Rgb hairColor,
            IReadOnlyDictionary<string, string> equipment, IReadOnlyDictionary<string, Rgb> colors)
        {
            Dictionary<string, string> gear = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, Rgb> tint = new Dictionary<string, Rgb>(StringComparer.Ordinal);
            // Looping over Slots, not over the input, is what drops unknown slots and fixes the
            // order.
            foreach (string slot in Slots)
            {
                // A null or empty item name means the slot is unworn. A tint is kept only for a
                // worn slot.
                if (equipment != null && equipment.TryGetValue(slot, out string item) && !string.IsNullOrEmpty(item))
                {
                    gear[slot] = Name(item);
                    // White tints are dropped, so a white tint and no tint give the same Json and
                    // Key.
                    if (colors != null && colors.TryGetValue(slot, out Rgb c) && c != null && !IsWhite(c))
                        tint[slot] = Clamp(c);
                }
            }

            // Null hair or beard becomes an empty string, and a null colour becomes white.
            return new NpcPortrait(model == 1 ? 1 : 0, Name(hair), Name(beard),
                Clamp(skin ?? Rgb.White), Clamp(hairColor ?? Rgb.White), gear, tint);
        }

        public static bool IsKey(string? key)
        {
            // Only lowercase hex is accepted, which matches the "x2" format KeyOf writes.
            if (key == null || key.Length != KeyPrefix.Length + 16 || !key.StartsWith(KeyPrefix, StringComparison.Ordinal))
                return false;
            for (int i = KeyPrefix.Length; i < key.Length; i++)
            {
                char c = key[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A parsed look, or null: a network message we do not trust gets no wardrobe, just the body
        /// (decision 12). Strict on purpose: an unknown slot or a non-three-number tint is rejected.
        /// </summary>
        public static NpcPortrait? Parse(string? json)
        {
            // The limit counts UTF-8 bytes, not characters, and is checked before any parsing.
            // Empty input gets no look.
            if (string.IsNullOrEmpty(json) || Encoding.UTF8.GetByteCount(json) > MaxLookBytes)
                return null;

            JObject root;
            // Malformed text or a root that is not an object throws a JsonException subtype here
            // and yields null.
            try { root = JObject.Parse(json); }
            catch (JsonException) { return null; }

            // The model must be a JSON integer. 1.0 and "1" are both rejected.
            if (!(root["model"] is JValue model) || model.Type != JTokenType.Integer)
                return null;
            long m = (long)model;
            if (m != 0 && m != 1)
                return null;

            string? hair = NameOf(root["hair"]);
            string? beard = NameOf(root["beard"]);
            Rgb? skin = ColourOf(root["skin"]);
            Rgb? hairColor = ColourOf(root["hair_color"]);
            // All four body fields are required. An empty hair or beard string is still accepted.
            if (hair == null || beard == null || skin == null || hairColor == null)
                return null;

            Dictionary<string, string> gear = new Dictionary<string, string>(StringComparer.Ordinal);
            // Gear may be absent, but if present it must be an object. One unknown slot or empty
            // item name rejects the whole look.
            if (root["gear"] is JObject gearObj)
            {
                foreach (JProperty p in gearObj.Properties())
                {
                    string? item = NameOf(p.Value);
                    if (!Slots.Contains(p.Name, StringComparer.Ordinal) || string.IsNullOrEmpty(item))
                        return null;
                    gear[p.Name] = item!;
                }
            }
            else if (root["gear"] != null)
            {
                return null;
            }

            // Tints are checked against gear, so gear has to be parsed first. A tint for an unworn
            // slot rejects the look.
            Dictionary<string, Rgb> tint = new Dictionary<string, Rgb>(StringComparer.Ordinal);
            if (root["tint"] is JObject tintObj)
            {
                foreach (JProperty p in tintObj.Properties())
                {
                    Rgb? c = ColourOf(p.Value);
                    if (!gear.ContainsKey(p.Name) || c == null)
                        return null;
                    tint[p.Name] = c;
                }
            }
            else if (root["tint"] != null)
            {
                return null;
            }

            // Going through Of rounds colours to thousandths and drops white tints, so Json can
            // differ from the input text.
            return Of((int)m, hair!, beard!, skin!, hairColor!, gear, tint);
        }

        /// <summary>Content-addressed: the same look is one memo entry.</summary>
        public static string KeyOf(string json)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // A null string hashes like an empty one. Only the first 8 of the 32 hash bytes
                // are kept.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(json ?? string.Empty));
                StringBuilder sb = new StringBuilder(KeyPrefix, KeyPrefix.Length + 16);
                // Each byte becomes two lowercase hex digits, e.g. 10 gives "0a", so 8 bytes give
                // 16 characters.
                for (int i = 0; i < 8; i++)
                    sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        //The canonical form: fixed key order, worn slots in Slots order, no whitespace.
        private string Write()
        {
            JObject root = new JObject
            {
                ["model"] = Model,
                ["hair"] = Hair,
                ["beard"] = Beard,
                ["skin"] = Colour(Skin),
                ["hair_color"] = Colour(HairColor)
            };

            // Empty gear or tint is left out entirely rather than written as {}. Parse accepts
            // either form.
            if (Equipment.Count > 0)
            {
                JObject gear = new JObject();
                foreach (string slot in Slots)
                {
                    if (Equipment.TryGetValue(slot, out string item))
                        gear[slot] = item;
                }
                root["gear"] = gear;
            }

            if (Colors.Count > 0)
            {
                JObject tint = new JObject();
                foreach (string slot in Slots)
                {
                    if (Colors.TryGetValue(slot, out Rgb c))
                        tint[slot] = Colour(c);
                }
                root["tint"] = tint;
            }

            // Formatting.None gives no whitespace, so equal looks hash to the same key.
            return root.ToString(Formatting.None);
        }

        private static JArray Colour(Rgb c) => new JArray(Thousandths(c.R), Thousandths(c.G), Thousandths(c.B));

        //Three decimals, so no JSON float artefact ever reaches the hash or the wire.
        private static double Thousandths(double v) =>
            Math.Floor(Math.Max(0.0, Math.Min(1.0, v)) * 1000.0 + 0.5) / 1000.0;

        private static Rgb Clamp(Rgb c) => new Rgb(Thousandths(c.R), Thousandths(c.G), Thousandths(c.B));

        /// <summary>
        /// Tested on the raw value before clamping, so 0.9995 on every channel counts as white.
        /// </summary>
        private static bool IsWhite(Rgb c) => c.R >= 0.999 && c.G >= 0.999 && c.B >= 0.999;

        private static string Name(string item) => string.IsNullOrEmpty(item) ? string.Empty
            : item.Length <= MaxNameLength ? item : item.Substring(0, MaxNameLength);

        //A string, bounded, with no control characters; anything else is a rejected look, not a crash.
        private static string? NameOf(JToken? t)
        {
            if (!(t is JValue v) || v.Type != JTokenType.String)
                return null;
            string s = (string?)v ?? string.Empty;
            // An empty string passes here. Callers that need a name must check for it.
            return s.Length <= MaxNameLength && !s.Any(char.IsControl) ? s : null;
        }

        private static Rgb? ColourOf(JToken? t)
        {
            if (!(t is JArray a) || a.Count != 3 || a.Any(x => x.Type != JTokenType.Float && x.Type != JTokenType.Integer))
                return null;
            double r = (double)a[0], g = (double)a[1], b = (double)a[2];
            // Out-of-range values are rejected, not clamped as Of does. Infinities fail the range
            // test. Integers 0 and 1 are accepted as numbers.
            if (new[] { r, g, b }.Any(x => double.IsNaN(x) || x < 0.0 || x > 1.0))
                return null;
            return new Rgb(r, g, b);
        }
    }
}
