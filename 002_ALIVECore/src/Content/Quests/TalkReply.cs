using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Quests
{
	/// <summary>
	/// What an NPC says and which conversation it opens.
	/// </summary>
	public sealed class TalkReply
	{
		/// <summary>What the NPC says.</summary>
		public string Line { get; init; } = string.Empty;

		/// <summary>The conversation to open, or null.</summary>
		public AliveId? Conversation { get; init; }

		/// <summary>
		/// Defaults to an empty string like Line, so neither text is null when the source leaves it
		/// out. Conversation is the only member here that may be null.
		/// </summary>
		public string Say { get; init; } = string.Empty;
	}

	/// <summary>
	/// What runs when the player hands something in: the line it says and what it
	/// opens, in either of two states.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Either one may be absent.
	/// </para>
	/// </remarks>
	public sealed class HandInTalk
	{
		/// <summary>What the NPC says and what it opens while something is still owed.</summary>
		public TalkReply? Some { get; init; }

		/// <summary>What the NPC says and what it opens once the quest is finished.</summary>
		public TalkReply? Last { get; init; }
	}

	/// <summary>
	/// What an NPC says and opens for the turn-in stages.
	/// </summary>
	public sealed class TurnInTalk
	{
		/// <summary>
		/// What the NPC says when there is nothing to turn in.
		/// </summary>
		public string Ask { get; init; } = string.Empty;

		/// <summary>What the NPC says and opens, or null.</summary>
		public TalkReply? Reply { get; init; }
	}
}
