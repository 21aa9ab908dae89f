using System;
using System.Collections.Concurrent;
using System.Linq;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Runtime;

// A seat's live PoV build, in memory and by handle. It is the seam the engine module reads: the client
// watches the build window and reports on the change. Nothing is stored, because the build is the
// player's present shape and the next report supersedes it.
public sealed class PovBuilds
{
    public const int PerMinute = 12;

    private readonly ConcurrentDictionary<string, PovBuild> _builds =
        new ConcurrentDictionary<string, PovBuild>(StringComparer.Ordinal);

    // Whether the server carries PoV content at all. When it is not set or says no, no build is
    // answered for anyone.
    public Func<bool> ServerHasPov { get; set; }

    public PovBuild Of(string platformId)
    {
        // A build is kept even while the server has no PoV content. It is only withheld here, when
        // ServerHasPov is unset or returns false.
        if (string.IsNullOrEmpty(platformId) || ServerHasPov?.Invoke() != true)
        {
            return null;
        }
        return _builds.TryGetValue(platformId, out var build) ? build : null;
    }

    public void Report(string platformId, PovBuildReport report)
    {
        if (string.IsNullOrEmpty(platformId) || report == null)
        {
            return;
        }
        // A report saying there is no PoV clears the seat's entry rather than storing an empty
        // build.
        if (!report.HasPov)
        {
            _builds.TryRemove(platformId, out _);
            return;
        }
        // Nodes that are not ids are skipped and at most 512 are kept. A path that is not an id
        // becomes empty, and the ascendancy is clipped to 64 characters.
        var nodes = report.Nodes.Where(PovTerms.IsId).Take(512);
        var path = PovTerms.IsId(report.Path) ? report.Path : string.Empty;
        var ascendancy = WireText.Clip(report.Ascendancy, 64);
        // The whole entry is replaced, so the last report wins.
        _builds[platformId] = new PovBuild((int)report.Level, path, ascendancy, nodes);
    }

    public void Forget(string platformId)
    {
        if (!string.IsNullOrEmpty(platformId))
        {
            _builds.TryRemove(platformId, out _);
        }
    }

    // No floor: any client may report its build.
    public void Register(SessionGateway gateway)
    {
        if (gateway == null)
        {
            throw new ArgumentNullException(nameof(gateway));
        }
        gateway.Register(MessageTypes.PovBuild, null, PerMinute, "pov.build", ctx =>
        {
            Report(ctx.PlatformId, ctx.Parse(PovBuildReport.Read));
            return null; // no reply: the report is the answer, and the next one supersedes it
        });
    }
}
