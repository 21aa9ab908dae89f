using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ALIVE.Tests.Plugin;

/// <summary>
/// The server plug-in, started once through the stand-in host's own start (as `ALIVE.Host server` does), with the
/// example pack and the web editor on; its frames run on their own thread until the tests are done.
/// </summary>
public sealed class ServerPluginFixture : IDisposable
{
    private readonly StringWriter _console = new();
    private readonly TextWriter _out = System.Console.Out;
    private readonly TextWriter _error = System.Console.Error;
    private readonly Thread _frames;
    private int _exit = -1;

    public ServerPluginFixture()
    {
        Root = Directory.CreateTempSubdirectory("alive-plugin").FullName;
        Data = Path.Combine(Root, "BepInEx", "config", "ALIVE");
        TestLog.CopyExamplePack(Path.Combine(Data, "content"));
        WebPort = FreePort();
        File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "com.calronex.alive.server.cfg"),
            "[WebEditor]\nEnabled = true\nPort = " + WebPort + "\n");

        var shared = TextWriter.Synchronized(_console);
        System.Console.SetOut(shared);
        System.Console.SetError(shared);
        _frames = new Thread(() => _exit = ALIVE.Stubs.Host.Program.Main(new[]
            { "server", "--root", Root, "--plugins", AppContext.BaseDirectory, "--port", "0" })) { IsBackground = true };
        _frames.Start();
        var until = DateTime.UtcNow.AddSeconds(60);
        while (!Log.Contains("ALIVE ready:") && !Log.Contains("NOT ready") && _frames.IsAlive && DateTime.UtcNow < until)
        {
            Thread.Sleep(50);
        }
        var link = File.Exists(Path.Combine(Data, "web", "open-editor.html")) ? File.ReadAllText(Path.Combine(Data, "web", "open-editor.html")) : "";
        Key = Regex.Match(link, "key=([0-9a-f]{64})").Groups[1].Value;
    }

    public string Root { get; }

    /// <summary>The server's own folder, as the plug-in lays it out under the loader's config folder.</summary>
    public string Data { get; }

    public int WebPort { get; }

    /// <summary>The key the editor's link file hands a browser.</summary>
    public string Key { get; }

    public string Log => _console.ToString();

    public void Dispose()
    {
        UnityEngine.Application.Quit();
        _frames.Join(TimeSpan.FromSeconds(30));
        System.Console.SetOut(_out);
        System.Console.SetError(_error);
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
