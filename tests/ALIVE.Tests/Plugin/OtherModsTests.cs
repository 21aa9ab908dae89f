using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server;
using ALIVE.Server.Sessions;
using BepInEx;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ALIVE.Tests.Plugin;

/// <summary>
/// The links to other mods, with the mods' stand-ins (stubs/Mods) loaded beside the plug-in as `ALIVE.Host --with` loads
/// them, each under the one id that its link looks up.
/// </summary>
public class OtherModsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alive-mods").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>The server started in its own process, as the README starts it, with the five mods beside it.</summary>
    [Fact]
    public async Task The_server_finds_each_mod_its_links_look_for_and_mends_the_pick_in_time()
    {
        string bin = AppContext.BaseDirectory;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[]
                 {
                     "exec", "--depsfile", Path.Combine(bin, "ALIVE.Tests.deps.json"), "--runtimeconfig", Path.Combine(bin, "ALIVE.Host.runtimeconfig.json"),
                     Path.Combine(bin, "ALIVE.Host.dll"), "server", "--root", _root, "--plugins", bin, "--port", "0", "--frames", "60",
                     "--with", "RunicProduction,PathOfValheiman,EliteCreaturesReborn,CreatureLevelControl,EpicLoot,Serverbound",
                 })
            start.ArgumentList.Add(arg);
        using var server = Process.Start(start)!;
        var error = server.StandardError.ReadToEndAsync();
        string log = await server.StandardOutput.ReadToEndAsync() + await error;
        await server.WaitForExitAsync();

        Assert.Contains("ALIVE: Path of Valheiman 1.0.0 (API 1.0) is on this server", log);
        Assert.Contains("ALIVE: Elite Creatures Reborn leaves sentries, and ALIVE's creatures that say so, alone on this server.", log);
        Assert.Contains("Creature Level & Loot Control is on this server: creatures carry its values as written", log);
        // Runic Production is a dependency, so it loads before ALIVE, and Serverbound, loaded after, finds the pick mended.
        Assert.Contains("ALIVE: Runic Production's pick effect is the game's again on this server", log);
        Assert.Contains("Serverbound: the server runs the world.", log);
        Assert.DoesNotContain("Serverbound loaded before ALIVE", log);
        Assert.Equal(0, server.ExitCode);
    }

    /// <summary>Path of Valheiman's XP goes to a player whose game reports the mod under the id that the mod carries.</summary>
    [Fact]
    public void Pov_xp_is_paid_to_a_player_whose_game_has_the_mod()
    {
        var wire = new ConcurrentQueue<(bool ToServer, byte[] Frame)>();
        var log = new TestLog();
        using var host = ServerHost.Start(_root, log, SystemClock.Instance);
        var gateway = host.CreateGateway(new Link(wire), new SecurityOptions { SameReleaseOnly = true, HelloTimeoutMs = 15_000 },
            log, SystemClock.Instance, new CryptoRandom());
        host.Pov = new PovFacts { Features = new[] { "grant" } };
        string mod = typeof(Valheiman.PovPlugin).GetCustomAttribute<BepInPlugin>()!.GUID;
        var game = new ClientSession(new ClientIdentity
        {
            Role = ClientRole.Player, ModVersion = "0.61.0", Plugins = new[] { new PluginReport { PluginId = mod, Version = "1.0.0" } }
        }, new Link(wire), log);
        gateway.PeerConnected(1, "Steam_1", Environment.TickCount64);
        game.Start(Environment.TickCount64);
        for (var until = DateTime.UtcNow.AddSeconds(30); game.State != ClientState.Ready && DateTime.UtcNow < until; Thread.Sleep(2))
        {
            game.Tick(Environment.TickCount64);
            while (wire.TryDequeue(out var sent))
            {
                if (!sent.ToServer) game.Receive(sent.Frame, true, Environment.TickCount64);
                else gateway.Receive(new InboundRpc { SocketPeerId = 1, ClaimedSenderId = 1, TargetsServer = true, Channel = game.Channel, Payload = sent.Frame },
                    Environment.TickCount64);
            }
            gateway.Tick(Environment.TickCount64);
        }

        Assert.Equal(ClientState.Ready, game.State);
        Assert.True(host.PovXpTo("Steam_1"));
    }

    /// <summary>The game's connection, in memory, for one game.</summary>
    private sealed class Link(ConcurrentQueue<(bool ToServer, byte[] Frame)> wire) : IClientTransport, IPeerTransport
    {
        public void SendToServer(byte[] frame) => wire.Enqueue((true, frame));

        public void Send(long peer, byte[] frame) => wire.Enqueue((false, frame));

        public void Disconnect(long peer) => throw new InvalidOperationException("The server sent peer " + peer + " away.");
    }
}
