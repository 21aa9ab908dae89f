/*
 * Builds HTTP-style answers from a status, content type, body and cache header, turning null
 * inputs into empty values. The JSON helpers encode text as UTF-8, and Quote escapes a string into
 * a JSON string literal, which Offline uses for its 503 body.
 */
using System.Text;
using System.Globalization;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// One immutable answer to one request: a status, its content type, the body and a cache header.
    /// </summary>
    public sealed class BridgeAnswer
    {
        public BridgeAnswer(int status, string contentType, byte[] body, string cacheControl = "")
        {
            Status = status;
            ContentType = contentType ?? string.Empty;
            Body = body ?? System.Array.Empty<byte>();
            CacheControl = cacheControl ?? string.Empty;
        }

        public int Status { get; }
        public string ContentType { get; }
        public byte[] Body { get; }
        public string CacheControl { get; }

        public static BridgeAnswer Offline(string why) =>
            Json(503, "{\"error\":" + Quote(why) + ",\"bridge\":\"offline\"}");

        public static BridgeAnswer Json(int status, string json)
        {
            // A null json becomes the empty object "{}", and the cache header is left empty.
            return new BridgeAnswer(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json ?? "{}"));
        }

        public static string Quote(string text)
        {
            var builder = new StringBuilder("\"");
            var value = text ?? string.Empty;
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (ch < 0x20) { builder.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture)); }
                        else { builder.Append(ch); }
                        break;
                }
            }
            // The closing quote pairs with the one the builder started with, so null text yields
            // "".
            return builder.Append('"').ToString();
        }
    }
}
