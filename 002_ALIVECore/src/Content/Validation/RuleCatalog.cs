using System;
using System.Collections.Generic;

namespace ALIVE.Core.Content.Validation
{
    /// <summary>
    /// Every validation rule and its stable code.
    ///
    /// A rule's CODE never changes, even when its message is reworded; that is what lets a
    /// modder search a published fix for an error they were shown. Codes are grouped:
    /// VE_S1 schema, VE_S2 semantic, VE_S3 the player's own server, VE_ECON economy.
    ///
    /// A GAP IN A NUMBER SEQUENCE IS DELIBERATE. A rule retired or renamed later leaves its
    /// number unused rather than being handed to a different rule: a fix published against
    /// the old meaning would otherwise appear, silently, to fix a different problem. For the
    /// same reason no NEW rule takes a number already used by one that exists — read this
    /// list in the order it is MADE, not the order of the numbers.
    /// </summary>
    public static class RuleCatalog
    {
        // --- Schema and field validity (doc 10 §4.1) ------------------------------------

        /// <summary>A required field is absent.</summary>
        public const string RequiredFieldMissing = "VE_S1-001";

        /// <summary>A field has the wrong JSON type.</summary>
        public const string WrongType = "VE_S1-002";

        /// <summary>A number is outside its valid range.</summary>
        public const string OutOfRange = "VE_S1-003";

        /// <summary>An id does not match the required pattern.</summary>
        public const string IdPattern = "VE_S1-004";

        /// <summary>An unrecognized field — likely a typo or an old format.</summary>
        public const string UnknownField = "VE_S1-005";

        /// <summary>An enum value is not one the game defines.</summary>
        public const string UnknownEnumValue = "VE_S1-006";

        /// <summary>schema_version is newer than this game supports.</summary>
        public const string SchemaTooNew = "VE_S1-007";

        /// <summary>A text field is too long or carries control or invisible characters.</summary>
        public const string TextProblem = "VE_S1-008";

        /// <summary>Two fields that share a name in one file.</summary>
        public const string DuplicateKey = "VE_S1-009";

        /// <summary>Two alternative fields set at once.</summary>
        public const string MutuallyExclusive = "VE_S1-010";

        /// <summary>The file is not valid JSON.</summary>
        public const string NotJson = "VE_S1-011";

        /// <summary>Rich-text markup left in player-visible text.</summary>
        public const string RichTextMarkup = "VE_S1-012";

        /// <summary>
        /// This TEST did not run, and that is not the same as it having found nothing.
        ///
        /// Emitted when a file's KIND is newer than this server knows how to check. The
        /// field-level tests still ran; only the checks that need to know what an unset
        /// <c>locked</c> or <c>no_effect</c> means for this kind of file could not be made,
        /// and so were not made. A report without this on it means every check ran.
        /// </summary>
        public const string NotCheckedYet = "VE_S1-013";

        // --- Pack-level (doc 10 §4.3) ---------------------------------------------------

        /// <summary>The same id is claimed by two packs in the folder being loaded.</summary>
        public const string DuplicateId = "VE_S2-001";

        /// <summary>This pack requires another that is not in the folder.</summary>
        public const string MissingDependency = "VE_S2-002";

        /// <summary>Pack dependencies form a cycle.</summary>
        public const string CircularDependency = "VE_S2-003";

        /// <summary>
        /// A reference from one file to another that no file in this folder defines.
        ///
        /// Three cases, and the report names which: the target does not exist at all (most
        /// often a typo); it exists but in a pack this one does not require; or it names a
        /// VANILLA id, which a pack may not override — that check waits on the catalogue.
        /// </summary>
        public const string DanglingReference = "VE_S2-004";

        /// <summary>A quest lists itself as a prerequisite.</summary>
        public const string QuestIsOwnPrerequisite = "VE_S2-005";

        /// <summary>Quest prerequisites or a shop's linked chain cycle.</summary>
        public const string ChainCycle = "VE_S2-006";

        /// <summary>A conditional dialogue node with no else path and no fallback.</summary>
        public const string ConditionalNodeNoElse = "VE_S2-014";

