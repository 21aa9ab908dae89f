using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Persistence;

/// <summary>
/// The audit log's hash chain: each row's hash is SHA-256 over the row before it's hash, the row's
/// id and every stored field, so an edit, a removal or a reordering shows on verification.
/// </summary>
public static class AuditHash
{
    /// <summary>The hash the first row follows: 32 zero bytes. A fresh copy each time.</summary>
    public static byte[] Genesis => new byte[32];

    /// <summary>
    /// The row's hash. Fields go in as they are stored (the time as UTC round-trip text, the tier
    /// by name), each prefixed by its byte length, so no two different rows hash alike by moving
    /// text from one field into the next.
    /// </summary>
    public static byte[] Compute(byte[] prev, long id, AuditEntry entry)
    {
        if (prev == null) throw new ArgumentNullException(nameof(prev));
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        using var buffer = new MemoryStream();
        using (var w = new BinaryWriter(buffer, new UTF8Encoding(false), leaveOpen: true))
        {
            w.Write(prev.Length);
            w.Write(prev);
            w.Write(id);
            void Field(string? text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                w.Write(bytes.Length);
                w.Write(bytes);
            }
            // The same text AppendAudit stores in at_utc, so a row read back hashes the same.
            Field(entry.AtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            Field(entry.Actor);
            Field(TierName(entry.Tier));
            Field(entry.Action);
            Field(entry.Permission);
            w.Write(entry.Granted ? (byte)1 : (byte)0);
            Field(entry.SubjectKind);
            Field(entry.SubjectId);
            Field(entry.Before);
            Field(entry.After);
            Field(entry.Reason);
            Field(entry.CorrelationId);
        }
        using var sha = SHA256.Create();
        return sha.ComputeHash(buffer.ToArray());
    }

    /// <summary>The tier as it is stored in actor_tier: its name in lower case.</summary>
    public static string TierName(AuditTier tier) => tier.ToString().ToLowerInvariant();

    /// <summary>
    /// A stored tier name back as a tier; false for a name no tier has, or for a bare number.
    /// </summary>
    public static bool TryParseTier(string? name, out AuditTier tier)
    {
        tier = default;
        if (string.IsNullOrEmpty(name) || !char.IsLetter(name[0])) return false;
        return Enum.TryParse(name, true, out tier) && Enum.IsDefined(typeof(AuditTier), tier);
    }
}
