/*
 * Sets the character limits for content text fields as constants, and maps schema field names to
 * most of them in ForEditors, so an editing tool can look up the limit for a field by its name.
 * The keys are case-sensitive: "name" finds 64 and "Name" finds nothing. ForEditors can sit above
 * the constants it reads because they are const, so their values are fixed when the code is
 * compiled, not when the initializer runs.
 */
using System.Collections.Generic;

namespace ALIVE.Core.Content
{
    /// <summary>The character counts a content field may be held to.</summary>
    public static class ContentLimits
    {
        /// <summary>What the staff editing tools hold a text field to, by the schema field's name.</summary>
        public static IReadOnlyDictionary<string, int> ForEditors { get; } = new Dictionary<string, int>
        {
            ["name"] = Name,
            ["line"] = LineText,
            ["answer"] = AnswerText,
            ["answer_reason"] = AnswerReason,
            ["speaker"] = Speaker,
            ["message"] = Message,
            ["greeting"] = Greeting,
            ["denied"] = DeniedMessage,
            ["subtitle"] = Subtitle,
            ["nameplate"] = NameplateText,
            ["prompt"] = Prompt,
            ["hover"] = Hover,
            ["quest_summary"] = QuestSummary,
            ["quest_description"] = QuestDescription,
            ["quest_hint"] = QuestHint,
            ["step"] = StepText,
            ["step_progress"] = StepProgress,
            ["failure"] = FailureMessage,
            ["instructions"] = StepInstructions,
            ["shop_greeting"] = ShopGreeting,
            ["scene"] = Scene,
            ["opening_note"] = OpeningNote,
            ["shop_title"] = ShopWindowTitle,
            ["shop_closed"] = ShopClosedMessage,
            ["shop_line"] = ShopLine,
            ["shop_refuse"] = ShopRefuseMessage,
            ["trade_description"] = TradeDescription,
            ["currency_plural"] = CurrencyPlural,
            ["altar_prompt"] = AltarPrompt,
            ["altar_message"] = AltarMessage,
            ["lair_message"] = LairMessage
        };

        // ── Identity ─────────────────────────────────────────────────────────────────────────────
        public const int Name = 64;

        // ── Words the player reads ───────────────────────────────────────────────────────────────
        public const int LineText = 2000;
        /// <summary>
        /// An answer may be half as long as a line: a 1,500-character answer passes LineText's 2000
        /// but fails here.
        /// </summary>
        public const int AnswerText = 1000;
        public const int AnswerReason = 250;
        public const int Speaker = 64;
        public const int Message = 250;
        /// <summary>
        /// VariableText is the one limit in this class with no entry in ForEditors, so a lookup by
        /// field name never reaches it.
        /// </summary>
        public const int VariableText = 250;
        public const int Greeting = 2000;
        public const int DeniedMessage = 2000;
        /// <summary>
        /// Subtitle, NameplateText and ShopWindowTitle share the 48 limit, so
        /// ForEditors["subtitle"], ["nameplate"] and ["shop_title"] all answer 48.
        /// </summary>
        public const int Subtitle = 48;
        public const int NameplateText = 48;
        /// <summary>
        /// At 24, Prompt is the tightest limit here: a 30-character prompt fails while the same
        /// words would pass as a Hover.
        /// </summary>
        public const int Prompt = 24;
        public const int Hover = 300;

        // ── Quests ───────────────────────────────────────────────────────────────────────────────
        public const int QuestSummary = 500;
        /// <summary>
        /// QuestDescription allows four times QuestSummary's 500 characters.
        /// </summary>
        public const int QuestDescription = 2000;
        public const int QuestHint = 250;
        public const int StepText = 250;
        public const int StepProgress = 250;
        public const int FailureMessage = 250;
        /// <summary>
        /// StepInstructions is reached through the "instructions" key, not "step_instructions".
        /// </summary>
        public const int StepInstructions = 300;
        public const int Scene = 64;
        public const int OpeningNote = 250;

        // ── Shops and trades ─────────────────────────────────────────────────────────────────────
        public const int ShopGreeting = 500;
        /// <summary>
        /// ShopGreeting (500) is a separate limit from Greeting (2000) and has its own
        /// "shop_greeting" key.
        /// </summary>
        public const int ShopWindowTitle = 48;
        public const int ShopClosedMessage = 160;
        public const int ShopLine = 80;
        public const int ShopRefuseMessage = 120;
        public const int TradeDescription = 240;
        public const int CurrencyPlural = 64;

        // ── Creatures ────────────────────────────────────────────────────────────────────────────
        public const int AltarPrompt = 32;
        /// <summary>
        /// AltarMessage and LairMessage share 160 with ShopClosedMessage.
        /// </summary>
        public const int AltarMessage = 160;
        public const int LairMessage = 160;
    }
}
