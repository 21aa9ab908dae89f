using System;

namespace ALIVE.Core.Storage
{
    /// <summary>One row of the activity feed, as it is written.</summary>
    public sealed class ActivityEntry
    {
        public long AtUnixMs { get; init; }
        public string PlatformId { get; init; } = string.Empty;
        public ActivityCategory Category { get; init; }
        public string Event { get; init; } = string.Empty;
        public string SubjectId { get; init; } = string.Empty;
        public string SubjectSub { get; init; } = string.Empty;
        public string Detail { get; init; } = string.Empty;
        public int Outcome { get; init; }
        /// <summary>Where it happened, in whole metres; null when nowhere in particular.</summary>
        public int? PosX { get; init; }
        public int? PosZ { get; init; }
        public string Correlation { get; init; } = string.Empty;
        /// <summary>0 to 3; stored clamped to that range.</summary>
        public int Severity { get; init; }
    }

    /// <summary>One stored activity row with its id.</summary>
    public sealed class ActivityRecord
    {
        public ActivityRecord(long activityId, ActivityEntry entry)
        { ActivityId = activityId; Entry = entry ?? throw new ArgumentNullException(nameof(entry)); }

        public long ActivityId { get; }
        public ActivityEntry Entry { get; }
    }

    /// <summary>A page of the activity feed, newest first.</summary>
    public sealed class ActivityQuery
    {
        public long FromMs { get; init; }
        public long ToMs { get; init; }
        /// <summary>Empty = every player.</summary>
        public string PlatformId { get; init; } = string.Empty;
        /// <summary>Bit (1 &lt;&lt; category) per category wanted; 0 = every category.</summary>
        public uint Categories { get; init; }
        public string Text { get; init; } = string.Empty;
        public TextMatch Match { get; init; }
        /// <summary>Exclusive id cursor (newest first).</summary>
        public long? BeforeId { get; init; }
        public int Limit { get; init; } = 100;
    }

    /// <summary>One audit row as it is written: who did what to which subject, and why.</summary>
    public sealed class AuditEntry
    {
        public DateTime AtUtc { get; init; }
        public string Actor { get; init; } = string.Empty;
        public AuditTier Tier { get; init; }
        public string Action { get; init; } = string.Empty;
        public string Permission { get; init; } = string.Empty;
        public bool Granted { get; init; }
        public string SubjectKind { get; init; } = string.Empty;
        public string SubjectId { get; init; } = string.Empty;
        /// <summary>JSON snapshots around the change; empty where there is none.</summary>
        public string Before { get; init; } = string.Empty;
        public string After { get; init; } = string.Empty;
        public string Reason { get; init; } = string.Empty;
        public string CorrelationId { get; init; } = string.Empty;
    }

    /// <summary>One stored audit row: its id, its entry and its chained hash in hex.</summary>
    public sealed class AuditRecord
    {
        public AuditRecord(long auditId, AuditEntry entry, string hashHex)
        { AuditId = auditId; Entry = entry ?? throw new ArgumentNullException(nameof(entry)); HashHex = hashHex ?? string.Empty; }

        public long AuditId { get; }
        public AuditEntry Entry { get; }
        public string HashHex { get; }
    }

    /// <summary>What a walk of the audit chain found: how many rows held, and the first that did not.</summary>
    public sealed class AuditVerification
    {
        public AuditVerification(long rows, long? badId, string detail)
        { Rows = rows; BadId = badId; Detail = detail ?? string.Empty; }

        public long Rows { get; }
        /// <summary>Null when every row held.</summary>
        public long? BadId { get; }
        public string Detail { get; }

        public bool Intact => BadId is null;
    }
}
