using System.Text;

namespace ALIVE.Core.Web;

/// <summary>One answer from the local page: a status, its content type, the body and any more headers.</summary>
public sealed class LocalResponse
{
    /// <summary>A null content type or body becomes empty. The body array is kept as passed, not copied.</summary>
    public LocalResponse(int status, string contentType, byte[] bytes)
    {
        Status = status;
        ContentType = contentType ?? string.Empty;
        Bytes = bytes ?? Array.Empty<byte>();
    }

    public int Status { get; }
    public string ContentType { get; }
    public byte[] Bytes { get; }

    /// <summary>Headers sent besides Content-Type and Content-Length, such as Cache-Control.</summary>
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static LocalResponse Html(int status, string html) => Of(status, "text/html; charset=utf-8", html);

    public static LocalResponse Json(int status, string json) => Of(status, "application/json; charset=utf-8", json ?? "{}");

    public static LocalResponse Text(int status, string text) => Of(status, "text/plain; charset=utf-8", text);

    private static LocalResponse Of(int status, string contentType, string text) =>
        new(status, contentType, Encoding.UTF8.GetBytes(text ?? string.Empty));
}
