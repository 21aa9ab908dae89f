namespace ALIVE.Core.Protocol.Messages;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The client's roles, as they travel.</summary>
public static class ClientRoles
{
    /// <summary>
    /// The stored byte as a role; false for a value this protocol does not define.
    /// </summary>
    public static bool TryParse(byte value, out ClientRole role)
    {
        // Only Player and Admin are defined. Any other byte returns false.
        switch (value)
        {
            case (byte)ClientRole.Player:
                role = ClientRole.Player;
                return true;
            case (byte)ClientRole.Admin:
                role = ClientRole.Admin;
                return true;
            default:
                // An out parameter must be assigned, so Player is set as the fallback. A caller
                // must check the return value before trusting the role.
                role = ClientRole.Player;
                return false;
        }
    }
}

/// <summary>One loaded plugin a client reports in its hello.</summary>
public sealed class PluginReport
{
    public string PluginId { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    /// <summary>The hash of the plugin's file: 32 bytes.</summary>
    public ByteString FileHash { get; init; } = ByteString.Zeros(32);
}

/// <summary>
/// Message 1: the client's hello: its identities, its loaded plugins, and the
/// content manifest it installed.
/// </summary>
public sealed class Hello : IWireMessage
{
    /// <summary>
    /// The handshake runs Hello (1), Challenge (2), then Attest (3).
    /// </summary>
    public ushort MessageType => 1;

    public ushort ProtoVersion { get; init; }

    /// <summary>The requested client role: 1 player, 2 admin.</summary>
    public byte Role { get; init; }

    /// <summary>The client mod's version string; empty when unknown.</summary>
    public string ModVersion { get; init; } = string.Empty;

    /// <summary>The game version; empty when unknown.</summary>
    public string GameVersion { get; init; } = string.Empty;

    /// <summary>The game's own build id; empty when unknown.</summary>
    public string BuildId { get; init; } = string.Empty;

    /// <summary>16 wire bytes.</summary>
    public ByteString ClientNonce { get; init; } = ByteString.Zeros(16);

    public IReadOnlyList<PluginReport> Plugins { get; init; } = Array.Empty<PluginReport>();

    /// <summary>The hash of the content manifest: 32 bytes.</summary>
    public ByteString ContentManifestHash { get; init; } = ByteString.Zeros(32);

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteU16(ProtoVersion);
        // Role travels raw and Read does not check it. ClientRoles.TryParse is where an undefined
        // byte is caught.
        writer.WriteU8(Role);
        writer.WriteString(ModVersion, 32);
        writer.WriteString(GameVersion, 32);
        writer.WriteString(BuildId, 40);
        // Fixed-width fields carry no length prefix: the nonce is always 16 bytes, each hash 32.
        writer.WriteFixed(ClientNonce, 16);
        // Up to 256 plugins. Each is written inline as id (128), version (32) and a 32-byte file
        // hash, and Read mirrors that layout.
        writer.WriteCount(Plugins.Count, 256);
        foreach (var plugin in Plugins)
        {
            writer.WriteString(plugin.PluginId, 128);
            writer.WriteString(plugin.Version, 32);
            writer.WriteFixed(plugin.FileHash, 32);
        }
        writer.WriteFixed(ContentManifestHash, 32);
    }

    public static Hello Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        var protoVersion = r.ReadU16();
        var role = r.ReadU8();
        var modVersion = r.ReadString(32);
        var gameVersion = r.ReadString(32);
        var buildId = r.ReadString(40);
        var nonce = r.ReadFixed(16);
        var count = r.ReadCount(256);
        // The array is sized from a count already bounded at 256.
        var plugins = new PluginReport[count];
        for (var i = 0; i < count; i++)
        {
            plugins[i] = new PluginReport
            {
                PluginId = r.ReadString(128),
                Version = r.ReadString(32),
                FileHash = r.ReadFixed(32),
            };
        }
        // The manifest hash comes after every plugin, so all plugins must be read first.
        var manifestHash = r.ReadFixed(32);
        return new Hello
        {
            ProtoVersion = protoVersion,
            Role = role,
            ModVersion = modVersion,
            GameVersion = gameVersion,
            BuildId = buildId,
            ClientNonce = nonce,
            Plugins = plugins,
            ContentManifestHash = manifestHash,
        };
    }
}

