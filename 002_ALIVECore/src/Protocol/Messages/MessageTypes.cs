/*
 * Gives each protocol message a ushort type code and answers three questions about a code: which
 * way it travels (DirectionOf), what its constant is called (NameOf) and whether it is an admin
 * code (IsAdmin). Codes are grouped in blocks by feature, but they are not declared in numeric
 * order, so check a new code against every block before using it. NameOf finds the constants by
 * reflection, so a new constant gets a name without further work. DirectionOf answers Unknown for
 * any code that is not also added to one of its case lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace ALIVE.Core.Protocol.Messages
{
    /// <summary>
    /// Holds only constants and the lazily built name table, which is filled once and after that
    /// only read.
    /// </summary>
    public static class MessageTypes
    {
        /// <summary>
        /// Codes 1–10 are the session-level types. DirectionOf puts Hello, Attest and Heartbeat
        /// client to server, Goodbye both ways, and the other six server to client.
        /// </summary>
        public const ushort Hello = 1;
        public const ushort Challenge = 2;
        public const ushort Attest = 3;
        public const ushort SessionReady = 4;
        public const ushort SessionDeny = 5;
        public const ushort Heartbeat = 6;
        public const ushort HeartbeatAck = 7;
        public const ushort Goodbye = 8;
        public const ushort Notice = 9;
        public const ushort SessionFlags = 10;
        public const ushort QuestTurnInReq = 0x008A;
        public const ushort DialogueOpenReq = 0x00A0;
        public const ushort DialogueNode = 0x00A1;
        public const ushort DialogueChooseReq = 0x00A2;
        public const ushort DialogueEnd = 0x00A3;
        /// <summary>
        /// PlayerTeleport sits in the dialogue block at 0x00A4 but travels server to client, like
        /// DialogueNode and DialogueEnd.
        /// </summary>
        public const ushort PlayerTeleport = 0x00A4;
        public const ushort AltarOpenReq = 0x00C0;
        public const ushort AltarState = 0x00C1;
        public const ushort AltarOfferReq = 0x00C2;

        /// <summary>
        /// The board block runs 0x00C4–0x00CC. 0x00C3, between the altar codes and this block, has
        /// no constant, so NameOf prints it as "0x00C3" and DirectionOf answers Unknown.
        /// </summary>
        public const ushort BoardOpenReq = 0x00C4;
        public const ushort BoardState = 0x00C5;
        public const ushort BoardTakeReq = 0x00C6;
        public const ushort BoardCollectReq = 0x00C7;
        /// <summary>
        /// PovBuild takes 0x00C8 in the middle of the board block and counts as client to server.
        /// The board codes carry on at 0x00C9.
        /// </summary>
        public const ushort PovBuild = 0x00C8;

        public const ushort BoardHandInReq = 0x00C9;
        public const ushort BoardParcelReq = 0x00CA;
        public const ushort JobParcelBack = 0x00CB;
        public const ushort JobGiveUpReq = 0x00CC;

        /// <summary>
        /// Quest and world-state codes run 0x00B0–0x00BA, below the board block in value even
        /// though they are declared after it. QuestListReq, QuestPickups, LockHandOverReq,
        /// SentryKill and CreatureHits come from the client. The others here come from the server.
        /// </summary>
        public const ushort QuestListReq = 0x00B0;
        public const ushort QuestListResult = 0x00B1;
        public const ushort QuestUpdated = 0x00B2;
        public const ushort QuestPickups = 0x00B3;
        public const ushort ProtectionState = 0x00B4;
        public const ushort LockHandOverReq = 0x00B5;
        public const ushort ObjectsState = 0x00B6;
        public const ushort NpcSays = 0x00B7;
        public const ushort NpcHold = 0x00B8;
        public const ushort SentryKill = 0x00B9;
        public const ushort CreatureHits = 0x00BA;
        /// <summary>
        /// From 0x0100 to 0x0115, each even code is a client request and the odd code after it is
        /// the matching server-to-client type, e.g. AdminLedgerReq 0x0106 and AdminLedgerResult
        /// 0x0107.
        /// </summary>
        public const ushort AdminPlayerSearchReq = 0x0100;
        public const ushort AdminWebReq = 0x0108; // AdminWeb.kt
        public const ushort AdminWebPart = 0x0109; // AdminWeb.kt
        public const ushort AdminPlayerSearchResult = 0x0101;
        public const ushort AdminQuestOverviewReq = 0x0102;
        public const ushort AdminQuestOverviewResult = 0x0103;
        public const ushort AdminLogSearchReq = 0x0104;
        public const ushort AdminLogSearchResult = 0x0105;
        public const ushort AdminLedgerReq = 0x0106;
        public const ushort AdminLedgerResult = 0x0107;
        public const ushort AdminContentListReq = 0x010A;
        public const ushort AdminContentListResult = 0x010B;
        public const ushort AdminSessionListReq = 0x010C;
        public const ushort AdminSessionListResult = 0x010D;
        public const ushort AdminNpcListReq = 0x010E;
        public const ushort AdminNpcListResult = 0x010F;
        public const ushort AdminContentGetReq = 0x0110;
        public const ushort AdminContentGetResult = 0x0111;
        public const ushort AdminPlayerStateReq = 0x0112;
        public const ushort AdminPlayerStateResult = 0x0113;

        /// <summary>
        /// 0x0116 and 0x0117 are both server to client with no request paired with them. These four
        /// are declared ahead of 0x0114/0x0115 although they come after them in value.
        /// </summary>
        public const ushort AdminPicturesWanted = 0x0116;
        public const ushort AdminPortraitsWanted = 0x0117;
        public const ushort AdminDebugReq = 0x0118;
        public const ushort AdminDebugState = 0x0119;

        public const ushort AdminCreatureListReq = 0x0114;
        public const ushort AdminCreatureListResult = 0x0115;

        // Admin world-building batch 2.
        public const ushort AdminCreatureSpawnReq = 0x013B;
        /// <summary>
        /// 0x013B–0x013F are all client requests. AdminProtectReq at 0x013F is the upper bound
        /// IsAdmin tests, so an admin code placed above it would not count as admin.
        /// </summary>
        public const ushort AdminCreatureClearReq = 0x013C;
        public const ushort AdminSpawnerPlaceReq = 0x013D;
        public const ushort AdminPlayerGiveReq = 0x013E;
        public const ushort AdminProtectReq = 0x013F;

        public const ushort AdminContentUpsertReq = 0x0120;
        public const ushort AdminContentDeleteReq = 0x0121;
        public const ushort AdminContentDraftReq = 0x0122;

        /// <summary>
        /// The NPC requests take 0x012D, 0x012E and 0x0131–0x0133. AdminTestKillsReq (0x012F) and
        /// AdminMutationResult (0x0130) sit in the gap between them.
        /// </summary>
        public const ushort AdminNpcPlaceReq = 0x012D;
        public const ushort AdminNpcRemoveReq = 0x012E;
        public const ushort AdminNpcTeleportReq = 0x0131;
        public const ushort AdminNpcPlaceAtReq = 0x0132;
        public const ushort AdminNpcMoveReq = 0x0133;
        public const ushort AdminTestKillsReq = 0x012F;
        public const ushort AdminQuestResetReq = 0x0123;

        public const ushort AdminQuestCancelReq = 0x0124;
        public const ushort AdminQuestRevokeReq = 0x0125;
        public const ushort AdminQuestDenyReq = 0x0126;

        public const ushort AdminDualApproveReq = 0x012C;

        // Admin world-building batch 1.
        public const ushort AdminQuestCompleteReq = 0x0134;
        public const ushort AdminQuestResumeReq = 0x0135;

        /// <summary>
        /// This is the only server-to-client code between 0x0120 and 0x0135. Every other code in
        /// that span is a request.
        /// </summary>
        public const ushort AdminMutationResult = 0x0130;

        // Admin pictures panel.
        public const ushort AdminPicturesReq = 0x0136;
        public const ushort AdminPictureListReq = 0x0137;
        public const ushort AdminPictureListResult = 0x0138;

        public const ushort AdminStoryToolsReq = 0x0139;
        public const ushort AdminPlayerFlagsReq = 0x013A;

        public const ushort GrantOffer = 0x0060;
        public const ushort GrantAck = 0x0061;
        public const ushort MailListReq = 0x0062;
        public const ushort MailList = 0x0063;

        /// <summary>
        /// Shop and bank codes run 0x0040–0x004D. Payment goes the other way from the shop pairs:
        /// PaymentRequest comes from the server and PaymentMade from the client.
        /// </summary>
        public const ushort ShopOpenReq = 0x0040;
        public const ushort ShopState = 0x0041;
        public const ushort ShopBuyReq = 0x0042;
        public const ushort ShopBuyResult = 0x0043;
        public const ushort ShopSellReq = 0x0044;
        public const ushort ShopSellResult = 0x0045;
        public const ushort ShopBarterReq = 0x0046;
        public const ushort ShopBarterResult = 0x0047;
        public const ushort ShopClose = 0x0048;
        public const ushort PaymentRequest = 0x0049;
        public const ushort PaymentMade = 0x004A;
        public const ushort BankState = 0x004B;
        public const ushort BankReq = 0x004C;
        public const ushort ShopPayPref = 0x004D;

        // Rejection codes.
        public const ushort Error = 0x01F0;
        /// <summary>
        /// Error and Deny lie above the admin range, so IsAdmin is false for both, and DirectionOf
        /// treats both as server to client.
        /// </summary>
        public const ushort Deny = 0x01F1;

        /// <summary>
        /// Maps each code to its constant's name. It is built on the first NameOf call, and
        /// Lazy&lt;T&gt; in its default thread-safe mode builds it only once even when the first
        /// calls run concurrently.
        /// </summary>
        private static readonly Lazy<Dictionary<ushort, string>> Names =
            new Lazy<Dictionary<ushort, string>>(delegate
            {
                var table = new Dictionary<ushort, string>();
                // Only public static fields are scanned, so the private Names field is never a
                // candidate.
                foreach (var f in typeof(MessageTypes).GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    // IsLiteral keeps const fields only, and the type checks skip constants that
                    // are not ushort. If two constants ever shared a value, the first one
                    // reflection returned would keep the name and the other would never be
                    // printed.
                    if (f.IsLiteral && f.FieldType == typeof(ushort) && f.GetRawConstantValue() is ushort type && !table.ContainsKey(type))
                        table[type] = f.Name;
                }
                return table;
            });

        /// <summary>
        /// C# rejects duplicate case labels, so a code can appear in only one group. A new code
        /// must be added to one of these lists by hand, or it comes back Unknown.
        /// </summary>
        public static MessageDirection DirectionOf(ushort type)
        {
            switch (type)
            {
                case Hello:
                case Attest:
                case Heartbeat:
                case ShopOpenReq:
                case ShopBuyReq:
                case ShopSellReq:
                case ShopBarterReq:
                case ShopClose:
                case PaymentMade:
                case BankReq:
                case ShopPayPref:
                case GrantAck:
                case MailListReq:
                case QuestTurnInReq:
                case DialogueOpenReq:
                case DialogueChooseReq:
                case QuestListReq:
                case QuestPickups:
                case LockHandOverReq:
                case SentryKill:
                case CreatureHits:
                case AltarOpenReq:
                case AltarOfferReq:
                case BoardOpenReq:
                case BoardTakeReq:
                case BoardCollectReq:
                case PovBuild:
                case BoardHandInReq:
                case BoardParcelReq:
                case JobGiveUpReq:

                case AdminPlayerSearchReq:
                case AdminQuestOverviewReq:
                case AdminLogSearchReq:
                case AdminLedgerReq:
                case AdminWebReq:
                case AdminContentListReq:
                case AdminSessionListReq:
                case AdminNpcListReq:
                case AdminContentGetReq:
                case AdminPlayerStateReq:
                case AdminCreatureListReq:
                case AdminDebugReq:
                case AdminCreatureSpawnReq:
                case AdminCreatureClearReq:
                case AdminSpawnerPlaceReq:
                case AdminPlayerGiveReq:
                case AdminProtectReq:
                case AdminContentUpsertReq:
                case AdminContentDeleteReq:
                case AdminContentDraftReq:
                case AdminNpcPlaceReq:
                case AdminNpcRemoveReq:
                case AdminNpcTeleportReq:
                case AdminNpcPlaceAtReq:
                case AdminNpcMoveReq:
                case AdminTestKillsReq:
                case AdminQuestResetReq:
                case AdminQuestCancelReq:
                case AdminQuestRevokeReq:
                case AdminQuestDenyReq:
                case AdminDualApproveReq:
                case AdminQuestCompleteReq:
                case AdminQuestResumeReq:
                case AdminPicturesReq:
                case AdminPictureListReq:
                case AdminStoryToolsReq:
                case AdminPlayerFlagsReq:
                    return MessageDirection.ClientToServer;

                case Challenge:
                case SessionReady:
                case SessionDeny:
                case HeartbeatAck:
                case Notice:
                case SessionFlags:
                case ShopState:
                case ShopBuyResult:
                case ShopSellResult:
                case ShopBarterResult:
                case PaymentRequest:
                case BankState:
                case GrantOffer:
                case MailList:
                case DialogueNode:
                case DialogueEnd:
                case QuestListResult:
                case QuestUpdated:
                case ProtectionState:
                case ObjectsState:
                case AltarState:
                case BoardState:
                case JobParcelBack:
                case NpcSays:
                case NpcHold:
                case PlayerTeleport:
                case AdminPlayerSearchResult:
                case AdminQuestOverviewResult:
                case AdminLogSearchResult:
                case AdminLedgerResult:
                case AdminWebPart:
                case AdminContentListResult:
                case AdminSessionListResult:
                case AdminNpcListResult:
                case AdminContentGetResult:
                case AdminPlayerStateResult:
                case AdminCreatureListResult:
                case AdminPicturesWanted:
                case AdminPortraitsWanted:
                case AdminDebugState:
                case AdminMutationResult:
                case AdminPictureListResult:
                case Error:
                case Deny:
                    return MessageDirection.ServerToClient;

                // Goodbye is the only code that either side may send.
                case Goodbye:
                    return MessageDirection.Both;

                default:
                    return MessageDirection.Unknown;
            }
        }

        /// <summary>
        /// Returns the constant's name, or else the code as four upper-case hex digits in invariant
        /// culture: 1 gives "Hello", and 0x00C3 gives "0x00C3".
        /// </summary>
        public static string NameOf(ushort type)
        {
            return Names.Value.TryGetValue(type, out var name)
                ? name
                : "0x" + type.ToString("X4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A plain inclusive range test from 0x0100 to 0x013F. Codes in the range that have no
        /// constant, e.g. 0x0127, also count as admin.
        /// </summary>
        public static bool IsAdmin(ushort type)
        {
            return type >= AdminPlayerSearchReq && type <= AdminProtectReq;
        }
    }
}