        /// <summary>auto_advance is set but the node also has options.</summary>
        public const string AutoAdvanceWithOptions = "VE_S2-015";

        /// <summary>An option was marked locked but given no reason to show.</summary>
        public const string LockedOptionNoReason = "VE_S2-016";

        /// <summary>A dialogue loops with no option that leads anywhere else.</summary>
        public const string DialogueAutoLoop = "VE_S2-017";

        /// <summary>A repeatable objective of a type that cannot repeat.</summary>
        public const string ObjectiveNotRepeatable = "VE_S2-018";

        /// <summary>A dialogue path that stops with nowhere to go.</summary>
        public const string DialogueDeadEnd = "VE_S2-032";

        /// <summary>A reward choice that offers exactly one option.</summary>
        public const string RewardChoiceOfOne = "VE_S2-033";

        /// <summary>A failure condition that shows the player no message.</summary>
        public const string FailureNoMessage = "VE_S2-034";

        /// <summary>An earn objective that counts money made by selling to merchants.</summary>
        public const string EarnFromSelling = "VE_ECON-008";

        /// <summary>A dialogue branch that makes no difference.</summary>
        public const string DecorativeBranch = "VE_S2-041";

        /// <summary>A link between an NPC and a shop that runs one way only.</summary>
        public const string OneWayShopLink = "VE_S2-021";

        /// <summary>The quest's giver does not offer this quest.</summary>
        public const string GiverDoesNotOffer = "VE_S2-031";

        /// <summary>A flag is written by a rule but nothing in this folder ever reads it.</summary>
        public const string FlagNeverRead = "VE_S2-036";

        /// <summary>A money objective in a currency the shop declares as not enabled.</summary>
        public const string CurrencyNotEnabled = "VE_ECON-021";

        /// <summary>Numeraire not on the shop's ladder.</summary>
        public const string NumeraireNotOnLadder = "VE_ECON-022";

        /// <summary>A price in a currency the shop does not accept.</summary>
        public const string CurrencyNotAccepted = "VE_S2-023";

        /// <summary>A free item with no stock limit, rule, manual approval or stated reason.</summary>
        public const string FreeItemNoGate = "VE_S2-024";

        /// <summary>A barter whose inputs are all not consumed — repeatable item forging.</summary>
        public const string BarterConsumesNothing = "VE_S2-027";

        /// <summary>Item ladder too coarse for prices.</summary>
        public const string LadderTooCoarse = "VE_ECON-011";

        /// <summary>Ledger-only field (initial/cap) on a commodity currency.</summary>
        public const string LedgerOnlyFieldOnCommodity = "VE_ECON-020";

        /// <summary>Sell rate above 0.50.</summary>
        public const string HighSellRate = "VE_ECON-023";

        /// <summary>on_complete paying more than 10% of the quest's own reward.</summary>
        public const string OnCompleteOverCap = "VE_ECON-024";

        /// <summary>
        /// A world-settings field the file's kind does not use.
        ///
        /// The file is not invalid — the field is real and its type is right — and it would
        /// not be reported as VE_S1-005 either, because the name is a genuine field, just one
        /// this kind of section ignores. This is the other half of that rule: "your file has a
        /// typo" and "your file has a mistake that looks right" are different problems, and a
        /// modder reading VE_S1-005 and finding no typo has been sent to fix the wrong thing.
        /// </summary>
        public const string IgnoredSetting = "VE_S1-014";

        // --- The player's own game and server (doc 10 §4.5) -----------------------------

        /// <summary>The game names a prefab this server does not have.</summary>
        public const string GameHasNoPrefab = "VE_S3-001";

        /// <summary>
        /// A player test where no player is asked.
        ///
        /// A check written entirely about the player's character, run from the console or a
        /// rule: nobody is there to be checked, so the answer would never change — and a
        /// check that cannot change its answer is a forced event with extra steps. Held
        /// rather than caught at play time, because the first signal of it is also the
        /// player's first impression of the mod.
        /// </summary>
        public const string PlayerTestWithoutPlayer = "VE_S2-042";

        /// <summary>
        /// A lair whose creature's kill does not count toward its objective.
        /// </summary>
        public const string LairCreatureNotCounted = "VE_S2-044";

