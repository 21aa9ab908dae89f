using System;
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages
{
    /// <summary>
    /// Asks for the debug-capture state, turns capture on or off, or adds a note (Protocol §6.13.1).
    /// </summary>
    public sealed class AdminDebugRequest : IWireMessage
    {
        public const byte Ask = 0;
        public const byte TurnOn = 1;
        public const byte TurnOff = 2;
        public const byte WriteNote = 3;
        public const int MaxNote = 300;

        public ushort MessageType => 280;

        /// <summary>Action: Ask to read, TurnOn or TurnOff to set it, WriteNote to put your words in.</summary>
        public byte Action { get; init; }

        /// <summary>The areas to turn on, a bit per area, for TurnOn.</summary>
        public ushort Areas { get; init; }

        /// <summary>What the asker wants said, for WriteNote.</summary>
        public string Note { get; init; } = string.Empty;

        public void Write(ALIVE.Core.Protocol.WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            // Areas and Note are written for every Action, so the layout is always u8, u16,
            // string.
            writer.WriteU8(Action);
            writer.WriteU16(Areas);
            writer.WriteString(Note, 1200);
        }

        public static AdminDebugRequest Read(ALIVE.Core.Protocol.WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new AdminDebugRequest
            {
                Action = r.ReadU8(),
                Areas = r.ReadU16(),
                Note = r.ReadString(1200),
            };
        }
    }

    /// <summary>The full debug state (Protocol §6.13.1).</summary>
    public sealed class AdminDebugState : IWireMessage
    {
        public ushort MessageType => 281;

        public const int MaxFiles = 20;

        public uint InReplyToSeq { get; init; }
        /// <summary>Whether capture is on at all.</summary>
        public bool On { get; init; }
        /// <summary>The areas being captured, a bit per area.</summary>
        public ushort Areas { get; init; }
        /// <summary>When it was turned on, Unix ms.</summary>
        public long SinceUnixMs { get; init; }
        /// <summary>Who turned it on.</summary>
        public string By { get; init; } = string.Empty;
        /// <summary>Where the files are.</summary>
        public string Folder { get; init; } = string.Empty;
        /// <summary>The newest file.</summary>
        public string File { get; init; } = string.Empty;
        /// <summary>The newest note.</summary>
        public string Said { get; init; } = string.Empty;
        /// <summary>The files, name and size in bytes, at most 20.</summary>
        public IReadOnlyList<(string Name, long Bytes)> Files { get; init; } = Array.Empty<(string, long)>();

        public void Write(ALIVE.Core.Protocol.WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(InReplyToSeq);
            writer.WriteBool(On);
            writer.WriteU16(Areas);
            writer.WriteI64(SinceUnixMs);
            writer.WriteString(By, 256);
            writer.WriteString(Folder, 1024);
            writer.WriteString(File, 256);
            writer.WriteString(Said, 1024);
            // Entries beyond MaxFiles are dropped rather than rejected, so Write never fails on a
            // long list.
            var n = Math.Min(Files.Count, MaxFiles);
            writer.WriteCount(n, MaxFiles);
            for (var i = 0; i < n; i++)
            {
                writer.WriteString(Files[i].Name, 256);
                writer.WriteI64(Files[i].Bytes);
            }
        }

        public static AdminDebugState Read(ALIVE.Core.Protocol.WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            // Fields are read in the order Write puts them; reordering either side misreads every
            // field after the change.
            var inReply = r.ReadU32();
            var on = r.ReadBool();
            var areas = r.ReadU16();
            var since = r.ReadI64();
            var by = r.ReadString(256);
            var folder = r.ReadString(1024);
            var file = r.ReadString(256);
            var said = r.ReadString(1024);
            var count = r.ReadCount(MaxFiles);
            // ReadCount has already capped count at 20, so this capacity is bounded.
            var files = new List<(string, long)>(count);
            for (var i = 0; i < count; i++)
            {
                files.Add((r.ReadString(256), r.ReadI64()));
            }

            return new AdminDebugState
            {
                InReplyToSeq = inReply, On = on, Areas = areas, SinceUnixMs = since,
                By = by, Folder = folder, File = file, Said = said, Files = files,
            };
        }
    }

    /// <summary>Asks for a page of one currency's credit history (Protocol §6.13.2).</summary>
    public sealed class AdminLedgerRequest : IWireMessage
    {
        /// <summary>
        /// Also the row-count ceiling of AdminLedgerResult, on both write and read.
        /// </summary>
        public const int MaxLimit = 200;

        public ushort MessageType => 262;

        /// <summary>Which platform's ledger to read.</summary>
        public string PlatformId { get; init; } = string.Empty;
        /// <summary>Which currency.</summary>
        public string CurrencyId { get; init; } = string.Empty;
        /// <summary>Only rows at or after this moment.</summary>
        public ulong FromUnixMs { get; init; }
        /// <summary>Only rows before this moment.</summary>
        public ulong ToUnixMs { get; init; }
        /// <summary>Where the last page ended, for the next one. Empty for the first.</summary>
        public string Cursor { get; init; } = string.Empty;
        /// <summary>Rows per page, at most 200.</summary>
        public byte Limit { get; init; } = 100;

        public void Write(ALIVE.Core.Protocol.WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            // Field order and string ceilings must stay in step with Read below.
            writer.WriteString(PlatformId, 64);
            writer.WriteString(CurrencyId, 128);
            writer.WriteU64(FromUnixMs);
            writer.WriteU64(ToUnixMs);
            writer.WriteString(Cursor, 32);
            writer.WriteU8(Limit);
        }

        public static AdminLedgerRequest Read(ALIVE.Core.Protocol.WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new AdminLedgerRequest
            {
                PlatformId = r.ReadString(64),
                CurrencyId = r.ReadString(128),
                FromUnixMs = r.ReadU64(),
                ToUnixMs = r.ReadU64(),
                Cursor = r.ReadString(32),
                Limit = r.ReadU8(),
            };
        }
    }

    /// <summary>One row of the credit history, with the balance after it (Protocol §6.13.2).</summary>
    public sealed class LedgerRow
    {
        public ulong TxnId { get; init; }
        public ulong AtUnixMs { get; init; }
        public long DeltaMinor { get; init; }
        public long BalanceAfterMinor { get; init; }
        public byte Reason { get; init; }
        public byte SourceKind { get; init; }
        public string SourceId { get; init; } = string.Empty;
        public string SourceSub { get; init; } = string.Empty;
        public string Actor { get; init; } = string.Empty;
        public string Note { get; init; } = string.Empty;
        public string GroupId { get; init; } = string.Empty;
        public string CorrelationId { get; init; } = string.Empty;

        /// <summary>
        /// No null checks here: a null string property makes WriteString throw
        /// ArgumentNullException.
        /// </summary>
        internal void Write(ALIVE.Core.Protocol.WireWriter w)
        {
            w.WriteU64(TxnId);
            w.WriteU64(AtUnixMs);
            // Signed, so a delta and a balance can be negative; they are written as two's
            // complement.
            w.WriteI64(DeltaMinor);
            w.WriteI64(BalanceAfterMinor);
            w.WriteU8(Reason);
            w.WriteU8(SourceKind);
            w.WriteString(SourceId, 512);
            w.WriteString(SourceSub, 256);
            w.WriteString(Actor, 64);
            w.WriteString(Note, 1024);
            w.WriteString(GroupId, 36);
            w.WriteString(CorrelationId, 36);
        }

        /// <summary>
        /// Rows only appear inside AdminLedgerResult, which reads their count first.
        /// </summary>
        internal static LedgerRow Read(ALIVE.Core.Protocol.WireReader r)
        {
            return new LedgerRow
            {
                TxnId = r.ReadU64(),
                AtUnixMs = r.ReadU64(),
                DeltaMinor = r.ReadI64(),
                BalanceAfterMinor = r.ReadI64(),
                Reason = r.ReadU8(),
                SourceKind = r.ReadU8(),
                SourceId = r.ReadString(512),
                SourceSub = r.ReadString(256),
                Actor = r.ReadString(64),
                Note = r.ReadString(1024),
                GroupId = r.ReadString(36),
                CorrelationId = r.ReadString(36),
            };
        }
    }

    /// <summary>The credit history per currency, with opening and closing balances (Protocol §6.13.2).</summary>
    public sealed class AdminLedgerResult : IWireMessage
    {
        public ushort MessageType => 263;

        public uint InReplyToSeq { get; init; }
        public string CurrencyId { get; init; } = string.Empty;
        /// <summary>The balance at the start of the range, in that currency's minor units.</summary>
        public long OpeningMinor { get; init; }
        /// <summary>The balance at the end of the range.</summary>
        public long ClosingMinor { get; init; }
        /// <summary>The wallet's balance in this currency now.</summary>
        public long WalletMinor { get; init; }
        /// <summary>Whether the history adds up to the wallet.</summary>
        public bool Reconciles { get; init; }
        public IReadOnlyList<LedgerRow> Rows { get; init; } = Array.Empty<LedgerRow>();
        /// <summary>Where the next page starts, or empty when this is the last.</summary>
        public string Cursor { get; init; } = string.Empty;

        public void Write(ALIVE.Core.Protocol.WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU32(InReplyToSeq);
            writer.WriteString(CurrencyId, 128);
            writer.WriteI64(OpeningMinor);
            writer.WriteI64(ClosingMinor);
            writer.WriteI64(WalletMinor);
            writer.WriteBool(Reconciles);
            // More than 200 rows throws ArgumentOutOfRangeException; unlike AdminDebugState.Files,
            // nothing is trimmed.
            writer.WriteCount(Rows.Count, AdminLedgerRequest.MaxLimit);
            foreach (var row in Rows)
            {
                row.Write(writer);
            }

            // Cursor follows the rows, so every row must be read before it can be.
            writer.WriteString(Cursor, 32);
        }

        public static AdminLedgerResult Read(ALIVE.Core.Protocol.WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            var inReply = r.ReadU32();
            var currency = r.ReadString(128);
            var opening = r.ReadI64();
            var closing = r.ReadI64();
            var wallet = r.ReadI64();
            var reconciles = r.ReadBool();
            var count = r.ReadCount(AdminLedgerRequest.MaxLimit);
            // count is capped at 200 by ReadCount, so this array stays small whatever the wire
            // declares.
            var rows = new LedgerRow[count];
            for (var i = 0; i < count; i++)
            {
                rows[i] = LedgerRow.Read(r);
            }

            var cursor = r.ReadString(32);
            return new AdminLedgerResult
            {
                InReplyToSeq = inReply, CurrencyId = currency, OpeningMinor = opening,
                ClosingMinor = closing, WalletMinor = wallet, Reconciles = reconciles, Rows = rows, Cursor = cursor,
            };
        }
    }
}
