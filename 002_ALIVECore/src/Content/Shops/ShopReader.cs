/*
 * Validates one shop content file and builds a ShopDefinition from it, recording every problem in
 * a ValidationReport instead of stopping at the first one. Read parses the JSON and the shared
 * envelope, then reads the accepted currencies and the barter price list before anything else,
 * because entry prices and the sell policy are checked against them through a ShopContext. Each
 * helper reads one section and returns null when that section is unusable, still leaving its
 * errors in the report. Read returns a definition only when the call added no error, the envelope
 * was read and the entry list is not null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Shops
{
    /// <summary>Turns shop JSON into a <see cref="ShopDefinition"/>. Pure: no game classes involved.</summary>
    public static class ShopReader
    {
        /// <summary>Largest number of inventory lines one shop may carry.</summary>
        public const int MaxEntries = 512;

        /// <summary>Largest number of accepted currencies per shop.</summary>
        public const int MaxCurrencies = 16;

        /// <summary>Largest number of rungs on one barter price list's item ladder.</summary>
        public const int MaxLadder = 12;

        /// <summary>Largest number of per-item overrides one sell policy may carry.</summary>
        public const int MaxOverrides = 256;

        /// <summary>Highest value a VU price, ladder rung or credit limit may carry: one million.</summary>
        public const long MaxVu = 1_000_000L;

        /// <summary>Message shown when a shop shape parses but carries no message of its own.</summary>
        public const string DefaultClosedMessage = "I am closed at this time, come back another time.";

        /// <summary>Largest number of rows on a custom sell shape.</summary>
        public const int MaxSellItems = 160;

        /// <summary>Parses <paramref name="json"/>; problems land in <paramref name="report"/>.</summary>
        public static ShopDefinition Read(string pack, string file, string json, ValidationReport report)
        {
            // Null arguments are programming errors and throw; problems in the JSON itself are
            // never thrown but go into the report.
            if (pack == null) throw new ArgumentNullException(nameof(pack));
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (json == null) throw new ArgumentNullException(nameof(json));
            if (report == null) throw new ArgumentNullException(nameof(report));

            // The error count is taken before parsing so the final check can tell whether this
            // call added errors, even when the report already holds errors from other files.
            int before = report.ErrorCount;
            // When the text is not valid JSON the parser has already recorded why, so there is
            // nothing further to read.
            JObject root = ContentJson.Parse(json, pack, file, report);
            if (root == null)
                return null;

            // The two texts passed here are the impact wording this reader attaches to its
            // messages for this file.
            FieldReader r = new FieldReader(pack, file, "shop", report,
                "the merchant would have nothing to trade",
                "This shop would fail to load and the merchant would have nothing to trade.");
            // KindFields lists the shop-specific keys, so the envelope reader can tell them apart
            // from keys that belong to no part of a shop.
            ContentEnvelope envelope = EnvelopeReader.Read(r, root, AliveIdKind.Shop, KindFields);
            AliveId? owner = r.Ref(root["owner_npc"], "owner_npc", AliveIdKind.Npc,
                "The shop would not be tied to its merchant, and players would not find it by talking to them.");
            // The title falls back first to the envelope's display name and then to an empty
            // string, so it is never null even when the envelope failed to read.
            string windowTitle = r.OptionalText(root, "window_title", 48)
                                 ?? (envelope == null ? null : envelope.DisplayName) ?? string.Empty;
            string greeting = r.OptionalText(root, "greeting", 500) ?? string.Empty;

            // Accepted currencies are read early because the primary currency, every
            // currency-priced entry and the sell policy are all checked against this list.
            List<AliveId> accepted = r.RefList(root, "accepted_currencies", AliveIdKind.Currency, MaxCurrencies,
                "The shop would quote prices players cannot pay, or refuse money they expect it to take.");
            AliveId? primary = ReadPrimary(r, root, accepted,
                "The shop would quote prices players cannot pay, or refuse money they expect it to take.");
            // The barter price list is read before the entries, since a price given in "vu" is
            // rejected unless the shop has a "denomination".
            Denomination denomination = ReadDenomination(r, root);
            // The context bundles the reader, the root object, the accepted list and the price
            // list so that the entry and sell readers check against the same values.
            ShopContext context = new ShopContext(r, root, accepted, denomination);
            List<ShopEntry> entries = ReadEntries(context);
            // The sell policy receives the resolved primary currency, which it uses as the payout
            // currency when the policy names none of its own.
            SellPolicy sell = ReadSell(context, primary);
            List<AliveId> recipes = r.RefList(root, "barter_recipes", AliveIdKind.TradeRecipe, 128,
                "Trades you meant this merchant to offer would be missing from the trade window.");
            List<AliveId> rules = r.RefList(root, "price_rules", AliveIdKind.PriceRule, MaxCurrencies,
                "Discounts and surcharges you meant this shop to apply would not apply.");

            OpenHours hours = ReadHours(r, root);
            // An omitted message and one made only of whitespace both end up as the default, so
            // the closed message is never blank.
            string closedMessage = r.OptionalText(root, "closed_message", MaxSellItems) ?? DefaultClosedMessage;
            if (closedMessage.Trim().Length == 0) closedMessage = DefaultClosedMessage;
            // Both player lines are trimmed and default to empty strings, so the definition never
            // holds null for them.
            string playerLine = (r.OptionalText(root, "player_line", 80) ?? string.Empty).Trim();
            string playerLineClosed = (r.OptionalText(root, "player_line_closed", 80) ?? string.Empty).Trim();
            bool disableBankPayment = r.OptionalBool(root, "disable_bank_payment", false);
            Condition gates = ConditionReader.ReadOptional(r, root, "gates",
                "Players who should be let in could be turned away, or the reverse.");
            string gateDenied = r.OptionalText(root, "gate_denied_message", MaxSellItems) ?? "You're not welcome here.";
            RestockMode restockMode = ReadRestockMode(r, root);
            // The restock interval must lie between 60 seconds and 604800 seconds (seven days) and
            // defaults to 3600 when omitted.
            int restockInterval = r.OptionalIntInRange(root, "restock_interval_seconds", 60, 604800, 3600,
                "Stock would come back far sooner or far later than you intended.");
            ContainerBinding binding = ReadBinding(r, root);
            // The transaction cap ranges from 0 to one trillion and defaults to 0.
            long maxTransaction = r.OptionalLongInRange(root, "max_transaction_value", 0L, 1_000_000_000_000L, 0L,
                "A mispriced item could be bought or sold in quantities that damage the economy before anyone notices.");

            // This cross-check runs after both the entries and the binding are read, because it
            // needs both to spot container-stocked lines with no container to draw from.
            CheckContainerStock(r, root, entries, binding);

            // Every section has been read even when an earlier one failed, so one run reports all
            // problems; only now is any failure turned into a null result.
            if (report.ErrorCount > before || envelope == null || entries == null)
                return null;

            // The three extra settings are assigned through initialisers instead of constructor
            // arguments.
            return new ShopDefinition(envelope, owner, windowTitle, greeting, accepted, primary, denomination,
                entries, sell, recipes, rules, hours, closedMessage, gates, gateDenied,
                restockMode, restockInterval, binding, maxTransaction)
            {
                DisableBankPayment = disableBankPayment,
                PlayerLine = playerLine,
                PlayerLineClosed = playerLineClosed
            };
        }

        /// <summary>
        /// Resolves the currency prices are quoted in. When "primary_currency" is omitted the first
        /// accepted currency is used; with none accepted the result is null. For example, accepted
        /// ["coin", "gem"] and no primary gives "coin".
        /// </summary>
        private static AliveId? ReadPrimary(FieldReader r, JObject root, List<AliveId> accepted, string impact)
        {
            JToken token = root["primary_currency"];
            if (token == null || token.Type == JTokenType.Null)
                return accepted.Count > 0 ? (AliveId?)accepted[0] : null;
            // When Ref yields no id, its own message explains why, so this method adds nothing
            // further.
            AliveId? id = r.Ref(token, "primary_currency", AliveIdKind.Currency, impact);
            if (id == null)
                return null;
            // A primary currency the shop does not accept is reported and dropped, so later
            // readers never pay out in it.
            if (!accepted.Contains(id.Value))
            {
                r.Add("VE_S2-023", token,
                    "\"primary_currency\" is " + id.Value + ", but it is not in this shop's \"accepted_currencies\".",
                    "Prices would be quoted in a currency the shop will not take, so every purchase would fail.",
                    "Add \"" + id.Value + "\" to \"accepted_currencies\", or remove \"primary_currency\".");
                return null;
            }
            return id;
        }

        /// <summary>Reads the shop's barter price list. Null when the author omitted it.</summary>
        private static Denomination ReadDenomination(FieldReader r, JObject root)
        {
            // When "denomination" is absent the shop simply has no barter price list and null is
            // returned without an error.
            JObject o = r.OptionalObject(root, "denomination",
                "\"denomination\": { \"mode\": \"item_ladder\", \"ladder\": [ { \"item\": \"Wood\", \"vu\": 1 } ] }");
            if (o == null)
                return null;

            // Unknown keys are reported but do not stop the rest of the object from being read.
            r.UnknownFields(o, DenominationFields, "\"denomination\"");
            r.Enum(o, "mode", DenominationModes, "item_ladder", false,
                "Prices in value units could not be settled in items, so those lines could not be bought.",
                "the pricing mode");
            // Both fields accept only one value; they may be written out for clarity but never
            // changed.
            CheckFixed(r, o, "rounding", "up_to_ladder",
                "Design rule B-1: payment is rounded once, over the whole basket, and always up. Rounding any other way lets a player split a purchase to farm the difference.");
            CheckFixed(r, o, "change_policy", "credit_note",
                "Design rule B-1: overpayment is kept as a credit note for this shop only. Change in a tradeable item can be farmed by splitting purchases; keeping it silently cheats the player.");

            // "max_components" must be 1 to 5 and defaults to 3.
            int maxComponents = r.OptionalIntInRange(o, "max_components", 1, 5, 3,
                "Prices in value units could not be settled in items, so those lines could not be bought.");
            // An absent or JSON-null "credit_limit" stays null; any other value must lie in 0 to
            // MaxVu.
            long? creditLimit = o["credit_limit"] == null || o["credit_limit"].Type == JTokenType.Null
                ? (long?)null
                : r.OptionalLongInRange(o, "credit_limit", 0L, MaxVu, 0L,
                    "The credit limit could not be read, so the shop could not be used.");

            // The ladder is required and must hold 1 to MaxLadder rungs; without it no item price
            // can be settled.
            JArray ladderArray = r.Array(o, "ladder", 1, MaxLadder, true,
                "the items prices are paid in",
                "\"ladder\": [ { \"item\": \"Iron\", \"vu\": 27 }, { \"item\": \"Wood\", \"vu\": 1 } ]",
                "Prices in value units could not be settled in items, so those lines could not be bought.");
            if (ladderArray == null)
                return null;

            List<LadderStep> ladder = new List<LadderStep>();
            // Rungs keep being read after a bad one so every bad rung is reported in the same
            // pass; the flag then decides whether a Denomination is built at all.
            bool good = true;
            foreach (JToken step in ladderArray)
            {
                JObject s = step as JObject;
                if (s == null)
                {
                    r.WrongType(step, "ladder", "a list of objects with \"item\" and \"vu\"",
                        "{ \"item\": \"Wood\", \"vu\": 1 }");
                    good = false;
                    continue;
                }
                r.UnknownFields(s, LadderFields, "a ladder rung");
                string item = r.GameName(s["item"], "item", "an item's prefab name", "Wood", true, s);
                // Each rung's value must be at least 1 VU, so no item on the ladder is worth
                // nothing.
                long? vu = r.RequiredLongInRange(s, "vu", 1L, MaxVu, "its value in VU",
                    "Prices in value units could not be settled in items, so those lines could not be bought.");
                if (item == null || vu == null)
                {
                    good = false;
                    continue;
                }
                // Item names are compared by exact, case-sensitive match, so "Wood" and "wood"
                // count as two different rungs.
                if (ladder.Any(x => string.Equals(x.Item, item, StringComparison.Ordinal)))
                {
                    r.Add("VE_S1-009", s["item"], "The ladder lists \"" + item + "\" twice.",
                        "The two rungs could give the same item two different values, and only one would be used.",
                        "Keep one rung for \"" + item + "\".");
                    good = false;
                    continue;
                }
                ladder.Add(new LadderStep(item, vu.Value));
            }
            // A single bad rung voids the whole price list; vu-priced entries are still accepted
            // because HasDenomination looks only at the raw JSON, and the rung's own error keeps
            // the shop from loading.
            return good ? new Denomination(ladder, maxComponents, creditLimit) : null;
        }

        /// <summary>
        /// Checks a field that may only ever hold one fixed string. An absent or null field passes;
        /// any other value, including the same word in another case or a non-string, is reported
        /// with the reason in the message.
        /// </summary>
        private static void CheckFixed(FieldReader r, JObject o, string field, string only, string why)
        {
            JToken token = o[field];
            if (token == null || token.Type == JTokenType.Null)
                return;
            if (token.Type == JTokenType.String && string.Equals(FieldReader.Str(token), only, StringComparison.Ordinal))
                return;
            r.Add("VE_S1-006", token,
                "\"" + field + "\" is " + FieldReader.Describe(token) + ", but the only allowed value is \"" + only + "\". " + why,
                "Players could be overcharged, or could make money by splitting one purchase into many.",
                "Set \"" + field + "\": \"" + only + "\", or remove the field; that is the default.");
        }

        /// <summary>
        /// Reads the buy list. Returns an empty list when "buy_entries" is absent, null when it is
        /// present but unusable, and null when any single entry fails.
        /// </summary>
        private static List<ShopEntry> ReadEntries(ShopContext c)
        {
            FieldReader r = c.R;
            List<ShopEntry> result = new List<ShopEntry>();
            // The array is requested before the absence test so that a present but malformed value
            // is reported by the reader.
            JArray buy = r.Array(c.Root, "buy_entries", 0, MaxEntries, false, "what players can buy",
                "\"buy_entries\": [ { \"entry_id\": \"arrows_wood\", \"item\": \"ArrowWood\", \"price\": { \"vu\": 12 } } ]",
                "The merchant would have nothing to sell.");
            if (c.Root["buy_entries"] == null || c.Root["buy_entries"].Type == JTokenType.Null)
                return result;
            if (buy == null)
                return null;

            // Entry ids must be unique in the shop; this set is shared across every ReadEntry call
            // to catch duplicates.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            bool ok = true;
            for (int i = 0; i < buy.Count; i++)
            {
                // The array index is passed down so it can become the default display order.
                ShopEntry entry = ReadEntry(c, buy[i], i, ids);
                if (entry == null)
                    ok = false;
                else
                    result.Add(entry);
            }
            // The ladder-resolution check runs only when every entry parsed, since a partial list
            // would give a misleading median.
            if (ok)
                CheckLadderResolution(c, result);
            return ok ? result : null;
        }

        /// <summary>
        /// Reads one buy entry. It reads every field even after a failure so all problems surface
        /// together, then returns null if this entry added any error or if a required part is
        /// missing.
        /// </summary>
        private static ShopEntry ReadEntry(ShopContext c, JToken t, int index, HashSet<string> ids)
        {
            FieldReader r = c.R;
            JObject o = t as JObject;
            if (o == null)
            {
                r.WrongType(t, "buy_entries", "a list of objects",
                    "{ \"entry_id\": \"arrows_wood\", \"item\": \"ArrowWood\", \"price\": { \"vu\": 12 } }");
                return null;
            }
            // Errors are counted per entry so a problem in an optional field, which still yields a
            // default value, also rejects the entry.
            int before = r.Report.ErrorCount;
            r.UnknownFields(o, EntryFields, "a shop entry");

            string id = ReadEntryId(r, o, ids);
            string item = r.GameName(o["item"], "item", "an item's prefab name", "ArrowWood", true, o);
            // Count is 1 to 999, quality 1 to 4 and variant 0 to 15; each defaults to its lowest
            // value, 1, 1 and 0.
            int count = r.OptionalIntInRange(o, "count", 1, 999, 1,
                "This line would sell something other than what you meant, or at a different price.");
            int quality = r.OptionalIntInRange(o, "quality", 1, 4, 1,
                "This line would sell something other than what you meant, or at a different price.");
            int variant = r.OptionalIntInRange(o, "variant", 0, 15, 0,
                "This line would sell something other than what you meant, or at a different price.");
            // Durability is a fraction from 0.05 to 1.0 and is 1.0 when omitted; a bad value falls
            // back to 1.0 here, but its error still rejects the entry.
            double durability = 1.0;
            if (o["durability_pct"] != null && o["durability_pct"].Type != JTokenType.Null)
                durability = r.NumberInRange(o["durability_pct"], "durability_pct", 0.05, 1.0, false,
                    "This line would sell something other than what you meant, or at a different price.") ?? 1.0;
            ShopPrice price = ReadPrice(c, o);
            StockPolicy stock = ReadStock(r, o);
            Condition gates = ConditionReader.ReadOptional(r, o, "gates",
                "Players who should see this line could be locked out, or the reverse.");
            string hint = r.OptionalText(o, "gate_hint", 120);
            EntryLimit limit = ReadEntryLimit(r, o);
            // The default order is the entry's index in the array, so entries without
            // "display_order" keep the order they were written in.
            int order = r.OptionalIntInRange(o, "display_order", -100000, 100000, index,
                "Lines would be listed in an unpredictable order.");
            bool featured = r.OptionalBool(o, "featured", false);

            // A free entry with neither "gates" nor "limit_per_player" is reported. The message
            // points at "vu" or "amount", whichever key this price uses.
            if (price != null && price.IsFree && o["gates"] == null && o["limit_per_player"] == null)
            {
                r.Add("VE_S2-024", o["price"][price.Vu != null ? "vu" : "amount"],
                    "This entry costs 0 and has no \"gates\".",
                    "Any player can take unlimited copies for free. If it is sellable, they can sell it straight back — an infinite money loop.",
                    "Set a price above 0, add \"gates\" so only certain players can claim it, or add \"limit_per_player\": {\"count\": 1, \"window\": \"ever\"}.");
            }

            // Even when the price, stock and the rest parsed, any error added for this entry makes
            // it null.
            if (r.Report.ErrorCount > before || id == null || item == null || price == null || stock == null)
                return null;

            return new ShopEntry(id, item, count, quality, variant, durability, price, stock, gates, hint, limit, order, featured);
        }

        /// <summary>
        /// Reads and checks "entry_id". Returns null when it is missing, badly formed or already
        /// used by an earlier entry.
        /// </summary>
        private static string ReadEntryId(FieldReader r, JObject o, HashSet<string> ids)
        {
            string raw = r.RequiredString(o, "entry_id", "a stable name for this line");
            if (raw == null)
                return null;
            // A badly formed id gets a suggested replacement built by SuggestEntryId, so the
            // author can copy a valid id straight into the file.
            if (!IsEntryId(raw))
            {
                string suggested = SuggestEntryId(raw);
                r.Add("VE_S1-004", o["entry_id"],
                    "The entry_id \"" + FieldReader.Clip(raw) + "\" is not usable. Entry ids are 1 to 48 lower-case letters, digits or '_'.",
                    "Purchase limits and stock are kept per entry_id, so this line could not keep track of either.",
                    "Set \"entry_id\": \"" + suggested + "\".");
                return null;
            }
            // HashSet.Add returns false for an id already seen, which is how a duplicate is
            // detected without a separate lookup.
            if (!ids.Add(raw))
            {
                r.Add("VE_S1-009", o["entry_id"], "Two inventory entries share the entry_id \"" + raw + "\".",
                    "Purchase limits and stock would be shared between two different items, so buying one would empty the other.",
                    "Rename the second one, e.g. \"" + raw + "_2\".");
                return null;
            }
            return raw;
        }

        /// <summary>
        /// Builds a valid entry id from arbitrary text: letters and digits are lower-cased and
        /// kept, and each run of other characters becomes one underscore. For example "  Arrows
        /// Wood! " becomes "arrows_wood_" and then "arrows_wood" once the trailing underscore is
        /// trimmed.
        /// </summary>
        internal static string SuggestEntryId(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string trimmed = s.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // ToLowerInvariant keeps the result independent of the machine's culture;
                // non-ASCII letters fail the range test and become separators.
                char low = char.ToLowerInvariant(c);
                if ((low >= 'a' && low <= 'z') || (low >= '0' && low <= '9'))
                    sb.Append(low);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '_')
                    sb.Append('_');
                // Stopping at 48 characters keeps the suggestion within the length IsEntryId
                // allows.
                if (sb.Length >= 48) break;
            }
            string result = sb.ToString().Trim('_');
            // When nothing usable remains, for example with input "!!!", the example id
            // "arrows_wood" is suggested instead of an empty string.
            return result.Length == 0 ? "arrows_wood" : result;
        }

        /// <summary>
        /// Accepts 1 to 48 characters drawn only from ASCII lower-case letters, digits and '_';
        /// upper-case letters, '-' and spaces all fail.
        /// </summary>
        internal static bool IsEntryId(string s)
        {
            if (s.Length < 1 || s.Length > 48)
                return false;
            foreach (char c in s)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                if (!ok)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads an entry's price, which is either a currency amount or a VU value and never both.
        /// Returns null when the price is missing, badly shaped, names an unaccepted currency, or
        /// uses VU in a shop without a "denomination".
        /// </summary>
        private static ShopPrice ReadPrice(ShopContext c, JObject entry)
        {
            FieldReader r = c.R;
            JToken token = entry["price"];
            if (token == null || token.Type == JTokenType.Null)
            {
                r.Missing(entry, "price", "a price");
                return null;
            }
            JObject o = token as JObject;
            if (o == null)
            {
                r.WrongType(token, "price", "an object with a currency and amount, or with vu",
                    "\"price\": { \"currency\": \"alive:currency/coin\", \"amount\": 12 }");
                return null;
            }
            // Presence is tested on the key, so a key written with a JSON null value still counts
            // as set for the exactly-one rule.
            bool hasCurrency = o["currency"] != null;
            bool hasVu = o["vu"] != null;
            if (hasCurrency == hasVu)
            {
                if (hasCurrency)
                {
                    r.Add("VE_S1-010", o, "This price sets both \"currency\" and \"vu\". It must set exactly one.",
                        "The line would show a price the player has no way to pay, and buying would fail.",
                        "Keep \"currency\" and \"amount\" to price it in a currency, or keep \"vu\" to price it in barter points through the shop's barter price list (its ladder).");
                }
                else
                {
                    // The extra pointer points the message at where "vu" would go, since the key
                    // it asks for does not exist yet.
                    r.Add("VE_S1-001", o, "This price sets neither \"currency\" nor \"vu\".",
                        "The line would show a price the player has no way to pay, and buying would fail.",
                        "Add \"vu\": 12 to price it in barter points through the shop's barter price list (its ladder), or \"currency\" and \"amount\" to price it in a currency.",
                        null, JsonPointer.Child(JsonPointer.For(o), "vu"));
                }
                return null;
            }

            // Per-line price rules are read for both kinds of price, before the branch.
            List<AliveId> rules = r.RefList(o, "rules", AliveIdKind.PriceRule, MaxCurrencies,
                "Discounts or surcharges you meant for this line would not apply.");

            if (hasVu)
            {
                r.UnknownFields(o, VuPriceFields, "a value-unit price");
                // A VU price may be 0, unlike a ladder rung; a 0 price then falls under the
                // free-entry check in ReadEntry.
                long? vu = r.RequiredLongInRange(o, "vu", 0L, MaxVu, "the price in VU",
                    "The line would show a price the player has no way to pay, and buying would fail.");
                if (vu == null)
                    return null;
                // This tests that the author wrote a "denomination", not that it parsed; a broken
                // one has already reported its own errors.
                if (!c.HasDenomination)
                {
                    r.Add("VE_S1-001", o["vu"], "This line is priced in barter points (\"vu\"), but the shop has no barter price list (\"denomination\") to turn them into items the player pays with.",
                        "The line would show a price the player has no way to pay, and buying would fail.",
                        "Add a barter price list (a \"denomination\" with an item ladder) to the shop, or price this line with \"currency\" and \"amount\".",
                        null, JsonPointer.Child(JsonPointer.For(c.Root), "denomination"));
                    return null;
                }
                // A VU price carries no currency and an amount of 0.
                return new ShopPrice(null, 0L, vu.Value, rules);
            }

            r.UnknownFields(o, CurrencyPriceFields, "a currency price");
            AliveId? currency = r.Ref(o["currency"], "currency", AliveIdKind.Currency,
                "The line would show a price the player has no way to pay, and buying would fail.", o);
            // A currency amount may range from 0 to one trillion.
            long? amount = r.RequiredLongInRange(o, "amount", 0L, 1_000_000_000_000L, "the amount",
                "The line would show a price the player has no way to pay, and buying would fail.");
            if (currency == null || amount == null)
                return null;
            // The suggested fix depends on whether the shop accepts any currency at all; with none
            // it points to VU pricing instead.
            if (!c.Accepted.Contains(currency.Value))
            {
                r.Add("VE_S2-023", o["currency"],
                    "This entry is priced in " + currency.Value + ", but the shop only accepts " + c.AcceptedList + ".",
                    "The line would show a price the player has no way to pay, and buying would fail with an error.",
                    "Add \"" + currency.Value + "\" to the shop's \"accepted_currencies\", or price this entry in " +
                    (c.Accepted.Count > 0 ? "a currency the shop accepts" : "VU through a \"denomination\"") + ".");
                return null;
            }
            return new ShopPrice(currency, amount.Value, null, rules);
        }

        /// <summary>
        /// Reads an entry's stock. Absent or null "stock" means unlimited stock with the remaining
        /// count shown; a present but unusable value yields null, which rejects the entry.
        /// </summary>
        private static StockPolicy ReadStock(FieldReader r, JObject entry)
        {
            JObject o = r.OptionalObject(entry, "stock", "\"stock\": { \"mode\": \"limited\", \"initial\": 12 }");
            if (entry["stock"] == null || entry["stock"].Type == JTokenType.Null)
                return StockPolicy.Infinite;
            if (o == null)
                return null;

            r.UnknownFields(o, StockFields, "\"stock\"");
            // Mode defaults to "infinite" when omitted; a value outside StockModes yields null.
            string mode = r.Enum(o, "mode", StockModes, "infinite", false,
                "Stock would run out, or never run out, differently from what you intended.", "the stock mode");
            if (mode == null)
                return null;
            bool show = r.OptionalBool(o, "show_remaining", true);

            // Settings that only matter for limited stock are reported when written for another
            // mode, because they would otherwise be silently ignored.
            if (!string.Equals(mode, "limited", StringComparison.Ordinal))
            {
                foreach (string limitedOnly in LimitedOnlyFields)
                {
                    JToken stray = o[limitedOnly];
                    if (stray != null)
                        r.Add("VE_S1-005", stray,
                            "\"" + limitedOnly + "\" only applies when \"mode\" is \"limited\", and is being ignored because the mode is \"" + mode + "\".",
                            "The line would not behave the way this setting suggests, and nothing else would tell you so.",
                            "Remove \"" + limitedOnly + "\", or set \"mode\": \"limited\".");
                }
                // Container stock carries no counts of its own. Infinite stock reuses the shared
                // Infinite policy unless "show_remaining" is false, which needs its own instance.
                return string.Equals(mode, "container", StringComparison.Ordinal)
                    ? new StockPolicy(StockMode.Container, 0, 0, 0, null, show)
                    : (show ? StockPolicy.Infinite : new StockPolicy(StockMode.Infinite, 0, 0, 0, null, false));
            }

            // For limited stock the starting amount is required, from 0 to 9999.
            long? initial = r.RequiredLongInRange(o, "initial", 0L, 9999L, "the starting stock",
                "Stock would run out, or never run out, differently from what you intended.");
            if (initial == null)
                return null;
            long max = initial.Value;
            JToken maxToken = o["max"];
            // "max" may not be below "initial" and defaults to it. For example, {"mode":
            // "limited", "initial": 12} gives initial 12, max 12 and restock amount 12 with no
            // interval of its own.
            if (maxToken != null && maxToken.Type != JTokenType.Null)
            {
                long? v = r.LongInRange(maxToken, "max", initial.Value, 9999L,
                    "Stock would run out, or never run out, differently from what you intended.");
                if (v == null)
                    return null;
                max = v.Value;
            }
            // The restock amount defaults to the starting amount; the checked cast cannot overflow
            // because initial is at most 9999.
            int restockAmount = r.OptionalIntInRange(o, "restock_amount", 0, 9999,
                checked((int)initial.Value), "Stock would run out, or never run out, differently from what you intended.");
            int? restockInterval = null;
            JToken intervalToken = o["restock_interval_seconds"];
            if (intervalToken != null && intervalToken.Type != JTokenType.Null)
            {
                // The entry's own interval must be 60 to 604800 seconds; it stays null when
                // omitted.
                int? v = r.LongInRange(intervalToken, "restock_interval_seconds", 60L, 604800L,
                    "Stock would run out, or never run out, differently from what you intended.") is long l
                    ? (int?)checked((int)l) : null;
                if (v == null)
                    return null;
                restockInterval = v;
            }
            // All three counts are at most 9999 by now, so the checked casts here always fit in an
            // int.
            return checked(new StockPolicy(StockMode.Limited, (int)initial.Value, (int)max, restockAmount,
                restockInterval, show));
        }

        /// <summary>
        /// Reads "limit_per_player". Returns null when it is absent or unusable; "count" is 1 to
        /// 100000, "window" is required and "clock" defaults to "game".
        /// </summary>
        private static EntryLimit ReadEntryLimit(FieldReader r, JObject entry)
        {
            JObject o = r.OptionalObject(entry, "limit_per_player",
                "\"limit_per_player\": { \"count\": 1, \"window\": \"day\" }");
            if (o == null)
                return null;
            r.UnknownFields(o, LimitFields, "\"limit_per_player\"");
            long? count = r.RequiredLongInRange(o, "count", 1L, 100000L,
                "the number of purchases allowed", "One player could empty the shelf, or players could be refused purchases they should be allowed.");
            string window = r.Enum(o, "window", LimitWindows, null, true,
                "One player could empty the shelf, or players could be refused purchases they should be allowed.", "the reset window (ever, day or restock)");
            string clock = r.Enum(o, "clock", Clocks, "game", false,
                "One player could empty the shelf, or players could be refused purchases they should be allowed.", "which clock the day follows (game or real)") ?? "game";
            // The count and window are checked only after all three fields are read, so a bad
            // count and a bad window are reported together.
            if (count == null || window == null)
                return null;
            // Any window other than "ever" or "day" maps to Restock; Enum has already limited the
            // value to LimitWindows.
            EntryLimitWindow w = string.Equals(window, "ever", StringComparison.Ordinal) ? EntryLimitWindow.Ever
                : (string.Equals(window, "day", StringComparison.Ordinal) ? EntryLimitWindow.Day : EntryLimitWindow.Restock);
            return new EntryLimit(checked((int)count.Value), w,
                string.Equals(clock, "real", StringComparison.Ordinal) ? LimitClock.Real : LimitClock.Game);
        }

        /// <summary>
        /// Warns when the cheapest ladder item is too coarse for the shop's prices. It takes the
        /// median of all positive VU prices, using the lower middle for an even count, and reports
        /// when the smallest rung is worth more than a twentieth of it. With prices 10, 40 and 200
        /// the median is 40, so a 1 VU rung passes (20 is not above 40) but a 27 VU rung is
        /// reported (540 is above 40).
        /// </summary>
        private static void CheckLadderResolution(ShopContext c, List<ShopEntry> entries)
        {
            // The denomination here is the parsed one, so the check is skipped when the price list
            // failed to read.
            if (c.Denomination == null)
                return;
            // Zero-priced and currency-priced entries are left out, so free lines do not pull the
            // median down.
            List<long> vus = entries.Where(e => e.Price.Vu != null && e.Price.Vu.Value > 0L)
                                    .Select(e => e.Price.Vu.Value).OrderBy(v => v).ToList();
            if (vus.Count == 0)
                return;
            long median = vus[(vus.Count - 1) / 2];
            LadderStep smallest = c.Denomination.Ladder.OrderBy(s => s.Vu).First();
            // Comparing smallest times 20 with the median is the 5% rule from the message without
            // division; the checked multiply cannot overflow since a rung is at most MaxVu.
            if (checked(smallest.Vu * 20L) <= median)
                return;
            c.R.Add("VE_ECON-011",
                    c.Root["denomination"]["ladder"],
                    string.Format(CultureInfo.InvariantCulture,
                        "The smallest item on this shop's ladder, {0}, is worth {1} VU, which is more than 5% of the shop's median price ({2} VU).",
                        smallest.Item, smallest.Vu, median),
                    "Players would routinely overpay by up to a whole " + smallest.Item + " per purchase. The difference is kept as shop credit, but it feels like being short-changed.",
                    "Add a cheaper item to the ladder, such as { \"item\": \"Wood\", \"vu\": 1 }.");
        }

        /// <summary>
        /// Reads the policy for what the merchant buys from players. Returns null when
        /// "sell_policy" is absent or when any of its parts fails; it keeps reading after a failure
        /// so every problem is reported.
        /// </summary>
        private static SellPolicy ReadSell(ShopContext c, AliveId? primary)
        {
            FieldReader r = c.R;
            JObject o = r.OptionalObject(c.Root, "sell_policy",
                "\"sell_policy\": { \"enabled\": true, \"allow\": [ { \"any_item\": true } ] }");
            if (o == null)
                return null;

            r.UnknownFields(o, SellFields, "\"sell_policy\"");
            // A written policy is enabled unless it says otherwise.
            bool enabled = r.OptionalBool(o, "enabled", true);

            AliveId? currency = null;
            JToken currencyToken = o["currency"];
            if (currencyToken != null && currencyToken.Type != JTokenType.Null)
            {
                currency = r.Ref(currencyToken, "currency", AliveIdKind.Currency,
                    "The merchant would pay players a different amount from the one you meant, which can be farmed.");
                // A payout currency the shop does not accept is reported and cleared, so the
                // policy never stores it.
                if (currency != null && !c.Accepted.Contains(currency.Value))
                {
                    r.Add("VE_S2-023", currencyToken,
                        "The merchant pays in " + currency.Value + ", but the shop only accepts " + c.AcceptedList + ".",
                        "Players would be paid in money this merchant will not take back, which is confusing at best.",
                        "Add \"" + currency.Value + "\" to \"accepted_currencies\", or remove \"currency\" to pay in the shop's primary currency.");
                    currency = null;
                }
            }
            else
            {
                // With no currency of its own the policy pays in the shop's primary currency,
                // which may itself be null.
                currency = primary;
            }

            // An enabled policy with no currency, no barter price list and an empty accepted list
            // has no way to pay players, so it is an error; a disabled policy is not checked.
            if (enabled && currency == null && !c.HasDenomination && c.Accepted.Count == 0)
            {
                r.Add("VE_S1-001", o, "The merchant buys from players, but the shop takes no currency and has no barter price list (\"denomination\") to pay in items.",
                    "The merchant would accept items and have nothing to pay with.",
                    "Add a barter price list (a \"denomination\" item ladder) to pay in items, add a currency to \"accepted_currencies\", or set \"enabled\": false.",
                    null, JsonPointer.Child(JsonPointer.For(o), "currency"));
            }

            double? rate = null;
            JToken rateToken = o["rate"];
            if (rateToken != null && rateToken.Type != JTokenType.Null)
            {
                // The sell rate is a number from 0 to 2.
                rate = r.NumberInRange(rateToken, "rate", 0.0, 2.0, false,
                    "The merchant would pay players a different amount from the one you meant, which can be farmed.");
            }

            // When "allow" is omitted the merchant may buy any item; an omitted "deny" refuses
            // nothing.
            List<ItemSelector> allow = SelectorReader.ReadList(r, o, "allow",
                new List<ItemSelector>(new[] { ItemSelector.Any }),
                "The merchant would pay players a different amount from the one you meant, which can be farmed.");
            List<ItemSelector> deny = SelectorReader.ReadList(r, o, "deny", new List<ItemSelector>(),
                "The merchant would pay players a different amount from the one you meant, which can be farmed.");

            Dictionary<string, SellOverride> overrides = ReadOverrides(r, o,
                "The merchant would pay players a different amount from the one you meant, which can be farmed.");
            long? budget = null;
            JToken budgetToken = o["daily_budget"];
            if (budgetToken != null && budgetToken.Type != JTokenType.Null)
            {
                // An integer 0 is rejected with its own message; any other value must lie in 1 to
                // one trillion, and null budget means the field was omitted.
                if (budgetToken.Type == JTokenType.Integer && (long)budgetToken == 0L)
                {
                    r.Add("VE_S1-003", budgetToken,
                        "\"daily_budget\" is 0. Earlier drafts used 0 to mean unlimited, but a merchant's daily purse is always bounded.",
                        "An unlimited purse lets one player with a duplication cheat drain unlimited value through this merchant every day.",
                        "Set \"daily_budget\" to the most this merchant should pay out per day, or remove it to use the server preset's value.");
                }
                else
                {
                    // When this range check fails the budget stays null, and the error still makes
                    // Read reject the shop.
                    budget = r.LongInRange(budgetToken, "daily_budget", 1L, 1_000_000_000_000L,
                        "The merchant would pay players a different amount from the one you meant, which can be farmed.");
                }
            }
            // Items below this quality are not bought; it is 1 to 4 and defaults to 1.
            int minQuality = r.OptionalIntInRange(o, "min_quality", 1, 4, 1,
                "The merchant would pay players a different amount from the one you meant, which can be farmed.");
            string refuse = r.OptionalText(o, "refuse_message", 120) ?? "I've no use for that.";

            // The mode, biomes and item rows come back together with a flag saying whether they
            // read cleanly.
            var choice = ReadSellChoice(c, o, enabled,
                "The merchant would pay players a different amount from the one you meant, which can be farmed.");
            SellMode mode = choice.Mode;
            List<string> biomes = choice.Biomes;
            List<SellItemRule> items = choice.Items;
            bool good = choice.Good;
            int? dailyLimit = null;
            JToken limitToken = o["daily_limit"];
            if (limitToken != null && limitToken.Type != JTokenType.Null)
            {
                // A policy-wide daily limit is 1 to 100000 and stays null when omitted.
                long? l = r.LongInRange(limitToken, "daily_limit", 1L, 100000L,
                    "The merchant would pay players a different amount from the one you meant, which can be farmed.");
                if (l == null)
                    good = false;
                else
                    dailyLimit = checked((int)l.Value);
            }

            // Any unusable piece nulls the whole policy; the messages for each piece are already
            // in the report.
            if (allow == null || deny == null || overrides == null || !good)
                return null;
            // The mode, biomes, items and daily limit are set through initialisers after
            // construction.
            return new SellPolicy(enabled, currency, rate, allow, deny, overrides, budget, minQuality, refuse)
            {
                Mode = mode,
                Biomes = biomes,
                Items = items,
                DailyLimit = dailyLimit
            };
        }

        /// <summary>Reads which items a custom sell shape buys.</summary>
        private static (SellMode Mode, List<string> Biomes, List<SellItemRule> Items, bool Good) ReadSellChoice(
            ShopContext c, JObject o, bool enabled, string impact)
        {
            // Reads what a custom sell shape buys. The returned flag is false when a message was
            // reported; the lists stay empty unless the matching mode read cleanly.
            FieldReader r = c.R;
            List<SellItemRule> items = new List<SellItemRule>();
            List<string> biomes = new List<string>();
            // With no "mode" the policy relies on its allow and deny selectors alone.
            if (o["mode"] == null || o["mode"].Type == JTokenType.Null)
                return (SellMode.Selectors, biomes, items, true);

            string name = r.EnumValue(o["mode"], "mode", SellModes, impact);
            if (name == null)
                return (SellMode.Unset, biomes, items, false);
            // "unset" maps to SellMode.Unset, as does any name other than "biome" or "items".
            SellMode mode = name == "biome" ? SellMode.Biome : (name == "items" ? SellMode.Items : SellMode.Unset);

            bool hasBiome = o["biome"] != null && o["biome"].Type != JTokenType.Null;
            // Only a non-empty "items" array counts as present, so an empty list next to a biome
            // is not a conflict.
            bool hasItems = o["items"] is JArray arr0 && arr0.Count > 0;
            // An unset mode is acceptable only while the policy is disabled; an enabled merchant
            // must say what it buys.
            if (mode == SellMode.Unset)
            {
                if (!enabled)
                    return (mode, biomes, items, true);
                r.Add("VE_S1-001", o["mode"], "The merchant buys from players, but what they buy has not been chosen.",
                    "Players could not sell this merchant anything.",
                    "Choose \"mode\": \"biome\" with a \"biome\" to buy what drops there, or \"mode\": \"items\" with the \"items\" they buy.");
                return (mode, biomes, items, false);
            }
            // Each mode must come alone; a biome together with a non-empty item list is rejected,
            // and the fix named depends on which mode was chosen.
            if ((mode == SellMode.Biome && hasItems) || (mode == SellMode.Items && hasBiome))
            {
                r.Add("VE_S1-010", o, "The merchant buys either what drops in a biome or the items listed, not both.",
                    "One of the two would be ignored, and players would be told the wrong thing.",
                    mode == SellMode.Biome
                        ? "Remove \"items\", or set \"mode\": \"items\" and remove \"biome\"."
                        : "Remove \"biome\", or set \"mode\": \"biome\" and remove \"items\".");
                return (mode, biomes, items, false);
            }

            if (mode == SellMode.Biome)
            {
                if (!hasBiome)
                {
                    r.Missing(o, "biome", "the biome (or biomes) whose drops the merchant buys");
                    return (mode, biomes, items, false);
                }
                List<string> names = new List<string>();
                // "biome" may be a single value or a list; a single value is wrapped so both forms
                // go through the same loop.
                List<JToken> tokens = o["biome"] is JArray a1 ? a1.ToList() : new List<JToken>(new[] { o["biome"] });
                // The list may hold 1 up to as many entries as there are known biomes.
                if (tokens.Count == 0 || tokens.Count > ConditionReader.Biomes.Length)
                {
                    r.WrongType(o["biome"], "biome", "a biome, or a list of 1 to " +
                        ConditionReader.Biomes.Length.ToString(CultureInfo.InvariantCulture) + " biomes",
                        "\"biome\": [ \"Meadows\", \"BlackForest\" ]");
                    return (mode, biomes, items, false);
                }
                bool allKnown = true;
                foreach (JToken tok in tokens)
                {
                    string named = r.EnumValue(tok, "biome", ConditionReader.Biomes, impact);
                    // A biome listed twice is kept once; an unknown biome is reported and the
                    // names list is then discarded.
                    if (named == null) allKnown = false;
                    else if (!names.Contains(named)) names.Add(named);
                }
                return (mode, allKnown ? names : biomes, items, allKnown);
            }

            // In items mode the list holds 0 to MaxSellItems rows and may be omitted.
            JArray list = r.Array(o, "items", 0, MaxSellItems, false, "the items the merchant buys",
                "\"items\": [ { \"item\": \"DeerHide\" } ]", impact);
            // An absent or null "items" is fine and leaves the list empty; a present but unusable
            // value has been reported and fails.
            if (list == null)
                return (mode, biomes, items, o["items"] == null || o["items"].Type == JTokenType.Null);
            bool good = true;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (JToken t in list)
            {
                JObject row = t as JObject;
                if (row == null)
                {
                    r.WrongType(t, "items", "a list of objects", "{ \"item\": \"DeerHide\" }");
                    good = false;
                    continue;
                }
                r.UnknownFields(row, SellItemFields, "an item the merchant buys");
                string item = r.GameName(row["item"], "item", "an item's prefab name", "DeerHide", true, row);
                if (item == null) { good = false; continue; }
                // A duplicate item row is reported and skipped so the first row for that item
                // stays in effect.
                if (!seen.Add(item))
                {
                    r.Add("VE_S1-009", row, "\"" + item + "\" is listed twice among the items the merchant buys.",
                        impact, "Keep one row for \"" + item + "\".");
                    good = false;
                    continue;
                }
                long? amount = null;
                JToken amountToken = row["amount"];
                // A row's own amount is 0 to one trillion and stays null when omitted.
                if (amountToken != null && amountToken.Type != JTokenType.Null)
                {
                    amount = r.LongInRange(amountToken, "amount", 0L, 1_000_000_000_000L, impact);
                    if (amount == null) good = false;
                }
                AliveId? currency = null;
                JToken currencyToken = row["currency"];
                if (currencyToken != null && currencyToken.Type != JTokenType.Null)
                {
                    currency = r.Ref(currencyToken, "currency", AliveIdKind.Currency, impact);
                    // A row may pay in its own currency, but only one the shop accepts; otherwise
                    // the row is still added but the result is marked as failed.
                    if (currency != null && !c.Accepted.Contains(currency.Value))
                    {
                        r.Add("VE_S2-023", currencyToken, "The merchant pays for \"" + item + "\" in " + currency.Value + ", but the shop only accepts " + c.AcceptedList + ".",
                            "Players would be paid in money this merchant will not take back, which is confusing at best.",
                            "Add \"" + currency.Value + "\" to \"accepted_currencies\", or remove the row's \"currency\" to pay in the shop's.");
                        good = false;
                    }
                }
                int? rowLimit = null;
                JToken rowLimitToken = row["daily_limit"];
                // A row's own daily limit is 1 to 100000 and stays null when omitted.
                if (rowLimitToken != null && rowLimitToken.Type != JTokenType.Null)
                {
                    long? l = r.LongInRange(rowLimitToken, "daily_limit", 1L, 100000L, impact);
                    if (l == null) good = false;
                    else rowLimit = checked((int)l.Value);
                }
                items.Add(new SellItemRule(item, amount, currency, rowLimit));
            }
            return (mode, biomes, items, good);
        }

        /// <summary>
        /// Reads "per_item_overrides", an object keyed by item prefab name. Returns an empty map
        /// when it is absent and null when it is unusable, holds more than MaxOverrides items or
        /// any row fails.
        /// </summary>
        private static Dictionary<string, SellOverride> ReadOverrides(FieldReader r, JObject sell, string impact)
        {
            Dictionary<string, SellOverride> result = new Dictionary<string, SellOverride>(StringComparer.Ordinal);
            JObject o = r.OptionalObject(sell, "per_item_overrides",
                "\"per_item_overrides\": { \"AmberPearl\": { \"amount\": 80 } }");
            if (sell["per_item_overrides"] == null || sell["per_item_overrides"].Type == JTokenType.Null)
                return result;
            if (o == null)
                return null;
            // The size cap is checked before any row, so an oversized object is rejected without
            // reporting each row.
            if (o.Count > MaxOverrides)
            {
                r.Add("VE_S1-003", o, string.Format(CultureInfo.InvariantCulture,
                        "\"per_item_overrides\" has {0} items. The maximum is {1}.", o.Count, MaxOverrides),
                    impact, "Use \"allow\", \"deny\" and price rules for groups of items, and keep overrides for the few that need a hand-set price.");
                return null;
            }
            bool good = true;
            foreach (JProperty p in o.Properties())
            {
                // Keys are checked with the same prefab-name rule as item fields elsewhere, since
                // here the item name is the key itself.
                if (!FieldReader.IsGameName(p.Name))
                {
                    r.Add("VE_S1-002", p, "\"" + FieldReader.Clip(p.Name) + "\" cannot be an item's prefab name: names are 1 to 128 characters with no spaces at either end and no invisible characters.",
                        impact, "Use the item's prefab name exactly as the game spells it, for example \"AmberPearl\".");
                    good = false;
                    continue;
                }
                JObject row = p.Value as JObject;
                if (row == null)
                {
                    r.WrongType(p.Value, p.Name, "an object with \"amount\" or \"rate\"",
                        "\"" + p.Name + "\": { \"amount\": 80 }");
                    good = false;
                    continue;
                }
                r.UnknownFields(row, OverrideFields, "a sell override");
                bool hasAmount = row["amount"] != null;
                bool hasRate = row["rate"] != null;
                // Each override sets exactly one of "amount" or "rate"; the code and the pointer
                // differ between setting both and setting neither.
                if (hasAmount == hasRate)
                {
                    r.Add(hasAmount ? "VE_S1-010" : "VE_S1-001", row,
                        hasAmount
                            ? "The override for \"" + p.Name + "\" sets both \"amount\" and \"rate\". It must set exactly one."
                            : "The override for \"" + p.Name + "\" sets neither \"amount\" nor \"rate\".",
                        impact, "Write { \"amount\": 80 } for a fixed price, or { \"rate\": 0.5 } for a share of the item's value.",
                        null, hasAmount ? null : JsonPointer.Child(JsonPointer.For(row), "amount"));
                    good = false;
                    continue;
                }
                if (hasAmount)
                {
                    // A fixed amount is 0 to one trillion and a rate is 0 to 2; a failed value
                    // skips the row and marks the whole map as failed.
                    long? amount = r.LongInRange(row["amount"], "amount", 0L, 1_000_000_000_000L, impact);
                    if (amount == null) { good = false; continue; }
                    result.Add(p.Name, new SellOverride(amount.Value, null));
                }
                else
                {
                    double? rate = r.NumberInRange(row["rate"], "rate", 0.0, 2.0, false, impact);
                    if (rate == null) { good = false; continue; }
                    result.Add(p.Name, new SellOverride(null, rate.Value));
                }
            }
            return good ? result : null;
        }

        /// <summary>
        /// Reads "open_hours". Returns null when it is absent or unusable; both hours are required
        /// numbers from 0 to 24.
        /// </summary>
        private static OpenHours ReadHours(FieldReader r, JObject root)
        {
            JObject o = r.OptionalObject(root, "open_hours", "\"open_hours\": { \"from\": 6, \"to\": 21 }");
            if (o == null)
                return null;
            r.UnknownFields(o, HoursFields, "\"open_hours\"");
            double? from = r.NumberInRange(o["from"], "from", 0.0, 24.0, false,
                "The shop would open and close at the wrong times.", o, "the opening hour");
            double? to = r.NumberInRange(o["to"], "to", 0.0, 24.0, false,
                "The shop would open and close at the wrong times.", o, "the closing hour");
            if (from == null || to == null)
                return null;
            // Equal hours are rejected because the shop would never open; "from" may exceed "to",
            // as in 18 to 2, to span midnight.
            if (from.Value == to.Value)
            {
                r.Add("VE_S1-003", o["to"], "\"from\" and \"to\" are the same hour, so the shop is never open.",
                    "The shop would open and close at the wrong times.",
                    "Set \"to\" to a different hour, or remove \"open_hours\" to keep the shop open all day. Hours may wrap past midnight, for example from 18 to 2.");
                return null;
            }
            return new OpenHours(from.Value, to.Value);
        }

        /// <summary>
        /// Maps "restock_mode" to the enum; an omitted, rejected or unmatched value falls to the
        /// Interval case.
        /// </summary>
        private static RestockMode ReadRestockMode(FieldReader r, JObject root)
        {
            string name = r.Enum(root, "restock_mode", RestockModes, "interval", false,
                "Stock would come back on a different rhythm from the one you intended.", "the restock mode");
            switch (name)
            {
                case "daily": return RestockMode.Daily;
                case "never": return RestockMode.Never;
                case "manual": return RestockMode.Manual;
                default: return RestockMode.Interval;
            }
        }

        /// <summary>
        /// Reads "container_binding". Returns null when it is absent or when the hint, prefab or
        /// sync mode is unusable.
        /// </summary>
        private static ContainerBinding ReadBinding(FieldReader r, JObject root)
        {
            JObject o = r.OptionalObject(root, "container_binding",
                "\"container_binding\": { \"zdo_hint\": 0, \"prefab\": \"piece_chest_wood\", \"sync\": \"two_way\" }");
            if (o == null)
                return null;
            r.UnknownFields(o, BindingFields, "\"container_binding\"");

            // The hint may be any 64-bit integer, but it is required.
            long? zdo = r.RequiredLongInRange(o, "zdo_hint", long.MinValue, long.MaxValue,
                "which container in the world",
                "The shop's stock would not follow the chest you meant, so restocking by filling it would not work.");
            string prefab = r.GameName(o["prefab"], "prefab", "the container's prefab name",
                "piece_chest_wood", true, o);
            // Sync defaults to "two_way", which becomes true in the binding; "read_only" becomes
            // false.
            string sync = r.Enum(o, "sync", SyncModes, "two_way", false,
                "The shop's stock would not follow the chest you meant, so restocking by filling it would not work.",
                "the sync mode");
            if (zdo == null || prefab == null || sync == null)
                return null;
            return new ContainerBinding(zdo.Value, prefab, string.Equals(sync, "two_way", StringComparison.Ordinal));
        }

        /// <summary>
        /// Reports each container-stocked entry in a shop that has no container binding. It is
        /// skipped when entries failed, and also when "container_binding" was written but failed,
        /// since that failure was already reported.
        /// </summary>
        private static void CheckContainerStock(FieldReader r, JObject root, List<ShopEntry> entries, ContainerBinding binding)
        {
            if (entries == null || binding != null || root["container_binding"] != null)
                return;
            JArray buy = root["buy_entries"] as JArray;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Stock.Mode != StockMode.Container)
                    continue;
                // The entry is found again in the raw JSON by its id so the message can point at
                // its "stock.mode"; failing that, it points at where "container_binding" belongs
                // on the root.
                JToken token = buy == null ? null
                    : buy.OfType<JObject>().FirstOrDefault(e => string.Equals((string)e["entry_id"], entries[i].EntryId, StringComparison.Ordinal))?["stock"]?["mode"];
                r.Add("VE_S1-001", token,
                    "The entry \"" + entries[i].EntryId + "\" takes its stock from a container, but the shop has no \"container_binding\".",
                    "The line would always be out of stock.",
                    "Add a \"container_binding\" to the shop, or set this entry's \"stock\" mode to \"limited\" or \"infinite\".",
                    null, token == null ? JsonPointer.Child(JsonPointer.For(root), "container_binding") : null);
            }
        }

        /// <summary>Values the shop needs from the root before it can read anything.</summary>
        private sealed class ShopContext
        {
            internal ShopContext(FieldReader r, JObject root, List<AliveId> accepted, Denomination denomination)
            {
                R = r;
                Root = root;
                Accepted = accepted;
                Denomination = denomination;
            }

            internal FieldReader R { get; }
            internal JObject Root { get; }
            internal List<AliveId> Accepted { get; }
            internal Denomination Denomination { get; }

            /// <summary>True when the author gave a barter price list.</summary>
            internal bool HasDenomination
            {
                get
                {
                    JToken t = Root["denomination"];
                    return t != null && t.Type != JTokenType.Null;
                }
            }

            /// <summary>
            /// Formats the accepted ids for messages, each quoted and comma-separated, for example
            /// ["a", "b"]; an empty list gives "[]".
            /// </summary>
            internal string AcceptedList
            {
                get { return "[" + string.Join(", ", Accepted.Select(a => "\"" + a + "\"")) + "]"; }
            }
        }

        /// <summary>
        /// The shop-level keys beyond the envelope; a new top-level key must be added here or it is
        /// reported as unknown.
        /// </summary>
        private static readonly string[] KindFields = {
            "owner_npc", "window_title", "greeting", "accepted_currencies", "primary_currency",
            "denomination",
            "buy_entries", "sell_policy", "barter_recipes", "price_rules",
            "open_hours", "closed_message", "player_line", "player_line_closed",
            "gates", "gate_denied_message", "restock_mode", "restock_interval_seconds",
            "container_binding", "max_transaction_value", "disable_bank_payment"
        };

        /// <summary>
        /// These key lists feed UnknownFields; each object's readable keys must appear in its list.
        /// </summary>
        private static readonly string[] EntryFields = {
            "entry_id", "item", "count", "quality", "variant", "durability_pct", "price",
            "stock", "gates", "gate_hint", "limit_per_player", "display_order", "featured"
        };

        /// <summary>
        /// The two price shapes allow different keys, which is how a VU price carrying "amount"
        /// gets reported.
        /// </summary>
        private static readonly string[] CurrencyPriceFields = { "currency", "amount", "rules" };
        private static readonly string[] VuPriceFields = { "vu", "rules" };

        private static readonly string[] StockFields = {
            "mode", "initial", "max", "restock_amount", "restock_interval_seconds", "show_remaining"
        };
        /// <summary>
        /// These stock keys are reported when the mode is not "limited".
        /// </summary>
        private static readonly string[] LimitedOnlyFields = { "initial", "max", "restock_amount", "restock_interval_seconds" };
        /// <summary>
        /// Adding a stock mode here also needs a branch in ReadStock, because any mode other than
        /// "limited" and "container" is treated as infinite.
        /// </summary>
        private static readonly string[] StockModes = { "infinite", "limited", "container" };

        private static readonly string[] LimitFields = { "count", "window", "clock" };
        private static readonly string[] Clocks = { "game", "real" };
        private static readonly string[] LimitWindows = { "ever", "day", "restock" };

        /// <summary>
        /// A new restock mode needs a case in ReadRestockMode, or it would silently behave as
        /// "interval".
        /// </summary>
        private static readonly string[] RestockModes = { "interval", "daily", "never", "manual" };
        private static readonly string[] HoursFields = { "from", "to" };

        private static readonly string[] BindingFields = { "zdo_hint", "prefab", "sync" };
        private static readonly string[] SyncModes = { "read_only", "two_way" };

        private static readonly string[] DenominationFields = { "mode", "ladder", "max_components", "rounding", "change_policy", "credit_limit" };
        private static readonly string[] DenominationModes = { "item_ladder" };
        private static readonly string[] LadderFields = { "item", "vu" };

        private static readonly string[] SellFields = {
            "enabled", "currency", "rate", "allow", "deny",
            "per_item_overrides", "daily_budget", "min_quality", "refuse_message",
            "mode", "biome", "items", "daily_limit"
        };

        /// <summary>
        /// "unset" is a valid value here and is handled by ReadSellChoice as not yet chosen.
        /// </summary>
        private static readonly string[] SellModes = { "unset", "biome", "items" };
        private static readonly string[] SellItemFields = { "item", "amount", "currency", "daily_limit" };
        private static readonly string[] OverrideFields = { "amount", "rate" };
    }
}
