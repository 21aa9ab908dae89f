using System.Text;

namespace ALIVE.Core.Protocol;

/// <summary>
/// Text fitted to a string field's byte ceiling.
/// </summary>
/// <remarks>
/// Clipping must not split a UTF-16 surrogate pair (it would leave U+FFFD behind) and must not
/// cut mid-codepoint, so this removes whole characters.
/// </remarks>
public static class WireText
{
    /// <summary>Byte caps shared by both ends: shop and NPC ids, entry ids and unit names, grant ids, messages.</summary>
    public const int MaxName = 128;
    public const int MaxLabel = 64;
    public const int MaxId = 64;
    public const int MaxText = 256;

    /// <summary>
    /// Returns <paramref name="text"/> unchanged when it fits, otherwise its longest whole-character
    /// prefix within <paramref name="maxBytes"/> UTF-8 bytes. Empty or null is returned as empty.
    /// </summary>
    public static string Clip(string text, int maxBytes)
    {
        if (text == null || text.Length == 0)
        {
            return string.Empty;
        }

        if (Encoding.UTF8.GetByteCount(text) <= maxBytes)
        {
            return text;
        }

        var sb = new StringBuilder();
        var bytes = 0;
        for (var i = 0; i < text.Length; i++)
        {
            // A high surrogate is measured and kept together with the char after it, so a pair is
            // never split; a lone high surrogate at the very end is measured alone.
            var pairHigh = char.IsHighSurrogate(text[i]) && i + 1 < text.Length;
            var charBytes = Encoding.UTF8.GetByteCount(pairHigh
                ? text.ToCharArray(i, 2)
                : text.ToCharArray(i, 1));
            // Example: "aé😀" with maxBytes 4 keeps "a" (1 byte) and "é" (2), then stops because
            // the emoji needs 4 more. A negative maxBytes yields empty.
            if (bytes + charBytes > maxBytes)
            {
                break;
            }

            sb.Append(text, i, pairHigh ? 2 : 1);
            bytes += charBytes;
            if (pairHigh)
            {
                i++;
            }
        }

        return sb.ToString();
    }
}