        /// <summary>
        /// Part of an NPC's day that cannot happen: a spot it never stands on, or a pair of
        /// spots no route connects, so the move is silently skipped.
        /// </summary>
        public const string DayWithoutSpot = "VE_S2-045";

        /// <summary>A talk between NPCs that cannot be played as written.</summary>
        public const string TalkProblem = "VE_S2-046";

        /// <summary>A talk between NPCs that nothing plays.</summary>
        public const string TalkNeverPlays = "VE_S2-047";

        /// <summary>A job or job board that cannot work as written.</summary>
        public const string JobProblem = "VE_S2-048";

        /// <summary>A job or job board that will not work quite as written.</summary>
        public const string JobWarning = "VE_S2-049";

        // --- Path of Valheiman (doc 10 §4.6) --------------------------------------------

        /// <summary>
        /// A Path of Valheiman check placed where a player's word would pay out or open
        /// something.
        /// </summary>
        public const string PovCheckNotHere = "VE_S2-050";

        /// <summary>
        /// Looks up a rule. Throws for a code this registry has never heard of, which
        /// is deliberate: a diagnostic naming a rule that does not exist is a defect in
        /// the mod, and a silent placeholder would hide exactly that.
        /// </summary>
        public static RuleInfo Get(string code)
        {
            // Checked here so the exception names code; the dictionary would otherwise throw for a
            // null key on its own.
            if (code == null) { throw new ArgumentNullException(nameof(code)); }
            RuleInfo rule;
            // Ordinal lookup: the match is exact and case-sensitive, so "ve_s1-001" is not the
            // same rule as "VE_S1-001" and throws below.
            if (!Rules.TryGetValue(code, out rule))
            {
                throw new KeyNotFoundException(
                    "Validation rule " + code + " is not in the registry (doc 03 §5.4).");
            }
            return rule;
        }

        /// <summary>
        /// A read-only view over the live values. Dictionary enumeration order is unspecified, so a
        /// caller that lists rules should sort by Code rather than rely on this order.
        /// </summary>
        public static IReadOnlyCollection<RuleInfo> All { get { return Rules.Values; } }

