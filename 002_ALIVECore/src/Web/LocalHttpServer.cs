using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ALIVE.Core.Abstractions;

namespace ALIVE.Core.Web;

/// <summary>
/// A small HTTP/1.1 server on 127.0.0.1 only. Each connection is served on its own background thread, one
/// request per connection, so the handler never runs on the thread that started the server and may wait on it.
/// </summary>
public sealed class LocalHttpServer : IDisposable
{
    /// <summary>The request line and headers together, 64 KiB.</summary>
    private const int MostHeadBytes = 64 * 1024;
    /// <summary>64 MiB. A longer body is answered 413 unread.</summary>
    private const int MostBodyBytes = 64 * 1024 * 1024;

    private readonly Func<LocalRequest, LocalResponse> _handler;
    private readonly IAliveLog _log;
    private TcpListener? _listener;
    private volatile bool _stopped;

    public LocalHttpServer(Func<LocalRequest, LocalResponse> handler, IAliveLog log)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>The port listened on, 0 before Start.</summary>
    public int Port { get; private set; }

    /// <summary>Listens on 127.0.0.1:port; port 0 lets the system pick a free one. Throws SocketException when the port is taken.</summary>
    public void Start(int port)
    {
        if (_listener != null) throw new InvalidOperationException("The server is already listening.");
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() => Accept(listener)) { IsBackground = true, Name = "ALIVE web " + Port.ToString(CultureInfo.InvariantCulture) }.Start();
    }

    public void Dispose()
    {
        _stopped = true;
        _listener?.Stop();
    }

    private void Accept(TcpListener listener)
    {
        while (!_stopped)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // Stop ends the wait with an exception: that is the normal way out.
                if (!_stopped) _log.Warning("ALIVE web: stopped taking connections: " + ex.Message);
                return;
            }

            new Thread(() => Serve(client)) { IsBackground = true, Name = "ALIVE web request" }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                client.ReceiveTimeout = 30000;
                var request = Read(stream, out var refused);
                var head = request != null && request.Method == "HEAD";
                LocalResponse response;
                if (request == null) response = refused!;
                else
                {
                    try { response = _handler(request) ?? LocalResponse.Text(500, "No answer."); }
                    catch (Exception e)
                    {
                        _log.Failure("ALIVE web: a request failed.", e);
                        response = LocalResponse.Text(500, "Something went wrong; the log says what.");
                    }
                }

                Write(stream, response, head);
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                // The browser went away mid-request; nobody is left to answer.
            }
        }
    }

    /// <summary>One request off the stream, or null with the answer that refuses it.</summary>
    private static LocalRequest? Read(Stream stream, out LocalResponse? refused)
    {
        refused = null;
        var head = new MemoryStream();
        // The head ends at the first empty line; bytes are taken one at a time so none of the body is read here.
        while (!EndsWithBlankLine(head))
        {
            var b = stream.ReadByte();
            if (b < 0) throw new IOException("The connection closed before the request was whole.");
            if (head.Length >= MostHeadBytes) { refused = LocalResponse.Text(431, "The request's headers are too long."); return null; }
            head.WriteByte((byte)b);
        }

        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length != 3 || !first[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
        {
            refused = LocalResponse.Text(400, "That was not an HTTP request.");
            return null;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < lines.Length; i++)
        {
            var colon = lines[i].IndexOf(':');
            if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
        }

        var length = 0L;
        if (headers.TryGetValue("Content-Length", out var said) && !long.TryParse(said, NumberStyles.None, CultureInfo.InvariantCulture, out length))
        {
            refused = LocalResponse.Text(400, "The Content-Length is not a number.");
            return null;
        }

        if (length > MostBodyBytes) { refused = LocalResponse.Text(413, "The request is too large."); return null; }

        var body = new byte[length];
        for (var at = 0; at < body.Length;)
        {
            var got = stream.Read(body, at, body.Length - at);
            if (got <= 0) throw new IOException("The connection closed before the body was whole.");
            at += got;
        }

        // "/api/world?v=3" gives the path "/api/world" and the query v=3.
        var target = first[1];
        var mark = target.IndexOf('?');
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        if (mark >= 0)
        {
            foreach (var pair in target.Substring(mark + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                query[Decode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? string.Empty : Decode(pair.Substring(eq + 1));
            }
        }

        var path = Uri.UnescapeDataString(mark < 0 ? target : target.Substring(0, mark));
        return new LocalRequest(first[0], path, query, headers, Encoding.UTF8.GetString(body));
    }

    private static string Decode(string part) => Uri.UnescapeDataString(part.Replace('+', ' '));

    private static bool EndsWithBlankLine(MemoryStream head)
    {
        var n = head.Length;
        if (n < 4) return false;
        var bytes = head.GetBuffer();
        return bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n';
    }

    /// <summary>Status line, headers and body; a HEAD gets the headers alone. Every answer closes its connection.</summary>
    private static void Write(Stream stream, LocalResponse response, bool head)
    {
        var text = new StringBuilder();
        text.Append("HTTP/1.1 ").Append(response.Status.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(Reason(response.Status)).Append("\r\n");
        text.Append("Content-Type: ").Append(response.ContentType.Length > 0 ? response.ContentType : "application/octet-stream").Append("\r\n");
        text.Append("Content-Length: ").Append(response.Bytes.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        foreach (var header in response.Headers)
        {
            text.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
        }

        text.Append("Connection: close\r\n\r\n");
        var bytes = Encoding.UTF8.GetBytes(text.ToString());
        stream.Write(bytes, 0, bytes.Length);
        if (!head) stream.Write(response.Bytes, 0, response.Bytes.Length);
        stream.Flush();
    }

    private static string Reason(int status) => status switch
    {
        200 => "OK",
        204 => "No Content",
        303 => "See Other",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        409 => "Conflict",
        413 => "Content Too Large",
        416 => "Range Not Satisfiable",
        431 => "Request Header Fields Too Large",
        500 => "Internal Server Error",
        503 => "Service Unavailable",
        _ => "Status",
    };
}
