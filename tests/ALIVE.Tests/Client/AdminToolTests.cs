using System.Diagnostics;
using System.Text.RegularExpressions;
using ALIVE.Tests.Plugin;
using Xunit;

namespace ALIVE.Tests.Client;

/// <summary>
/// The Admin Tool as an admin uses it: the admin's game, started through the stand-in host as `ALIVE.Host admin`
/// starts it, joins the plug-in's server and plays a script: the tool from the console, the secondary button for the
/// chooser, an NPC chosen, the primary button where the camera aims, then the NPC picked up and put down elsewhere.
/// </summary>
[Collection("server plug-in")]
public class AdminToolTests(ServerPluginFixture plugin) : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alive-tool").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public async Task The_tool_places_an_NPC_where_the_admin_aims_and_moves_them_and_the_game_does_not_swing_it()
    {
        File.WriteAllText(Path.Combine(plugin.Root, "adminlist.txt"), "Steam_2\n");
        // The server's world listens a moment after its plug-in is ready.
        var listening = new Regex(@"listening on 127\.0\.0\.1:(\d+)");
        for (var until = DateTime.UtcNow.AddSeconds(30); !listening.IsMatch(plugin.Log) && DateTime.UtcNow < until;) await Task.Delay(50);
        string port = listening.Match(plugin.Log).Groups[1].Value;
        string script = Path.Combine(_root, "tool.txt");
        File.WriteAllLines(script, new[]
        {
            "wait 2", "key F6", "wait 1", "click NPCs", "click Get the Admin Tool", "key F6", "equip ALIVE_NpcHammer",
            "goto 10 10", "aim 10 16", "secondary", "click Hilda", "attack", "wait 2", "screen",
            "attack", "aim 14 14", "attack", "wait 2", "screen", "quit",
        });
        var admin = Process.Start(new ProcessStartInfo("dotnet", new[]
        {
            Path.Combine(AppContext.BaseDirectory, "ALIVE.Host.dll"), "admin", "--root", _root, "--plugins", AppContext.BaseDirectory,
            "--connect", "127.0.0.1:" + port, "--id", "Steam_2", "--name", "Ann", "--script", script, "--frames", "1800",
        }) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var failed = admin.StandardError.ReadToEndAsync();
        string said = admin.StandardOutput.ReadToEnd();
        admin.WaitForExit();

        Assert.DoesNotContain("could not be done", await failed);
        Assert.Contains("[Screen] label: Placed Hilda.", said);
        Assert.Contains("[Screen] label: Moved Hilda.", said);
        Assert.DoesNotContain("the game attacks", said);
        Assert.Matches(@"Steam_2 placed alive:npc/hilda \(#(\d+)\) at 10, \d+, 16 with the placing tool", plugin.Log);
        Assert.Matches(@"Steam_2 moved alive:npc/hilda \(#\d+\) from 10, \d+, 16 to 14, \d+, 14", plugin.Log);
    }
}