        /// <summary>
        /// Every code constant above must be registered here, or Get throws the first time a
        /// diagnostic uses it. Registering one code twice makes Dictionary.Add throw while the
        /// static field is initialised. That surfaces as a TypeInitializationException on the first
        /// use of RuleCatalog, not only on that rule.
        /// </summary>
        private static Dictionary<string, RuleInfo> Build()
        {
            var r = new Dictionary<string, RuleInfo>(StringComparer.Ordinal);
            // Local helper so each row reads as code, severity, title. It writes into r, captured
            // from the enclosing method.
            void add(string code, Severity severity, string title)
            {
                r.Add(code, new RuleInfo(code, severity, title));
            }

            // ValidationReport.Verdict acts on the severity given here. Any Error makes the
            // verdict Errors, any Warning makes it at least Warnings, and Info never changes it.
            // The order of these calls does not affect lookups.
            add(RequiredFieldMissing, Severity.Error, "Required field missing");
            add(WrongType, Severity.Error, "Wrong type");
            add(OutOfRange, Severity.Error, "Value out of range");
            add(IdPattern, Severity.Error, "Id does not match the required pattern");
            // A Warning, so a file whose only problem is an unknown field gets the Warnings
            // verdict, not Errors.
            add(UnknownField, Severity.Warning, "Unknown field");
            add(UnknownEnumValue, Severity.Error, "Unknown enum value");
            add(SchemaTooNew, Severity.Error, "Schema version too new");
            add(TextProblem, Severity.Error, "Text too long, or control or invisible characters");
            add(DuplicateKey, Severity.Error, "Duplicate key");
            add(MutuallyExclusive, Severity.Error, "Mutually exclusive fields both set");
            add(NotJson, Severity.Error, "File is not valid JSON");
            add(RichTextMarkup, Severity.Error, "Rich-text markup in player-visible text");
            // A Warning rather than Info, so a report carrying it can never come out Clean. A
            // check that did not run is not counted as a pass.
            add(NotCheckedYet, Severity.Warning, "Not checked by this server yet");

            add(DuplicateId, Severity.Error, "Duplicate id across packs");
            add(MissingDependency, Severity.Error, "Missing pack dependency");
            add(CircularDependency, Severity.Error, "Circular pack dependency");
            add(DanglingReference, Severity.Error, "Dangling reference");

            add(OneWayShopLink, Severity.Warning, "One-way NPC/shop link");
            add(GiverDoesNotOffer, Severity.Error, "Quest giver does not offer this quest");
            // The only Info rule in this catalogue, so it is the only one that never changes a
            // report's verdict.
            add(FlagNeverRead, Severity.Info, "Flag written but never read");
            add(CurrencyNotEnabled, Severity.Error, "Money objective in a currency that is not enabled");
            add(NumeraireNotOnLadder, Severity.Warning, "Commodity price not on the shop's ladder");

            add(QuestIsOwnPrerequisite, Severity.Error, "Quest is its own prerequisite");
            add(ChainCycle, Severity.Error, "Prerequisite or chain cycle");
            add(ObjectiveNotRepeatable, Severity.Error, "Objective type cannot repeat");
            add(RewardChoiceOfOne, Severity.Error, "Reward choice with exactly one option");
            add(FailureNoMessage, Severity.Error, "Failure condition with no message");
            add(EarnFromSelling, Severity.Error, "Earn objective counts selling to merchants");

            add(ConditionalNodeNoElse, Severity.Error, "Conditional node with no else path");
            add(AutoAdvanceWithOptions, Severity.Error, "auto_advance and options both set");
            add(LockedOptionNoReason, Severity.Error, "Locked option with no reason text");
            add(DialogueAutoLoop, Severity.Error, "Dialogue loop with no player choice");
            add(DialogueDeadEnd, Severity.Warning, "Dialogue dead end");
            add(DecorativeBranch, Severity.Warning, "Decorative branch");

            add(CurrencyNotAccepted, Severity.Error, "Price in a currency the shop does not accept");
            add(FreeItemNoGate, Severity.Warning, "Free item with no gate");
            add(BarterConsumesNothing, Severity.Error, "Barter that consumes nothing");
            add(LadderTooCoarse, Severity.Warning, "Item ladder too coarse for the shop's prices");
            add(LedgerOnlyFieldOnCommodity, Severity.Error, "Ledger-only field on a commodity currency");
            add(HighSellRate, Severity.Warning, "Sell rate above 0.50");
            add(OnCompleteOverCap, Severity.Warning, "Step payment above 10% of the quest's reward");
            add(IgnoredSetting, Severity.Warning, "Setting has no effect here");

            add(GameHasNoPrefab, Severity.Error, "The server's game has no such prefab");
            add(PlayerTestWithoutPlayer, Severity.Error, "A player test where no player is asked");
            add(LairCreatureNotCounted, Severity.Warning, "A lair wakes a creature its step does not count");
            add(DayWithoutSpot, Severity.Warning, "A part of an NPC's day without the spot it needs");
            add(TalkProblem, Severity.Error, "A talk between NPCs that cannot be played as written");
            add(TalkNeverPlays, Severity.Warning, "A talk between NPCs that nothing plays");
            add(JobProblem, Severity.Error, "A job or job board that cannot work as written");
            add(JobWarning, Severity.Warning, "A job or job board that will not work quite as written");

            add(PovCheckNotHere, Severity.Error,
                "A Path of Valheiman check where a player's word would pay or open something");

            return r;
        }

        /// <summary>
        /// Static fields are initialised in textual order. Build reads only const strings, which
        /// need no initialisation. If it ever read a static readonly field declared below this
        /// line, it would see that field still null.
        /// </summary>
        private static readonly Dictionary<string, RuleInfo> Rules = Build();
    }

    /// <summary>One rule, as the server sees it.</summary>
    public sealed class RuleInfo
    {
        /// <summary>
        /// Internal: RuleInfo instances come only from this assembly. The constructor does not
        /// check its arguments, so a null title is stored as given.
        /// </summary>
        internal RuleInfo(string code, Severity severity, string title)
        {
            Code = code;
            Severity = severity;
            Title = title;
        }

