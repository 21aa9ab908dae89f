using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core;
using ALIVE.Core.Content.Packs;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Server.Sessions
{
    /// <summary>
    /// What the server does about the plugins a client reports, stated per plugin. A rule may hold a
    /// range of versions, so one build can be let through while another is flagged or denied.
    /// </summary>
    public sealed class PluginRule
    {
        /// <summary>
        /// Matching is ordinal and case-sensitive. The empty default matches only a plugin
        /// reporting an empty id.
        /// </summary>
        public string PluginId { get; init; } = string.Empty;

        /// <summary>Null admits any version.</summary>
        public VersionRange Versions { get; init; }
        public PluginAction Action { get; init; } = PluginAction.Flag;

        internal bool Matches(PluginReport plugin)
        {
            if (!string.Equals(PluginId, plugin.PluginId, StringComparison.Ordinal)) return false;
            if (Versions == null) return true;
            // A version that does not parse never satisfies a range. The plugin then falls through
            // to later rules or to unlisted handling.
            return SemVer.TryParse(plugin.Version, out var version) && Versions.IsSatisfiedBy(version);
        }
    }

    public sealed class PluginFinding
    {
        internal PluginFinding(PluginReport plugin, PluginAction action)
        {
            Plugin = plugin;
            Action = action;
        }

        public PluginReport Plugin { get; }
        public PluginAction Action { get; }
    }

    public sealed class PluginPolicy
    {
        public PluginPolicyMode Mode { get; init; } = PluginPolicyMode.Audit;
        public IReadOnlyList<PluginRule> Rules { get; init; } = Array.Empty<PluginRule>();
        public PluginAction UnlistedAction { get; init; } = PluginAction.Flag;

        /// <summary>
        /// The plugins a session trips over, as the action each calls for. Off reviews nothing;
        /// Audit reports listed plugins but never denies a session; Allowlist holds every unlisted one to UnlistedAction.
        /// ALIVE itself is trusted and never reviewed.
        /// </summary>
        public IReadOnlyList<PluginFinding> Evaluate(IReadOnlyList<PluginReport> plugins)
        {
            // A null entry in the list throws when its id is read.
            if (plugins == null) throw new ArgumentNullException(nameof(plugins));
            var findings = new List<PluginFinding>();
            // Off returns an empty list, never null.
            if (Mode == PluginPolicyMode.Off) return findings;

            // ALIVE's own ids are dropped before rules are consulted, so no rule can flag or deny
            // them.
            foreach (var plugin in plugins.Where(p => !IsAlive(p.PluginId)))
            {
                // The first matching rule wins, so a narrower range must come before a broader one
                // for the same plugin.
                var rule = Rules.FirstOrDefault(r => r.Matches(plugin));
                PluginAction action;
                // Unlisted plugins take UnlistedAction only in Allowlist. In any other mode they
                // are skipped.
                if (rule != null) action = rule.Action;
                else if (Mode == PluginPolicyMode.Allowlist) action = UnlistedAction;
                else continue;

                // The downgrade happens after the action is chosen, so Audit never yields a
                // DenySession finding, whether from a rule or from elsewhere.
                if (Mode == PluginPolicyMode.Audit && action == PluginAction.DenySession) action = PluginAction.Flag;
                // Allow produces no finding.
                if (action != PluginAction.Allow) findings.Add(new PluginFinding(plugin, action));
            }
            return findings;
        }

        /// <summary>
        /// Audit with no rules skips every plugin, so Default always returns an empty list.
        /// </summary>
        public static PluginPolicy Default { get; } = new PluginPolicy();

        /// <summary>Whether the id is ALIVE's own.</summary>
        private static bool IsAlive(string id)
        {
            return AliveGuid.IsAlive(id);
        }
    }
}
