/*
 * Turns one trade-recipe JSON file into a TradeRecipe, or into null, putting every problem it
 * finds into the shared ValidationReport instead of stopping at the first. Read parses the file,
 * reads the envelope and then each top-level field. ReadSide walks the inputs or outputs array and
 * passes each entry to ReadComponent, which builds either a currency component or an item
 * component. ReadLimit builds the optional limit. Helpers signal failure by returning null, and
 * Read also compares the report's error count before and after, so a recipe is built only when
 * this file added no error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;

namespace ALIVE.Core.Content.Trades
{
    /// <summary>
    /// Reads one merchant barter from its file, reporting every problem it finds.
    /// </summary>
    public static class TradeRecipeReader
    {
        /// <summary>
        /// Inputs and outputs together.
        ///
        /// More is a recipe that needs reading twice, which no shop owner will do when a
        /// player is standing in front of it. A chain of costs is two recipes.
        /// </summary>
        public const int MaxComponents = 8;

        /// <summary>
        /// Items per component.
        ///
        /// Generous against any forge or cooking barter in vanilla and against a modded
        /// stack size, so a full legitimate recipe is never refused; not so generous that
        /// one component could be a million of something.
        /// </summary>
        public const int MaxItemCount = 10_000;

        /// <summary>
        /// Seven days.
        ///
        /// A mod author who wants a count per day or week is expected to use <c>limit</c>
        /// instead.
        /// </summary>
        public const int MaxCooldownSeconds = 604_800;

        public static TradeRecipe Read(string pack, string file, string json, ValidationReport report)
        {
            // Null arguments throw at once instead of becoming a diagnostic.
            if (pack == null) { throw new ArgumentNullException(nameof(pack)); }
            if (file == null) { throw new ArgumentNullException(nameof(file)); }
            if (json == null) { throw new ArgumentNullException(nameof(json)); }
            if (report == null) { throw new ArgumentNullException(nameof(report)); }

            // The count is taken before parsing so the final check sees only errors from this
            // file. If a shared report already holds 3 errors and this file adds none, ErrorCount
            // stays at 3, which is not greater than 3, and the recipe is returned.
            int errorsBefore = report.ErrorCount;
            JObject root = ContentJson.Parse(json, pack, file, report);

            // Nothing else can be read without a root object, so reading stops here.
            if (root == null)
            {
                return null;
            }

            // Every later helper reports through this reader, and ReadSide and ReadComponent reuse
            // its FailImpact text as the impact of their own failures.
            var r = new FieldReader(pack, file, "trade recipe", report,
                missingTail: "it would be missing from the merchant's trade window",
                failImpact: "The barter would not load and would be missing from the merchant's trade window.");

            // KindFields, the recipe's own top-level keys, goes to the envelope reader together
            // with the TradeRecipe id kind.
            ContentEnvelope envelope =
                EnvelopeReader.Read(r, root, AliveIdKind.TradeRecipe, KindFields);

            // A missing description becomes an empty string, while a missing requirement_hint
            // below stays null.
            string description = r.OptionalText(root, "description", 240) ?? string.Empty;
            // The inputs side and the outputs side are read independently, and reading goes on
            // after either fails, so one load reports problems in every field.
            List<TradeComponent> inputs = ReadSide(r, root, "inputs", isInput: true);
            List<TradeComponent> outputs = ReadSide(r, root, "outputs", isInput: false);
            Condition requirements = ConditionReader.ReadOptional(r, root, "requirements",
                impact: "Players could trade before they should, or never be able to trade at all.");
            string hint = r.OptionalText(root, "requirement_hint", 120);
            // Null means no limit was set or the limit could not be read.
            TradeLimit limit = ReadLimit(r, root);

            // The cooldown defaults to 0 and must lie between 0 and MaxCooldownSeconds.
            int cooldown = r.OptionalIntInRange(root, "cooldown_seconds", 0, MaxCooldownSeconds, 0,
                "Players could repeat the trade far more or far less often than you intended.");

            // Each entry must refer to a Shop, with at most 64 entries.
            List<AliveId> availableAt = r.RefList(root, "available_at", AliveIdKind.Shop, 64,
                "Merchants you meant to offer this trade would not offer it.");

            int displayOrder = r.OptionalIntInRange(root, "display_order", -100_000, 100_000, 0,
                "Trades would be listed in an unpredictable order.");

            // A recipe must consume at least one input.
            //
            // This would otherwise be repeatable item forging: hand over nothing, walk
            // away with the outputs, every time, forever. An input is consumed unless it
            // EXPLICITLY opts out — so "inputs that are not consumed" means every input
            // said consume:false, which is the hole.
            if (inputs != null && inputs.Count > 0
                && inputs.All(c => c.IsItem && !c.Consume))
            {
                // Only item components can trigger this, because a currency component has IsItem
                // false. For inputs of DeerHide with consume false plus 10 coin, All fails on the
                // coin and no error is raised; ForCurrency always sets Consume to true.
                r.Add("VE_S2-027",
                    root["inputs"],
                    "Every input has \"consume\": false, so this trade takes nothing from the "
                    + "player.",
                    "The player could repeat the trade forever and receive the outputs each time.",
                    "Set \"consume\": true on at least one input.");
            }

            // The nulls are also tested directly, so a missing part never reaches the constructor
            // even if no error was counted for it.
            if (report.ErrorCount > errorsBefore || envelope == null || inputs == null || outputs == null)
            {
                return null;
            }

            // The requirements, hint and limit may still be null here; only the envelope and both
            // sides are guaranteed.
            return new TradeRecipe(envelope, description, inputs, outputs, requirements, hint,
                limit, cooldown, availableAt, displayOrder);
        }

        /// <summary>
        /// Returns the whole list only when every entry was read. A bad entry does not stop the
        /// others being read and reported, but it makes the whole side null.
        /// </summary>
        private static List<TradeComponent> ReadSide(
            FieldReader r, JObject root, string side, bool isInput)
        {
            // The example goes into the diagnostics, so a modder sees the correct shape for the
            // side that failed.
            string example = isInput
                ? "\"inputs\": [ { \"item\": \"DeerHide\", \"count\": 2 } ]"
                : "\"outputs\": [ { \"item\": \"SurtlingCore\", \"count\": 1 } ]";

            // The side is required and must hold from 1 to MaxComponents entries.
            JArray array = r.Array(root, side, min: 1, max: MaxComponents,
                required: true,
                purpose: isInput ? "what the player gives" : "what the player gets",
                example: example,
                impact: r.FailImpact);

            if (array == null)
            {
                return null;
            }

            var components = new List<TradeComponent>();
            var ok = true;

            foreach (JToken token in array)
            {
                TradeComponent component = ReadComponent(r, token, side, isInput, example);

                if (component == null)
                {
                    ok = false;
                    // The loop continues rather than breaks, so later entries are still checked.
                    continue;
                }

                components.Add(component);
            }

            return ok ? components : null;
        }

        private static TradeComponent ReadComponent(
            FieldReader r, JToken token, string side, bool isInput, string example)
        {
            // An entry that is not an object, such as a bare string, is reported as a wrong type
            // and yields no component.
            if (!(token is JObject o))
            {
                r.WrongType(token, side, "a list of objects, each with \"item\" and \"count\" or "
                    + "\"currency\" and \"amount\"",
                    example);
                return null;
            }

            // Presence is tested on the token, so "item": null counts as set, because Newtonsoft
            // returns a Null-typed token for an explicit JSON null.
            bool hasItem = o["item"] != null;
            bool hasCurrency = o["currency"] != null;

            // EXACTLY one of the two (schema §5.3).
            // A component that is neither is nothing; one that is both cannot say which
            // the player owes.
            if (hasItem && hasCurrency)
            {
                // This is the mutually-exclusive rule code from RuleCatalog.
                r.Add("VE_S1-010",
                    o,
                    "A trade component sets both \"item\" and \"currency\". It must set "
                    + "exactly one.",
                    r.FailImpact,
                    "Split it into two entries in the \"" + side + "\" array — one for the "
                    + "item, one for the currency.");
                return null;
            }

            if (!hasItem && !hasCurrency)
            {
                // This is the required-field code. The pointer aims at the missing "item" key
                // under this object.
                r.Add("VE_S1-001",
                    o,
                    "A trade component sets neither \"item\" nor \"currency\". It must set "
                    + "exactly one.",
                    r.FailImpact,
                    "Add \"item\": \"DeerHide\" with a \"count\", or \"currency\": "
                    + "\"alive:currency/coin\" with an \"amount\".",
                    pointer: JsonPointer.Child(JsonPointer.For(o), "item"));
                return null;
            }

            if (hasCurrency)
            {
                // A currency component may carry only "currency" and "amount".
                r.UnknownFields(o, CurrencyFields, what: "a currency component");

                // The reference must be of the Currency kind.
                AliveId? currency = r.Ref(o["currency"], "currency", AliveIdKind.Currency,
                    "The trade would ask for or hand over something other than what you "
                        + "meant.", o);
                // The amount ranges from 1 to one trillion and stays a long in TradeComponent.
                long? amount = r.RequiredLongInRange(o, "amount", 1, 1_000_000_000_000L,
                    purpose: "the amount",
                    impact: "The trade would ask for or hand over something other than what you "
                        + "meant.");

                // Both fields are read before this test, so a bad currency and a bad amount are
                // both reported.
                if (currency == null || amount == null)
                {
                    return null;
                }

                return TradeComponent.ForCurrency(currency.Value, amount.Value);
            }

            // An item component.
            if (isInput)
            {
                r.UnknownFields(o, InputItemFields, what: "an input item");
            }
            else
            {
                // "consume" on an output has no meaning — outputs are always given away — and
                // it is exactly the field an author would reach for when thinking about costs.
                // "Unknown field" would send them next to the one that looks right.
                JToken stray = o["consume"];

                if (stray != null)
                {
                    // This uses the unknown-field code but gives a message aimed at consume.
                    r.Add("VE_S1-005",
                        stray,
                        "\"consume\" only means something on an input, and is being ignored "
                        + "on an output.",
                        "Nothing changes for the player, but the file suggests a rule that "
                        + "does not exist.",
                        "Remove \"consume\" from this output.");
                    // The input field list includes consume, so the stray key is not reported a
                    // second time as unknown.
                    r.UnknownFields(o, InputItemFields, what: "an output item");
                }
                else
                {
                    r.UnknownFields(o, OutputItemFields, what: "an output item");
                }
            }

            string item = r.GameName(o["item"], "item", "an item's prefab name", "DeerHide",
                true, o);
            // Count is capped at MaxItemCount (10,000), which is why the later checked cast to int
            // cannot overflow.
            long? count = r.RequiredLongInRange(o, "count", 1, MaxItemCount, "the number of items",
                impact: "The trade would ask for or hand over something other than what you "
                    + "meant.");

            int? qualityMin = null;
            JToken quality = o["quality_min"];

            // Unlike the item and currency presence tests, an explicit JSON null here counts as
            // not set.
            if (quality != null && quality.Type != JTokenType.Null)
            {
                long? q = r.LongInRange(quality, "quality_min", 1,
                    10, impact: "The trade would ask for or hand over something "
                        + "other than what you meant.");
                // The value lies between 1 and 10 at this point, so the checked cast cannot
                // overflow.
                qualityMin = q == null ? (int?)null : checked((int)q.Value);

                if (qualityMin == null)
                {
                    // An invalid quality ends this component at once, so durability and consume
                    // are not read for it.
                    return null;
                }
            }

            double? durabilityMin = null;
            JToken durability = o["durability_min"];

            if (durability != null && durability.Type != JTokenType.Null)
            {
                // The durability minimum must lie between 0.0 and 1.0.
                durabilityMin = r.NumberInRange(durability, "durability_min", 0.0, 1.0, false,
                    impact: "The trade would ask for or hand over something other than what you "
                        + "meant.");

                if (durabilityMin == null)
                {
                    return null;
                }
            }

            // For outputs the short circuit gives true without reading consume. For inputs a
            // missing consume defaults to true, so opting out has to be explicit.
            bool consume = !isInput || r.OptionalBool(o, "consume", fallback: true);

            // Item and count are checked last, after the optional fields have had their chance to
            // report.
            if (item == null || count == null)
            {
                return null;
            }

            return TradeComponent.ForItem(
                item, checked((int)count.Value), qualityMin, durabilityMin, consume);
        }

        private static TradeLimit ReadLimit(FieldReader r, JObject root)
        {
            // The limit is optional; its example text is for the diagnostic when it has the wrong
            // shape.
            JObject limit = r.OptionalObject(root, "limit",
                "\"limit\": { \"count\": 4, \"window\": \"day\" }");

            if (limit == null)
            {
                return null;
            }

            r.UnknownFields(limit, LimitFields, what: "\"limit\"");

            // The count must lie between 1 and 100,000, small enough for the int cast below.
            long? count = r.RequiredLongInRange(limit, "count", 1, 100_000,
                "the number of trades allowed",
                impact: "Players could make this trade far more or far less often than you "
                    + "intended.");
            // The window is required and must be one of the names in Windows.
            string window = r.Enum(limit, "window", Windows, null, required: true,
                impact: "Players could make this trade far more or far less often than you "
                    + "intended.",
                what: "the reset window (ever, day or week)");
            // The clock is optional. The trailing ?? also turns a null result into "game".
            string clock = r.Enum(limit, "clock", Clocks, fallback: "game", required: false,
                impact: "Players could make this trade far more or far less often than you "
                    + "intended.",
                what: "which clock the day or week follows (game or real)") ?? "game";

            if (count == null || window == null)
            {
                return null;
            }

            // Any value other than "ever" or "day" falls to Week. With Windows holding three
            // names, that arm stands for "week".
            TradeLimitWindow w = window switch
            {
                "ever" => TradeLimitWindow.Ever,
                "day" => TradeLimitWindow.Day,
                _ => TradeLimitWindow.Week,
            };

            // Any clock other than "real" becomes the game clock.
            return new TradeLimit(checked((int)count.Value), w,
                clock == "real" ? Shops.LimitClock.Real : Shops.LimitClock.Game);
        }

        private static readonly string[] KindFields =
        {
            "description", "inputs", "outputs", "requirements", "requirement_hint", "limit",
            "cooldown_seconds", "available_at", "display_order",
        };

        // consume means something on an input and nothing on an output, so it is a field
        // of its own rather than one list shared by both.
        private static readonly string[] InputItemFields =
        {
            "item", "count", "quality_min", "durability_min", "consume",
        };

        /// <summary>
        /// An output item has no consume field, so a consume key on an output is reported by the
        /// branch in ReadComponent.
        /// </summary>
        private static readonly string[] OutputItemFields =
        {
            "item", "count", "quality_min", "durability_min",
        };

        private static readonly string[] CurrencyFields = { "currency", "amount" };
        private static readonly string[] LimitFields = { "count", "window", "clock" };
        /// <summary>
        /// These are the accepted spellings that ReadLimit passes to r.Enum for the clock;
        /// ReadLimit maps only "real" to the real clock.
        /// </summary>
        private static readonly string[] Clocks = { "game", "real" };
        private static readonly string[] Windows = { "ever", "day", "week" };
    }
}