        public string Code { get; }
        public Severity Severity { get; }
        public string Title { get; }
    }

    /// <summary>
    /// Word matching for diagnostics.
    ///
    /// A "did you mean" that is clever but WRONG is as bad as none,
    /// because a modder will go and "fix" the thing the server just told them they
    /// misspelled. This is deliberately not clever: edit distance, a small cap, and
    /// a sort with a stable tie-break.
    /// </summary>
    internal static class Suggest
    {
        /// <summary>
        /// How different a word may be and still be offered as the fix.
        /// </summary>
        internal const int MaxDistance = 2;

        /// <summary>
        /// Strings longer than this are not measured. Cost is quadratic and a 10 MB "quest id"
        /// is attacker input, not a typo.
        /// </summary>
        private const int MaxLength = 64;

        /// <summary>
        /// The closest of <paramref name="candidates"/> to <paramref name="value"/>, or null.
        ///
        /// Null rather than a poor guess: a wrong suggestion sends the modder to edit a name that
        /// was already right. When two are equally close the earlier-sorted word wins, which makes
        /// the answer the same on every machine and the same between two builds.
        /// </summary>
        internal static string Nearest(string value, IEnumerable<string> candidates)
        {
            // A null or over-long value returns before any candidate is looked at, so the cost
            // stays bounded whatever the input size.
            if (value == null || value.Length > MaxLength)
            {
                return null;
            }

            string best = null;
            // Starting at MaxDistance + 1 (3) means any candidate within two edits beats the
            // start, and nothing further away can ever become best.
            int bestDistance = MaxDistance + 1;
            foreach (string candidate in candidates)
            {
                // Null and over-long candidates are skipped rather than failing the whole lookup.
                if (candidate == null || candidate.Length > MaxLength) { continue; }

                // A large length gap is already more than MaxDistance edits away, and measuring it
                // anyway is how an unrelated word gets suggested for a name.
                if (Math.Abs(candidate.Length - value.Length) > MaxDistance) { continue; }

                // Both strings are at most 64 characters here, so this fills at most 64 × 64
                // cells.
                int distance = Distance(value, candidate);
                // Ties go to the ordinally smaller word, so the result depends neither on the
                // order candidates arrive in nor on culture. For "hidf", both "hide" and "hidg"
                // are one edit away, and "hide" wins either way. An exact match (distance 0) also
                // becomes best here, then makes the method return null, so a value that is already
                // correct suppresses every other suggestion.
                if (distance < bestDistance
                    || (distance == bestDistance && best != null
                        && string.CompareOrdinal(candidate, best) < 0))
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }

            // Equal is never a suggestion: that would report that something is wrong with the very
            // thing the modder was just told is correct.
            return bestDistance <= MaxDistance && bestDistance > 0 ? best : null;
        }

        /// <summary>
        /// Levenshtein distance: each insertion, deletion or substitution costs 1, and swapping
        /// neighbours costs 2. So "DeerHide" to "DearHide" is 1 and "ab" to "ba" is 2. Characters
        /// are compared as UTF-16 units with no case folding, so "deerhide" to "DeerHide" is 2.
        /// Only two rows are kept, each b.Length + 1 long.
        /// </summary>
        internal static int Distance(string a, string b)
        {
            int[] previous = new int[b.Length + 1];
            int[] current = new int[b.Length + 1];
            // Row zero: turning the empty prefix of a into the first j characters of b takes j
            // insertions.
            for (int j = 0; j <= b.Length; j++) { previous[j] = j; }

            for (int i = 1; i <= a.Length; i++)
            {
                // Column zero: turning the first i characters of a into nothing takes i deletions.
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // Left is an insertion, above is a deletion, and the diagonal is a match or a
                    // substitution.
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                // After the swap the row just filled is in previous, which is why the result is
                // read from previous. When a is empty the loop never runs, and the answer is
                // b.Length from row zero.
                int[] swap = previous; previous = current; current = swap;
            }
            return previous[b.Length];
        }
    }
}
