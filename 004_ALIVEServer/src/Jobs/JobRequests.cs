/*
 * Registers the job-board requests on the session gateway, each under its own per-minute limit and
 * name, and hands every parsed request to the matching JobBoards method. Board actions pass the
 * player's platform id and the request's seq; when that method returns null, Refused turns its out
 * reason into a BoardState sent back instead. Giving up takes one of two paths: at a board it
 * replies like the others, and away from one it throws a returned error code as a refusal. Only
 * the open request is registered without the mutation flag.
 */
using System;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Jobs;

/// <summary>
/// The requests a job board adds: <see cref="MessageTypes.BoardOpenReq"/> asks for the sheet;
/// <see cref="MessageTypes.BoardTakeReq"/> takes a posted one; <see cref="MessageTypes.BoardCollectReq"/>,
/// <see cref="MessageTypes.BoardHandInReq"/> and <see cref="MessageTypes.BoardParcelReq"/> act on a
/// job this player holds; <see cref="MessageTypes.JobGiveUpReq"/> drops one. A refusal at a board
/// goes back as a <see cref="BoardState"/> carrying its reason.
/// </summary>
public static class JobRequests
{
    /// <summary>Enough for every tick between opening the board and reading it.</summary>
    public const int OpenPerMinute = 30;

    /// <summary>A player only ever asks from a board they just opened, one press at a time.</summary>
    public const int ActPerMinute = 20;

    /// <summary>
    /// Every handler follows one shape: parse with ctx.Parse, call JobBoards, and fall back to
    /// Refused when the result is null.
    /// </summary>
    public static void Register(SessionGateway gateway, JobBoards jobs)
    {
        if (gateway == null)
            throw new ArgumentNullException(nameof(gateway));
        if (jobs == null)
            throw new ArgumentNullException(nameof(jobs));

        // Opening the sheet changes nothing, so it is left without mutation: true and passes no
        // correlation id, unlike every handler below it.
        gateway.Register(MessageTypes.BoardOpenReq, null, OpenPerMinute, "board.open",
            ctx => {
                var request = ctx.Parse(BoardOpenRequest.Read);
                return jobs.Open(ctx.PlatformId, request.ObjectId, ctx.Seq, out var why)
                    ?? Refused(ctx.Seq, request.ObjectId, why);
            });

        gateway.Register(MessageTypes.BoardTakeReq, null, ActPerMinute, "board.take",
            mutation: true,
            ctx => {
                var request = ctx.Parse(BoardTakeRequest.Read);
                // An empty quest id is refused as a bad request before JobBoards sees it, and it
                // goes back as an error rather than as a BoardState.
                if (request.QuestId.Length == 0)
                    throw ctx.Refuse(ErrorCode.BadRequest, "that is not a job");

                return jobs.Take(ctx.PlatformId, request.ObjectId, request.QuestId, ctx.Seq,
                           ctx.CorrelationId, out var why)
                    ?? Refused(ctx.Seq, request.ObjectId, why);
            });

        gateway.Register(MessageTypes.BoardCollectReq, null, ActPerMinute, "board.collect",
            mutation: true,
            ctx => {
                var request = ctx.Parse(BoardCollectRequest.Read);
                return jobs.Collect(ctx.PlatformId, request.ObjectId, request.InstanceId, ctx.Seq,
                           ctx.CorrelationId, out var why)
                    ?? Refused(ctx.Seq, request.ObjectId, why);
            });

        gateway.Register(MessageTypes.BoardHandInReq, null, ActPerMinute, "board.hand_in",
            mutation: true,
            ctx => {
                var request = ctx.Parse(BoardHandInRequest.Read);
                return jobs.HandIn(ctx.PlatformId, request.ObjectId, request.InstanceId, ctx.Seq,
                           ctx.CorrelationId, out var why)
                    ?? Refused(ctx.Seq, request.ObjectId, why);
            });

        gateway.Register(MessageTypes.BoardParcelReq, null, ActPerMinute, "board.parcel",
            mutation: true,
            ctx => {
                var request = ctx.Parse(BoardParcelRequest.Read);
                return jobs.Parcel(ctx.PlatformId, request.ObjectId, request.InstanceId, ctx.Seq,
                           ctx.CorrelationId, out var why)
                    ?? Refused(ctx.Seq, request.ObjectId, why);
            });

        gateway.Register(MessageTypes.JobGiveUpReq, null, ActPerMinute, "board.give_up",
            mutation: true,
            ctx => {
                var request = ctx.Parse(JobGiveUpRequest.Read);

                // A nonzero object id means the player is at a board, so a refusal goes back as
                // that board's BoardState; zero takes the board-free path below.
                if (request.ObjectId != 0) {
                    return jobs.GiveUpAt(ctx.PlatformId, request.ObjectId, request.InstanceId, ctx.Seq,
                               ctx.CorrelationId, out var at)
                        ?? Refused(ctx.Seq, request.ObjectId, at);
                }

                // GiveUp returns a code only when it fails, and that code is thrown with its
                // reason.
                if (jobs.GiveUp(ctx.PlatformId, request.InstanceId, ctx.CorrelationId, out var why) is { } code)
                    throw ctx.Refuse(code, why);
                // A successful give-up away from a board sends no reply body.
                return null;
            });
    }

    /// <summary>
    /// An empty reason is replaced by a fixed text before clipping to 256; for example, a why of ""
    /// sends "Nothing is posted here.".
    /// </summary>
    private static BoardState Refused(uint seq, uint objectId, string why)
        => new() {
            InReplyToSeq = seq,
            ObjectId = objectId,
            WhyNot = WireText.Clip(why.Length > 0 ? why : "Nothing is posted here.", 256)
        };
}
