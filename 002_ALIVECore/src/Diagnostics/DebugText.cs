using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Diagnostics
{
    /// <summary>Turns protocol messages into short text for the debugging log, and tells which
    /// part of the log a message type belongs to, by the words in the type's name.</summary>
    public static class DebugText
    {
        /// <summary>The words are cut off at something a log line can hold.</summary>
        public const int TextMost = 160;
        /// <summary>A group of items is told, not printed out whole.</summary>
        public const int ListMost = 6;

        /// <summary>Which part a message type is named for.</summary>
        public static DebugArea AreaOf(ushort type)
        {
            string name = MessageTypes.NameOf(type);
            // The first test that matches wins, so a name holding both "Npc" and "Quest" lands in
            // Npcs; reordering these lines moves such names.
            if (Has(name, "Creature") || Has(name, "Spawner") || Has(name, "Altar")) return DebugArea.Creatures;
            if (Has(name, "Npc") || Has(name, "Dialogue")) return DebugArea.Npcs;
            if (Has(name, "Quest") || Has(name, "Grant") || Has(name, "Mail") || Has(name, "Story")
                || Has(name, "PlayerFlags") || Has(name, "PlayerState") || Has(name, "PlayerGive")
                || Has(name, "Pickups") || Has(name, "TestKills")) return DebugArea.Quests;
            if (Has(name, "Protect") || Has(name, "Objects") || Has(name, "Lock")) return DebugArea.Places;
            if (Has(name, "Shop") || Has(name, "Bank") || Has(name, "Payment") || Has(name, "Ledger")) return DebugArea.Shops;
            if (Has(name, "Content") || Has(name, "Picture") || Has(name, "Portrait")) return DebugArea.Publishing;
            return DebugArea.Messages;
        }

        /// <summary>Which part a message type's words are written under — its own, or the
        /// Messages part's when its own is off and that one is on. Nothing, when the log is off,
        /// when neither part is on, or for message types 6 and 7.</summary>
        public static DebugArea Traffic(DebugLog log, ushort type)
        {
            // Types 6 and 7 are never written, whatever areas are on.
            if (log == null || !log.IsOn || type == 6 || type == 7) return DebugArea.None;
            DebugArea area = AreaOf(type);
            if (log.On(area)) return area;
            return log.On(DebugArea.Messages) ? DebugArea.Messages : DebugArea.None;
        }

        /// <summary>A message dressed up for the log: "{ … }".</summary>
        public static string Of(object message)
        {
            StringBuilder sb = new StringBuilder();
            Append(sb, message, 0);
            return sb.ToString();
        }

        private static bool Has(string name, string part)
        {
            return name.IndexOf(part, StringComparison.Ordinal) >= 0;
        }

        private static void Append(StringBuilder sb, object value, int depth)
        {
            if (value == null) { sb.Append("null"); return; }
            // A 200-character string shows its first 160 characters, then "…".
            if (value is string text) { sb.Append('"').Append(text.Length > TextMost ? text.Substring(0, TextMost) + "…" : text).Append('"'); return; }
            if (value is bool flag) { sb.Append(flag ? "true" : "false"); return; }
            if (value is ByteString bytes) { sb.Append('<').Append(bytes.Length.ToString(CultureInfo.InvariantCulture)).Append(" bytes>"); return; }
            if (value is byte[] raw) { sb.Append('<').Append(raw.Length.ToString(CultureInfo.InvariantCulture)).Append(" bytes>"); return; }
            // Enums are tested before IFormattable because every enum is also IFormattable and
            // would otherwise lose its name.
            if (value is Enum named) { sb.Append(named.ToString()); return; }
            if (value is Version version) { sb.Append(version.ToString()); return; }
            // Invariant culture, so 1.5 never prints as "1,5" on a machine with another culture.
            if (value is IFormattable number) { sb.Append(number.ToString(null, CultureInfo.InvariantCulture)); return; }
            Type type = value.GetType();
            // A value tuple holds its items as public fields, not properties, so the property walk
            // below would print it as "{}".
            if (type.IsGenericType && type.FullName != null && type.FullName.StartsWith("System.ValueTuple", StringComparison.Ordinal))
            {
                sb.Append('(');
                FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    Append(sb, fields[i].GetValue(value), depth + 1);
                }
                sb.Append(')');
                return;
            }
            if (value is IEnumerable list)
            {
                System.Collections.Generic.List<object> items = new System.Collections.Generic.List<object>();
                // Every item is walked, even past ListMost, so the full count can be told.
                foreach (object item in list) items.Add(item);
                sb.Append('[');
                // Past the second level a list is only counted, e.g. "[12 items]".
                if (depth >= 2) { sb.Append(items.Count.ToString(CultureInfo.InvariantCulture)).Append(" items]"); return; }
                for (int i = 0; i < items.Count && i < ListMost; i++)
                {
                    if (i > 0) sb.Append(", ");
                    Append(sb, items[i], depth + 1);
                }
                // Ten items print the first six, then ", … 10 in all".
                if (items.Count > ListMost) sb.Append(", … ").Append(items.Count.ToString(CultureInfo.InvariantCulture)).Append(" in all");
                sb.Append(']');
                return;
            }
            // Together with the list rule above, this bounds the depth, so objects that point back
            // at each other still end.
            if (depth >= 3) { sb.Append(type.Name); return; }
            sb.Append("{ ");
            bool empty = true;
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers need arguments and cannot be read here.
                if (property.GetIndexParameters().Length > 0) continue;
                if (property.Name == "MessageType") continue;
                object item;
                // A getter that throws only loses its own field, not the whole line.
                try { item = property.GetValue(value); }
                catch (TargetInvocationException) { continue; }
                // Null and empty strings are left out; an object with nothing else prints "{}".
                if (item == null || item is string words && words.Length == 0) continue;
                if (!empty) sb.Append(", ");
                empty = false;
                sb.Append(property.Name).Append('=');
                Append(sb, item, depth + 1);
            }
            sb.Append(empty ? "}" : " }");
        }
    }
}
