/*
 * Draws the immediate-mode editor for one shop form, section by section: texts and keeper, the
 * currencies it takes, bank payment, opening hours and restock, the barter price list and credit
 * limit, lines for sale, buying from players, and offered trades. Controls are redrawn each frame,
 * and a write is queued through Change (or Pick, for item choices) only when the value a control
 * returns differs from the form's. List-valued settings are copied with ToList, edited inside the
 * closure, and assigned back whole. The _menu field holds the key of the one dropdown that is
 * open, and CoinId supplies the fallback currency that new lines and emptied currency lists rely
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// The shop editor: the keeper's window on one stall.
    /// </summary>
    internal sealed partial class ShopEditorView
    {
        /// <summary>
        /// Every BeginHorizontal here is closed by an EndHorizontal on each path through the
        /// method, so the layout groups stay paired within one GUI pass.
        /// </summary>
        private void DrawShop(ShopForm shop)
        {
            Text("Window title", shop.WindowTitle, 48, v => shop.WindowTitle = v);
            Text("Greeting", shop.Greeting, 500, v => shop.Greeting = v);
            Text("Player asks", shop.PlayerLine, 80, v => shop.PlayerLine = v);
            Hint("What the player says to see the shop, on the line added to its keeper's conversation; empty for " +
                "\"Show me what you have.\" A conversation that opens the shop itself keeps its own words.");

            // Who keeps it.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Keeper", GUILayout.Width(110f));
            if (GUILayout.Button(NameOf(AliveIdKind.Npc, shop.OwnerNpc, "(nobody — open it from dialogue)"),
                GUILayout.Width(300f)))
                _menu = _menu == "shop.keeper" ? string.Empty : "shop.keeper";
            GUILayout.EndHorizontal();
            if (_menu == "shop.keeper")
            {
                // The list starts with an empty id so that choosing "(nobody)" clears OwnerNpc; an
                // NPC with an empty display name is listed by its id.
                var npcs = new List<(string id, string name)> { (string.Empty, "(nobody)") };
                npcs.AddRange(Editor.Listed(AliveIdKind.Npc).Select(n =>
                    (n.Id, n.DisplayName.Length == 0 ? n.Id : n.DisplayName)));
                Menu(npcs, v => shop.OwnerNpc = v, "");
            }
            Hint("The keeper's own file must name this shop too; Check says so if it does not.");

            // What it takes. A shop takes Coins when it names none.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Takes", GUILayout.Width(110f));
            // The copy is taken once per frame and shared by every currency's closure, so the
            // closure edits this copy and then stores it on the shop.
            var accepted = shop.AcceptedCurrencies.ToList();
            foreach (var c in Editor.Listed(AliveIdKind.Currency))
            {
                var now = GUILayout.Toggle(accepted.Contains(c.Id), c.DisplayName, GUILayout.Width(140f));
                // A change is queued only on the frame the tick differs from what is stored, so
                // idle frames write nothing.
                if (now != accepted.Contains(c.Id)) Change(() =>
                {
                    if (now) accepted.Add(c.Id);
                    else accepted.Remove(c.Id);
                    shop.AcceptedCurrencies = accepted;
                    // The primary currency follows what is taken: one no longer taken is replaced by the first
                    // that still is, or cleared when nothing is.
                    if (!accepted.Contains(shop.PrimaryCurrency))
                        shop.PrimaryCurrency = accepted.Count > 0 ? accepted[0] : string.Empty;
                    // This runs after the primary currency is settled, and it is passed CoinId,
                    // which is empty when the server defines no coin.
                    shop.TakeByDefault(CoinId());
                });
            }
            GUILayout.EndHorizontal();
            // Which warning is shown depends on whether CoinId found a coin currency on this
            // server.
            if (shop.AcceptedCurrencies.Count == 0)
                RuneSkin.Line(CoinId().Length > 0
                    ? "⚠ This shop takes no currency yet. Tick one; a new line is priced in Coins, which is ticked for you."
                    : "⚠ This shop takes no currency, and this server has no Coins currency to fall back on. Tick one, or price lines in barter points.", RuneSkin.Amber);
            else
                Hint("Prices can only be in the currencies ticked here. A shop takes Coins when nothing else is ticked.");

            // Whether it may draw on the money the player keeps in the bank.
            GUILayout.BeginHorizontal();
            GUILayout.Space(114f);
            var bankOff = GUILayout.Toggle(shop.DisableBankPayment, "Disable pull from player bank",
                GUILayout.ExpandWidth(false));
            if (bankOff != shop.DisableBankPayment) Change(() => shop.DisableBankPayment = bankOff);
            GUILayout.EndHorizontal();
            Hint(shop.DisableBankPayment
                ? "Players must carry the coins (or other currency items) to pay here, even with \"Pay from my bank\" on."
                : "Players pay with the currency items they carry; one who switches on \"Pay from my bank\" in the shop window pays from their bank instead.");

            // When it is open, on the game's clock, and how it restocks.
            GUILayout.BeginHorizontal();
            // timed is read before the toggle, so after ticking "Opening hours" the hour fields
            // appear on the next frame. SetHours receives 6 and 21 when switching on, and null for
            // both when switching off.
            var timed = shop.OpensAt != null;
            var wantHours = GUILayout.Toggle(timed, "Opening hours", GUILayout.ExpandWidth(false));
            if (wantHours != timed) Change(() => shop.SetHours(wantHours ? 6d : (double?)null, wantHours ? 21d : (double?)null));
            if (timed)
            {
                GUILayout.Label("from", GUILayout.Width(34f));
                // Both sides of the comparison below use the same truncated value, so a stored
                // fractional hour such as 6.5 is drawn as 6 and is rewritten only when a field
                // returns a different number.
                var from = Number("hours.from", (long)(shop.OpensAt ?? 6), 0, 24, 40f);
                GUILayout.Label(":00 to", GUILayout.Width(44f));
                var to = Number("hours.to", (long)(shop.ClosesAt ?? 21), 0, 24, 40f);
                // A change to either end passes both ends to SetHours together. The start may be
                // later than the end, as in 18 to 2.
                if (from != (long)(shop.OpensAt ?? 6) || to != (long)(shop.ClosesAt ?? 21))
                    Change(() => shop.SetHours(from, to));
                GUILayout.Label(":00 on the game's clock", GUILayout.Width(150f));
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label("Restock", GUILayout.Width(55f));
            // An empty RestockMode is shown and handled as "interval"; the button moves to the
            // next entry of RestockModes after the one shown.
            var mode = shop.RestockMode.Length == 0 ? "interval" : shop.RestockMode;
            if (GUILayout.Button(mode, GUILayout.Width(70f))) Change(() => shop.RestockMode = Next(RestockModes, mode));
            if (mode == "interval")
            {
                // A stored 0 is shown as 3600 seconds, and the range runs from 60 seconds to
                // 604800 (seven days). An untouched field returns 3600, which matches the shown
                // default, so the stored 0 is left as it is.
                var every = Number("restock.every", shop.RestockIntervalSeconds == 0 ? 3600 : shop.RestockIntervalSeconds, 60, 604800, 60f);
                if (every != (shop.RestockIntervalSeconds == 0 ? 3600 : shop.RestockIntervalSeconds))
                    Change(() => shop.RestockIntervalSeconds = every);
                GUILayout.Label("s", GUILayout.Width(12f));
            }
            GUILayout.EndHorizontal();
            if (timed)
            {
                Hint("The time of day in the world, 0–24. From 8 to 20 is 8 in the morning to 8 at night; from 18 to 2 runs past midnight.");
                Text("When closed", shop.ClosedMessage, 160, v => shop.ClosedMessage = v);
                Hint("What the keeper says when the shop is closed; empty for \"I am closed at this time, come back another time.\" A keeper who does " +
                     "nothing but keep this shop leaves the world while it is closed.");
                Text("Player, closed", shop.PlayerLineClosed, 80, v => shop.PlayerLineClosed = v);
                Hint("What a line that opens this shop reads while it is closed; empty for \"Shop is Closed\". Choosing it, the keeper says the line above.");
            }

            // The barter scale: the items this merchant takes, each counting for some barter points.
            GUILayout.Space(6f);
            RuneSkin.Header("Barter price list");
            Hint("Barter: items this merchant takes instead of money, and how many barter points each counts for. A line priced in barter points is paid with any mix of these " +
                 "items that adds up; the player chooses what to give. A mix that cannot make it exactly is rounded up, and what is over is kept as credit at this shop.");
            // The loop index is copied into at so that each row's closures keep their own row,
            // rather than the loop variable's final value.
            var ladder = shop.Ladder.ToList();
            for (var i = 0; i < ladder.Count; i++)
            {
                var at = i;
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(ItemCatalog.NameOf(ladder[at].Item), GUILayout.Width(180f)))
                    Pick("Item for the price list", p => { ladder[at].Item = p; shop.Ladder = ladder; });
                // Each row's field is keyed "rung." plus its index, and it accepts 1 to 1000000
                // points.
                var vu = Number("rung." + at, ladder[at].Vu, 1, 1000000, 70f);
                GUILayout.Label("barter points", GUILayout.Width(90f));
                if (vu != ladder[at].Vu) Change(() => { ladder[at].Vu = vu; shop.Ladder = ladder; });
                if (GUILayout.Button("✕", GUILayout.Width(26f)))
                    Change(() => { ladder.RemoveAt(at); shop.Ladder = ladder; Forget("rung."); });
                GUILayout.EndHorizontal();
            }
            if (GUILayout.Button("+ Item to the barter price list", GUILayout.Width(230f)))
                Pick("Item for the price list", p => { ladder.Add(new LadderRung { Item = p, Vu = 1 }); shop.Ladder = ladder; });
            // The credit limit is only offered once the price list has at least one item.
            if (ladder.Count > 0)
            {
                GUILayout.BeginHorizontal();
                var limited = shop.CreditLimit != null;
                var wantLimit = GUILayout.Toggle(limited, "Limit the credit a player may hold here", GUILayout.ExpandWidth(false));
                // Switching the limit on sets it to 20 points, and switching it off sets it to
                // null, which means no limit.
                if (wantLimit != limited) Change(() => shop.CreditLimit = wantLimit ? 20 : (long?)null);
                if (limited)
                {
                    GUILayout.Label("to", GUILayout.Width(20f));
                    // The limit field accepts 0 to 1000000 points.
                    var limit = Number("credit.limit", shop.CreditLimit ?? 20, 0, 1000000, 80f);
                    if (limit != (shop.CreditLimit ?? 20)) Change(() => shop.CreditLimit = limit);
                    GUILayout.Label("barter points", GUILayout.Width(90f));
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                Hint(shop.CreditLimit == null
                    ? "What a payment goes over the price is kept as credit here, with no limit."
                    : "What a payment goes over the price is kept as credit here up to this; anything above it is kept by the merchant (the shop window warns before Pay).");
            }

            GUILayout.Space(6f);
            RuneSkin.Header("For sale");
            var nameTaken = shop.AcceptedCurrencies;
            // Each sale line is drawn with the shop's current accepted currencies.
            foreach (var line in shop.Lines) DrawLine(shop, line, nameTaken);
            if (GUILayout.Button("+ Add a line", GUILayout.Width(200f)))
                Pick("Item to sell", p =>
                {
                    // The shop is given its default currency before the line is added, so the line has a price.
                    shop.TakeByDefault(CoinId());
                    shop.AddLine(p);
                });

            DrawBuying(shop);

            GUILayout.Space(6f);
            RuneSkin.Header("Trades this merchant offers");
            // Every trade on the server gets a toggle. The copied list is edited and stored on the
            // shop whole, in the same way as the currencies above.
            var trades = shop.Trades.ToList();
            foreach (var trade in Editor.Listed(AliveIdKind.Trade))
            {
                GUILayout.BeginHorizontal();
                var now = GUILayout.Toggle(trades.Contains(trade.Id), trade.DisplayName, GUILayout.Width(260f));
                if (now != trades.Contains(trade.Id)) Change(() =>
                {
                    if (now) trades.Add(trade.Id); else trades.Remove(trade.Id);
                    shop.Trades = trades;
                });
                if (GUILayout.Button("Edit", GUILayout.Width(50f))) Open(trade.Id);
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// The server's own coin, by its conventional id or else by its name, found among what this server has
        /// defined; empty where it has none.
        /// </summary>
        private string CoinId()
        {
            // Currencies are listed again on each call, and CoinId is called several times per
            // frame.
            var currencies = Editor.Listed(AliveIdKind.Currency);
            // The conventional id is searched across all currencies first. Only if no currency has
            // that id is a display name of "Coin" or "Coins" sought, ignoring case. For example, a
            // currency with another id named "coins" is found by the second search.
            var coin = currencies.FirstOrDefault(c => string.Equals(c.Id, "alive:currency/coin", StringComparison.Ordinal))
                       ?? currencies.FirstOrDefault(c => string.Equals(c.DisplayName, "Coin", StringComparison.OrdinalIgnoreCase)
                                                         || string.Equals(c.DisplayName, "Coins", StringComparison.OrdinalIgnoreCase));
            return coin?.Id ?? string.Empty;
        }

        /// <summary>
        /// Draws the buying section. Once the shop buys, this section owns the layout groups it
        /// opens through to its end.
        /// </summary>
        private void DrawBuying(ShopForm shop)
        {
            GUILayout.Space(6f);
            RuneSkin.Header("Buys from players");
            // None of the rest is shown until the shop buys.
            GUILayout.BeginHorizontal();
            var on = shop.Buys;
            // These two toggles use the button style and act as a pair. Each returns true for the
            // side already shown as selected, so the extra check on on keeps an unclicked frame
            // from writing.
            if (GUILayout.Toggle(!on, "Does not buy from players", GUI.skin.button, GUILayout.ExpandWidth(false)) && on)
                Change(() => shop.Buys = false);
            if (GUILayout.Toggle(on, "Buys from players", GUI.skin.button, GUILayout.ExpandWidth(false)) && !on)
                Change(() => shop.Buys = true);
            GUILayout.EndHorizontal();
            // The early return skips every control below; the groups opened above are already
            // closed at this point.
            if (!shop.Buys)
            {
                Hint("Players cannot sell anything here.");
                return;
            }

            // A shop must choose one of the two before it can be published; the older shape (by item kinds)
            // is kept until one of them is chosen.
            var mode = shop.BuyMode;
            GUILayout.BeginHorizontal();
            GUILayout.Label("What they buy", GUILayout.Width(110f));
            if (GUILayout.Toggle(mode == "biome", "What drops in biomes", GUI.skin.button, GUILayout.ExpandWidth(false)) && mode != "biome")
                Change(() => shop.BuyMode = "biome");
            if (GUILayout.Toggle(mode == "items", "Only the items I list", GUI.skin.button, GUILayout.ExpandWidth(false)) && mode != "items")
                Change(() => shop.BuyMode = "items");
            GUILayout.EndHorizontal();
            if (mode == "unset")
                RuneSkin.Line("⚠ Choose what they buy: what drops in a biome, or the items you list. It cannot be published until you do.", RuneSkin.Amber);
            if (mode == "selectors")
                Hint("This shop was written the older way (by item kinds). Choosing one of the two above replaces that.");

            // This label is used in the biome hint and passed to DrawBuyItems. When the shop has
            // no primary currency, it reads "credit at this shop".
            var currencyName = shop.PrimaryCurrency.Length > 0
                ? NameOf(AliveIdKind.Currency, shop.PrimaryCurrency, shop.PrimaryCurrency)
                : "credit at this shop";
            if (mode == "biome")
            {
                var biomes = shop.BuyBiomes.ToList();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Biomes", GUILayout.Width(110f));
                // col counts the biome buttons. After every fifth button, the row is closed and a
                // new one is opened, indented by 114 pixels.
                var col = 0;
                foreach (var (name, label) in BiomeNames)
                {
                    var now = GUILayout.Toggle(biomes.Contains(name), label, GUI.skin.button, GUILayout.ExpandWidth(false));
                    // A shop left buying nowhere buys nothing, so the last one stays ticked.
                    if (now != biomes.Contains(name) && (now || biomes.Count > 1))
                        Change(() =>
                        {
                            if (now) biomes.Add(name);
                            else biomes.Remove(name);
                            shop.BuyBiomes = biomes;
                        });
                    if (++col % 5 == 0)
                    {
                        GUILayout.EndHorizontal();
                        GUILayout.BeginHorizontal();
                        GUILayout.Space(114f);
                    }
                }
                GUILayout.EndHorizontal();
                Hint("They buy what the chosen biomes' creatures drop and what grows or is mined or chopped there, at what each is worth × the rate below, in " +
                    currencyName + ". Click a biome to add it or take it away; at least one stays. Items with no worth on the server are not bought.");
            }
            if (mode == "items") DrawBuyItems(shop, currencyName);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Pays", GUILayout.Width(110f));
            // When the shop has its own rate, the toggle's label is emptied and narrowed so the
            // percent field sits beside it. Switching on sets 0.30, and switching off sets null,
            // which falls back to the server's share.
            var own = shop.SellRate != null;
            var wantOwn = GUILayout.Toggle(own, own ? string.Empty : "the server's share of what an item is worth", GUILayout.Width(own ? 40f : 320f));
            if (wantOwn != own) Change(() => shop.SellRate = wantOwn ? 0.30 : (double?)null);
            if (own)
            {
                // The rate is shown as a rounded whole percent: 0.304 gives 30.4 + 0.5 = 30.9,
                // which floors to 30. Only an edited field writes pct / 100.0 back, in the range 0
                // to 200 percent.
                var pct = Number("sell.rate", (long)Math.Floor(shop.SellRate.Value * 100 + 0.5), 0, 200, 40f);
                GUILayout.Label("% of what an item is worth", GUILayout.Width(170f));
                if (pct != (long)Math.Floor(shop.SellRate.Value * 100 + 0.5)) Change(() => shop.SellRate = pct / 100.0);
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Daily limit", GUILayout.Width(110f));
            // A daily limit of 0 means this shop sets no per-item limit of its own, as its label
            // says.
            var limit = Number("sell.limit", shop.BuyDailyLimit, 0, 100000, 60f);
            if (limit != shop.BuyDailyLimit) Change(() => shop.BuyDailyLimit = limit);
            GUILayout.Label(shop.BuyDailyLimit == 0 ? "of each item per player per Valheim day (0 = no limit of their own)" : "of each item per player per Valheim day");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Spends at most", GUILayout.Width(110f));
            // A budget of 0 defers to the server's daily budget.
            var budget = Number("sell.budget", shop.SellBudget, 0, 100000000, 70f);
            if (budget != shop.SellBudget) Change(() => shop.SellBudget = budget);
            GUILayout.Label(shop.SellBudget == 0 ? "a day on everyone's goods (0 = the server's)" : "a day on everyone's goods");
            GUILayout.EndHorizontal();
            Text("Refusing", shop.RefuseMessage, 120, v => shop.RefuseMessage = v);

            GUILayout.Label("Never buys:");
            // Both lists are copied so that a chip's closure can remove its entry and store the
            // list whole. at keeps each chip's own index.
            var refused = shop.Refused.ToList();
            var prefixes = shop.RefusedPrefixes.ToList();
            GUILayout.BeginHorizontal();
            // One counter is shared by item chips and prefix chips, so they wrap together as a
            // single run of four per row.
            var chips = 0;
            for (var i = 0; i < refused.Count; i++)
            {
                var at = i;
                if (GUILayout.Button(ItemCatalog.NameOf(refused[at]) + " ✕", GUILayout.Width(130f)))
                {
                    Change(() =>
                    {
                        refused.RemoveAt(at);
                        shop.Refused = refused;
                    });
                }
                Wrap(ref chips);
            }
            for (var i = 0; i < prefixes.Count; i++)
            {
                var at = i;
                if (GUILayout.Button("every " + prefixes[at] + "… ✕", GUILayout.Width(130f)))
                {
                    Change(() =>
                    {
                        prefixes.RemoveAt(at);
                        shop.RefusedPrefixes = prefixes;
                    });
                }
                Wrap(ref chips);
            }
            if (GUILayout.Button("+ Exclude an item", GUILayout.Width(130f)))
                Pick("Item this merchant will never buy", p =>
                {
                    refused.Add(p);
                    shop.Refused = refused;
                });
            GUILayout.EndHorizontal();
            Hint("The server-wide limits on the Economy page still apply on top of these.");
        }

        /// <summary>
        /// After every fourth chip, the current row is ended and a new one is begun. Because it
        /// always closes one group and opens another, the surrounding horizontal group stays
        /// balanced.
        /// </summary>
        private static void Wrap(ref int chips)
        {
            if (++chips % 4 != 0) return;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
        }

    }
}