/// <summary>
/// Message 2: the server's challenge: a fresh session id and nonce, the assemblies to
/// answer for, and the challenge spec the response must use.
/// </summary>
public sealed class Challenge : IWireMessage
{
    public ushort MessageType => 2;

    public ulong SessionId { get; init; }

    /// <summary>16 wire bytes.</summary>
    public ByteString ServerNonce { get; init; } = ByteString.Zeros(16);

    /// <summary>
    /// Written with bounds 16 and 64, the same count and name bounds Attest uses for its responses.
    /// </summary>
    public IReadOnlyList<string> Assemblies { get; init; } = Array.Empty<string>();

    public byte ChallengeSpec { get; init; }

    /// <summary>
    /// Unsigned milliseconds, unlike the signed timestamps on mail rows.
    /// </summary>
    public ulong ServerUnixMs { get; init; }

    public ushort ProtoVersion { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteU64(SessionId);
        writer.WriteFixed(ServerNonce, 16);
        // ChallengeSpec goes out before the assembly list even though it is declared after it. The
        // order of writes, not of declarations, is the wire layout.
        writer.WriteU8(ChallengeSpec);
        WireMessage.WriteStrings(writer, Assemblies, 16, 64);
        writer.WriteU64(ServerUnixMs);
        writer.WriteU16(ProtoVersion);
    }

    public static Challenge Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        var sessionId = r.ReadU64();
        var serverNonce = r.ReadFixed(16);
        var spec = r.ReadU8();
        // Must use the same 16 and 64 as Write.
        var assemblies = WireMessage.ReadStrings(r, 16, 64);
        var serverUnixMs = r.ReadU64();
        var protoVersion = r.ReadU16();
        return new Challenge
        {
            SessionId = sessionId,
            ServerNonce = serverNonce,
            ChallengeSpec = spec,
            Assemblies = assemblies,
            ServerUnixMs = serverUnixMs,
            ProtoVersion = protoVersion,
        };
    }
}

/// <summary>One assembly's challenge output.</summary>
public sealed class AssemblyHash
{
    public string Assembly { get; init; } = string.Empty;

    /// <summary>32 bytes.</summary>
    public ByteString Hash { get; init; } = ByteString.Zeros(32);
}

/// <summary>
/// Message 3: the client's response: one hash per assembly, the combined hash,
/// and the hash of the client's plugin set.
/// </summary>
public sealed class Attest : IWireMessage
{
    public ushort MessageType => 3;

    public ulong SessionId { get; init; }

    public IReadOnlyList<AssemblyHash> Responses { get; init; } = Array.Empty<AssemblyHash>();

    /// <summary>32 bytes.</summary>
    public ByteString Combined { get; init; } = ByteString.Zeros(32);

    /// <summary>32 bytes.</summary>
    public ByteString PluginSetHash { get; init; } = ByteString.Zeros(32);

    public ulong ClientUnixMs { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteU64(SessionId);
        // At most 16 responses, matching the 16-name bound on Challenge's assembly list.
        writer.WriteCount(Responses.Count, 16);
        foreach (var response in Responses)
        {
            // Each response is a name bounded at 64 followed by a 32-byte hash, written inline and
            // mirrored by Read.
            writer.WriteString(response.Assembly, 64);
            writer.WriteFixed(response.Hash, 32);
        }
        writer.WriteFixed(Combined, 32);
        writer.WriteFixed(PluginSetHash, 32);
        writer.WriteU64(ClientUnixMs);
    }

    public static Attest Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        var sessionId = r.ReadU64();
        var count = r.ReadCount(16);
        var responses = new AssemblyHash[count];
        for (var i = 0; i < count; i++)
        {
            responses[i] = new AssemblyHash
            {
                Assembly = r.ReadString(64),
                Hash = r.ReadFixed(32),
            };
        }
        // The combined and plugin-set hashes follow every response, then the client time.
        var combined = r.ReadFixed(32);
        var pluginSetHash = r.ReadFixed(32);
        var clientUnixMs = r.ReadU64();
        return new Attest
        {
            SessionId = sessionId,
            Responses = responses,
            Combined = combined,
            PluginSetHash = pluginSetHash,
            ClientUnixMs = clientUnixMs,
        };
    }
}
