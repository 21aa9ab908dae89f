/*
 * Builds the pointer path to a node by walking parent links up to the root. Child extends a path
 * by one escaped name.
 */
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Json
{
    /// <summary>The JSON Pointer (RFC 6901) of a token in a Json.NET tree.</summary>
    internal static class JsonPointer
    {
        internal static string For(JToken token)
        {
            var parts = new Stack<string>();
            // A JProperty adds its name and an array item adds its index. For "x" in
            // {"items":[{"name":"x"}]} this gives /items/0/name, and the root gives the empty
            // string.
            for (JToken t = token; t != null && t.Parent != null; t = t.Parent)
            {
                var property = t as JProperty;
                if (property != null)
                {
                    parts.Push(Escape(property.Name));
                    continue;
                }
                if (t.Parent is JArray array)
                {
                    parts.Push(array.IndexOf(t).ToString(CultureInfo.InvariantCulture));
                }
            }
            return parts.Count == 0 ? string.Empty : "/" + string.Join("/", parts);
        }

        /// <summary>Extend a pointer with one property name, escaped.</summary>
        internal static string Child(string parent, string name)
        {
            return parent + "/" + Escape(name);
        }

        private static string Escape(string s)
        {
            // ~ must be escaped first; the other order would turn / into ~1 and then into ~01.
            return s.Replace("~", "~0").Replace("/", "~1");
        }
    }
}
