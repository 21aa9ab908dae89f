/*
 * Reads one currency from JSONC text into a CurrencyDefinition, adding problems to a shared
 * ValidationReport instead of throwing; only null arguments throw. It parses the root, reads the
 * shared envelope through EnvelopeReader, then the display fields and exchanges that every
 * currency has. After that it branches on settlement. A commodity is checked for whole-item
 * decimals and stray ledger-only fields. A ledger reads its balance limits, warning, decay and
 * bank item, converting authored integers into Money through CurrencyUnits. Any new error during
 * the call, or a missing envelope or settlement, makes the result null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;
using ALIVE.Core.Economy;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Currencies;

/// <summary>
///     Reads JSONC into a
///     <see cref="CurrencyDefinition" />. Fields, types, ranges and enums are checked by
///     <see cref="FieldReader" />; this method owns the rules that only make sense for a currency, which
///     mostly protect the numbers players see from quietly turning out different from the ones charged.
/// </summary>
public static class CurrencyReader
{
    /// <summary>The maximum balance of a ledger currency that does not set one.</summary>
    public const long DefaultMaxBalance = 2_000_000_000L;

    /// <summary>How many display exchanges a currency may list.</summary>
    public const int MaxExchanges = 8;

    /// <summary>
    /// The accepted settlement words. Read maps the chosen word onto the Settlement enum.
    /// </summary>
    private static readonly string[] Settlements = { "commodity", "ledger" };
    /// <summary>
    /// The accepted rounding words. ReadRounding maps each one onto DisplayRounding.
    /// </summary>
    private static readonly string[] Roundings = { "half_up", "floor", "ceil", "bankers" };

    /// <summary>Fields that only a ledger currency can use. Naming one on a commodity is reported once, here.</summary>
    internal static readonly string[] LedgerOnlyFields =
    {
        "starting_balance", "min_balance", "max_balance", "soft_cap_warning", "decay", "transferable", "bank_item"
    };

    /// <summary>
    /// The currency-specific field names handed to EnvelopeReader. They include the ledger-only
    /// names, and CheckCommodity is what reports those on a commodity.
    /// </summary>
    private static readonly string[] KindFields =
    {
        "settlement", "numeraire_item", "symbol", "plural_name", "icon", "decimals", "visible", "rounding",
        "exchange", "starting_balance", "min_balance", "max_balance", "soft_cap_warning", "decay",
        "transferable", "bank_item"
    };

    private static readonly string[] ExchangeFields = { "to", "rate", "spread", "requires" };
    private static readonly string[] DecayFields = { "pct_per_day", "floor" };

    /// <summary>
    /// Maps each retired field name to three messages (what happened, the effect, and what to do),
    /// the same shape that reader.Add takes.
    /// </summary>
    private static readonly Dictionary<string, string[]> Retired =
        new(StringComparer.Ordinal)
        {
            ["backing"] = new[]
            {
                "\"backing\" was replaced by \"settlement\" before ALIVE was released, and is being ignored.",
                "ALIVE could not tell whether this currency is an item in the player's pack or a balance the server holds.",
                "Replace \"backing\": \"item\" with \"settlement\": \"commodity\" and \"numeraire_item\": \"Coins\" (or whichever item it counts), or replace \"backing\": \"virtual\" with \"settlement\": \"ledger\"."
            }
        };

    public static CurrencyDefinition Read(string pack, string file, string json, ValidationReport report)
    {
        if (pack is null)
        {
            throw new ArgumentNullException(nameof(pack));
        }

        if (file is null)
        {
            throw new ArgumentNullException(nameof(file));
        }

        if (json is null)
        {
            throw new ArgumentNullException(nameof(json));
        }

        if (report is null)
        {
            throw new ArgumentNullException(nameof(report));
        }

        // The error count before this read. Only errors added from here on make Read return null,
        // so errors that other files left in the shared report do not.
        var before = report.ErrorCount;
        JObject? root = ContentJson.Parse(json, pack, file, report);

        // Without a root object there is nothing to inspect.
        if (root is null)
        {
            return null;
        }

        // Every value read below goes through this reader. It reports against this pack and file,
        // using the two default texts that describe what the error would cost.
        var reader = new FieldReader(
            pack,
            file,
            "currency",
            report,
            "it would be missing from every wallet and price list",
            "This currency would fail to load, so nothing could be priced or paid in it.");

        ContentEnvelope? envelope = EnvelopeReader.Read(
            reader,
            root,
            AliveIdKind.Currency,
            KindFields,
            Retired);

        // The field is required with no default. A missing or unknown word yields null, which maps
        // to a null kind and a null result further down.
        var settlement = reader.Enum(root, "settlement", Settlements, null, true,
            "ALIVE could not tell whether this currency is an item in the player's pack or a balance the server holds.",
            "its settlement (commodity or ledger)");
        var kind = settlement switch
        {
            "commodity" => (Settlement?)Settlement.Commodity,
            "ledger" => (Settlement?)Settlement.Ledger,
            _ => null
        };
        // Without "plural_name", the plural is the display name plus "s", so "Crown" becomes
        // "Crowns".
        var plural = reader.OptionalText(root, "plural_name", 64)
                     ?? envelope?.DisplayName + "s";
        var symbol = reader.OptionalText(root, "symbol", 4) ?? string.Empty;
        var icon = reader.GameName(root["icon"], "icon", "an icon name or item prefab", "Coins");
        // Decimals must be 0, 1 or 2 and default to 0. The settlement branches below narrow this
        // further.
        var decimals = reader.OptionalIntInRange(root, "decimals", 0, 2, 0,
            "Prices in this currency could not be stored exactly, so a player could be charged a different amount from the one shown.");
        var visible = reader.OptionalBool(root, "visible", true);
        DisplayRounding rounding = ReadRounding(reader, root);
        // Exchanges are read before the settlement branch, so both kinds can have them. A null
        // envelope Id only turns off the self-peg check.
        var exchange = ReadExchange(reader, root, envelope?.Id);

        string numeraire = null;
        string bankItem = null;
        LedgerSettings ledger = null;

        if (kind == Settlement.Commodity)
        {
            numeraire = reader.GameName(root["numeraire_item"], "numeraire_item",
                "the prefab name of the item this currency counts", "Coins", required: true, parent: root);
            CheckCommodity(reader, root, numeraire);
        }
        else if (kind == Settlement.Ledger)
        {
            // An explicit JSON null for "numeraire_item" is tolerated. Any other value on a ledger
            // currency is reported.
            if (root["numeraire_item"] is { Type: not JTokenType.Null } stray)
            {
                reader.Add("VE_S1-010", stray,
                    "This currency sets \"settlement\": \"ledger\" and also \"numeraire_item\". A ledger currency is a balance the server holds, not an item.",
                    "Players could not tell whether they pay out of their pack or out of a balance they cannot see in it.",
                    "Remove \"numeraire_item\", or change \"settlement\" to \"commodity\" if this currency really is an item.");
            }

            // Both steps take decimals, because amounts and the bank item depend on how many
            // fractional digits a balance has.
            ledger = ReadLedger(reader, root, decimals);
            bankItem = ReadBankItem(reader, root, decimals);
        }

        // All three conditions are checked only after every field has been read, so one call
        // reports as many problems as it can find.
        if (report.ErrorCount > before || envelope is null || kind is null)
        {
            return null;
        }

        return new CurrencyDefinition(
            envelope,
            kind.Value,
            numeraire,
            symbol,
            plural!,
            icon!,
            decimals,
            visible,
            rounding,
            exchange,
            ledger)
        {
            BankItem = bankItem
        };
    }

    /// <summary>
    ///     The item a banker takes in and pays out for a ledger currency. Optional; when present,
    ///     "decimals" must be 0, because a banker cannot pay out part of an item.
    /// </summary>
    private static string ReadBankItem(FieldReader r, JObject root, int decimals)
    {
        // A missing "bank_item" and an explicit JSON null both mean the currency has no bank item.
        if (root["bank_item"] is not { Type: not JTokenType.Null } token)
        {
            return null;
        }

        var item = r.GameName(token, "bank_item",
            "the prefab name of the item a banker takes in and pays out", "Coins", parent: root);
        // The error points at "decimals" when it is present, and otherwise at "bank_item".
        if (item is not null && decimals != 0)
        {
            r.Add("VE_S1-003", root["decimals"] ?? token,
                $"This currency has a \"bank_item\", so one {item} is one unit, but \"decimals\" is {decimals.ToString(CultureInfo.InvariantCulture)}.",
                "A banker could owe a player part of an item, which it cannot pay out.",
                "Set \"decimals\" to 0, or remove \"bank_item\".");
            return null;
        }

        return item;
    }

    private static DisplayRounding ReadRounding(FieldReader r, JObject root)
    {
        // Without "rounding", half_up is used, and the switch's fallback also lands on HalfUp.
        var rounding = r.Enum(root, "rounding", Roundings, "half_up", required: false,
            "Prices would be shown rounded one way and read by players another, and \"it said 84 but charged 85\" is the result.",
            "how fractions are shown");
        return rounding switch
        {
            "floor" => DisplayRounding.Floor,
            "ceil" => DisplayRounding.Ceil,
            "bankers" => DisplayRounding.Bankers,
            _ => DisplayRounding.HalfUp
        };
    }

    private static void CheckCommodity(FieldReader r, JObject root, string numeraire)
    {
        // When the numeraire could not be read, messages say "the item" instead of a name.
        var item = numeraire ?? "the item";

        // Only an integer token is checked here. Other types and out-of-range values were already
        // handled when "decimals" was read in Read.
        if (root["decimals"] is { Type: JTokenType.Integer } decimals && (long)decimals != 0)
        {
            r.Add("VE_S1-003", decimals,
                $"\"decimals\" is {decimals.ToString()}, but a commodity currency counts whole items, so it must be 0.",
                $"Prices would show fractions of {item} that no player can pay, and every such price would round against them.",
                "Remove \"decimals\", or change \"settlement\" to \"ledger\" if you want fractional amounts held by the server.");
        }

        foreach (var ledgerOnly in LedgerOnlyFields)
        {
            // The "{ }" pattern matches any token, including an explicit JSON null, so even
            // "field": null is reported on a commodity.
            if (root[ledgerOnly] is { } token)
            {
                r.Add("VE_ECON-020", token,
                    $"\"{ledgerOnly}\" only applies to a ledger currency, but this currency is settled as a commodity: {item} in the player's pack.",
                    $"The setting would do nothing. Valheim, not ALIVE, decides how much {item} a player carries, and nothing would tell you this was ignored.",
                    $"Remove \"{ledgerOnly}\", or change \"settlement\" to \"ledger\" if you want ALIVE to hold the balance.");
            }
        }
    }

    private static LedgerSettings ReadLedger(FieldReader r, JObject root, int decimals)
    {
        // Every authored amount below is bounded by what CurrencyUnits says can be represented at
        // this many decimals.
        var maxRepresentable = CurrencyUnits.MaxAuthored(decimals);

        // min_balance runs from the negative limit up to 0, and max_balance from 1 up to the
        // limit. The default max is the smaller of 2,000,000,000 and that limit.
        var min = r.OptionalLongInRange(root, "min_balance", -maxRepresentable, 0, 0,
            "Balances could hit a limit the admin did not intend, or overflow the server's bookkeeping.");
        var max = r.OptionalLongInRange(root, "max_balance", 1, maxRepresentable,
            Math.Min(DefaultMaxBalance, maxRepresentable),
            "Balances could hit a limit the admin did not intend, or overflow the server's bookkeeping.");
        var starting = r.OptionalLongInRange(root, "starting_balance", -maxRepresentable, maxRepresentable, 0,
            "Every new player would start with a balance the currency itself does not allow.");

        var ok = true;
        // This is checked only when "starting_balance" was authored. The default of 0 always fits,
        // because min is at most 0 and max is at least 1.
        if (root["starting_balance"] is { Type: JTokenType.Integer } startToken && (starting < min || starting > max))
        {
            ok = false;
            r.Add("VE_S1-003", startToken,
                string.Format(CultureInfo.InvariantCulture,
                    "\"starting_balance\" is {0}, but this currency's balances must stay between {1} and {2}.",
                    starting, min, max),
                "Every new player would start with a balance the currency itself does not allow.",
                string.Format(CultureInfo.InvariantCulture, "Set \"starting_balance\" to a value between {0} and {1}.",
                    Math.Max(min, 0L), max));
        }

        long? warning = null;
        if (root["soft_cap_warning"] is { Type: not JTokenType.Null } warningToken)
        {
            // The warning must sit strictly inside the limits. With min 0 and max 1000, it may be
            // 1 through 999.
            warning = r.LongInRange(warningToken, "soft_cap_warning", min + 1, max - 1,
                "The wallet would warn at a balance that can never be reached, or warn all the time.");
            if (warning is null)
            {
                ok = false;
            }
        }

        var transferable = r.OptionalBool(root, "transferable", false);
        // Decay is read even after an earlier failure, so its problems are still reported.
        CurrencyDecay decay = ReadDecay(r, root, decimals, min, max);

        // If any problem was found, or any bound or the starting balance cannot be converted to
        // Money, there are no ledger settings.
        if (!ok || !CurrencyUnits.TryToMoney(min, decimals, out Money minMoney)
                || !CurrencyUnits.TryToMoney(max, decimals, out Money maxMoney)
                || !CurrencyUnits.TryToMoney(starting, decimals, out Money startingMoney))
        {
            return null;
        }

        Money? warningMoney = null;
        // A warning that passed the range check but cannot be converted to Money is left out, and
        // no error is added for it.
        if (warning is { } limit && CurrencyUnits.TryToMoney(limit, decimals, out Money limitMoney))
        {
            warningMoney = limitMoney;
        }

        return new LedgerSettings(minMoney, maxMoney, startingMoney, warningMoney, transferable, decay);
    }

    private static CurrencyDecay ReadDecay(FieldReader r, JObject root, int decimals, long min, long max)
    {
        var object_ = r.OptionalObject(root, "decay",
            "\"decay\": { \"pct_per_day\": 0.02, \"floor\": 0 }");
        if (object_ is null)
        {
            return null;
        }

        r.UnknownFields(object_, DecayFields, "\"decay\"");

        // The rate runs from 0 to 0.5. In the example, 0.02 loses that share of the balance each
        // day.
        var pct = r.NumberInRange(object_["pct_per_day"], "pct_per_day", 0, 0.5, false,
            "Balances would shrink faster or slower than you intended, and players would lose money they expected to keep.",
            purpose: "the share lost per day");
        // The floor can never be below 0. With min -100, it runs from 0 up to max and defaults to
        // 0.
        var floor = r.OptionalLongInRange(object_, "floor", Math.Max(min, 0), max, Math.Max(min, 0),
            "Balances would shrink faster or slower than you intended, and players would lose money they expected to keep.");

        // A bad rate or an unconvertible floor means no decay.
        if (pct is not { } rate || !CurrencyUnits.TryToMoney(floor, decimals, out Money floorMoney))
        {
            return null;
        }

        return new CurrencyDecay(rate, floorMoney);
    }

    private static List<CurrencyExchange> ReadExchange(FieldReader r, JObject root, AliveId? self)
    {
        var result = new List<CurrencyExchange>();
        // Between 0 and 8 entries are allowed. A missing field gives an empty list, not null.
        if (r.Array(root, "exchange", 0, MaxExchanges, required: false, "display pegs",
                "\"exchange\": [ { \"to\": \"alive:currency/coin\", \"rate\": 40, \"spread\": 0.1 } ]",
                "The \"worth about\" hint players see next to prices would be wrong or missing.") is not { } list)
        {
            return result;
        }

        // The target currencies already taken, used to catch duplicates.
        var seen = new HashSet<AliveId>();
        foreach (JToken element in list)
        {
            if (element is not JObject entry)
            {
                r.WrongType(element, "exchange", "a list of objects with \"to\" and \"rate\"",
                    "{ \"to\": \"alive:currency/coin\", \"rate\": 40 }");
                continue;
            }

            // Unknown fields are reported, but the entry is still read.
            r.UnknownFields(entry, ExchangeFields, "an exchange entry");
            var to = r.Ref(entry["to"], "to", AliveIdKind.Currency,
                "The \"worth about\" hint players see next to prices would be wrong or missing.", entry,
                "which currency this is pegged to");
            var rate = r.NumberInRange(entry["rate"], "rate", 0, 1e6, false,
                "The \"worth about\" hint players see next to prices would be wrong or missing.", parent: entry,
                purpose: "the exchange rate");
            // A missing "spread" means 0. An invalid one has already been reported, and
            // GetValueOrDefault then stores 0.
            var spread = entry["spread"] is { Type: not JTokenType.Null } spreadToken
                ? r.NumberInRange(spreadToken, "spread", 0, 0.9, false,
                    "The \"worth about\" hint players see next to prices would be wrong or missing.")
                : 0;
            // "requires" is read before the skip checks, so its errors are reported even when the
            // entry is dropped.
            Condition requires = ConditionReader.ReadOptional(r, entry, "requires",
                "The \"worth about\" hint players see next to prices would be wrong or missing.");

            // The reader has already reported a missing or bad "to" or "rate". The entry is just
            // skipped.
            if (to is null || rate is null)
            {
                continue;
            }

            if (self is { } selfId && to == selfId)
            {
                r.Add("VE_S1-003", entry["to"], "This currency is pegged to itself.",
                    "The \"worth about\" hint players see next to prices would be wrong or missing.",
                    "Point \"to\" at a different currency, or remove this exchange entry.");
                continue;
            }

            // The first entry for a target is kept. Each later entry for the same target is
            // reported and skipped.
            if (!seen.Add(to.Value))
            {
                r.Add("VE_S1-009", entry["to"], $"Two exchange entries both peg to \"{to.Value.ToString()}\".",
                    "Players could be shown two different values for the same thing.",
                    $"Keep one entry for \"{to.Value.ToString()}\".");
                continue;
            }

            result.Add(new CurrencyExchange(to.Value, rate.Value, spread.GetValueOrDefault(), requires));
        }

        return result;
    }
}
