/*
 * Draws, on every immediate-mode GUI pass, the editor rows for a shop's bought items, the
 * server-wide merchant economy, item value sheets, stocked sale lines and merchant trades. Each
 * method reads the form it is given, draws controls, and when a control returns a value different
 * from the stored one it makes the write inside Change. List properties are copied with ToList,
 * the copy's rows are edited and the whole list is assigned back, so the form's setter always
 * receives a complete list. Open currency pop-ups are tracked in the shared _menu string, which
 * holds one key at a time, so opening one menu closes any other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Client;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// The shop editor: what a shop sells, what its wares cost, what it buys,
    /// the server's economy, and the trades merchants offer.
    /// </summary>
    internal sealed partial class ShopEditorView
    {
        /// <summary>What the shop buys from players, and what it pays for each item.</summary>
        private void DrawBuyItems(ShopForm shop, string currency)
        {
            // rows is a copy of the list, but its elements are the same row objects, so every edit
            // below changes a row and then writes the whole list back through shop.BuyItems.
            var rows = shop.BuyItems.ToList();
            var accepted = shop.AcceptedCurrencies;

            for (var i = 0; i < rows.Count; i++)
            {
                // A for loop shares one i across iterations, so lambdas that run after the loop
                // would all see its final value; copying it to at pins each closure to its own
                // row.
                var at = i;
                // The prefix includes the item id, giving each row's number fields and currency
                // menu keys distinct from other rows'.
                var menu = "buy." + rows[at].Item + ".";

                GUILayout.BeginHorizontal();
                GUILayout.Space(114);
                if (GUILayout.Button(ItemCatalog.NameOf(rows[at].Item), GUILayout.Width(170)))
                {
                    Pick("Item they buy", p =>
                    {
                        rows[at].Item = p;
                        shop.BuyItems = rows;
                    }, null);
                }

                // Either pays what the item is worth times the rate, or a set
                // price of its own.
                var fixedPrice = rows[at].Amount != null;
                // Ticking the toggle gives the row a set price starting at 1; unticking sets
                // Amount to null, which switches the row back to worth × rate.
                var wantFixed = GUILayout.Toggle(fixedPrice, fixedPrice ? "pays" : "worth × rate", GUILayout.Width(fixedPrice ? 70 : 130));
                if (wantFixed != fixedPrice)
                {
                    Change(() =>
                    {
                        rows[at].Amount = wantFixed ? 1L : (long?)null;
                        shop.BuyItems = rows;
                    });
                }

                if (fixedPrice)
                {
                    // The Value read is safe here because this branch runs only when Amount is
                    // non-null.
                    var amount = Number(menu + "amount", rows[at].Amount.Value, 0, 1000000, 60f);
                    if (amount != rows[at].Amount)
                    {
                        Change(() =>
                        {
                            rows[at].Amount = amount;
                            shop.BuyItems = rows;
                        });
                    }
                    GUILayout.Label("each", GUILayout.Width(36));
                }

                // An empty currency is the shop's primary, shown by its name.
                var shown = rows[at].Currency.Length == 0
                    ? currency
                    : NameOf(AliveIdKind.Currency, rows[at].Currency, rows[at].Currency);

                // An empty currency is the shop's too, and the shop takes it
                // whether or not it listed it, so only a name the shop does not
                // take is flagged.
                var takes = rows[at].Currency.Length == 0 || accepted.Contains(rows[at].Currency);
                // A ⚠ on the button marks a currency the shop does not take, using the takes test
                // above.
                if (GUILayout.Button("in " + shown + (takes ? " ▾" : " ⚠"), GUILayout.Width(160)))
                {
                    // Clicking the button of an already open menu sets _menu to empty and closes
                    // it; clicking any other row's button replaces the key and opens that one
                    // instead.
                    _menu = _menu == (menu + "currency") ? string.Empty : menu + "currency";
                }

                GUILayout.Label("limit", GUILayout.Width(34));
                // A limit of 0 is allowed and is labelled below as falling back to the shop's own
                // limit.
                var cap = Number(menu + "limit", rows[at].DailyLimit, 0, 100000, 50f);
                if (cap != rows[at].DailyLimit)
                {
                    Change(() =>
                    {
                        rows[at].DailyLimit = cap;
                        shop.BuyItems = rows;
                    });
                }
                GUILayout.Label(rows[at].DailyLimit == 0 ? "(the shop's)" : "a day", GUILayout.Width(80));

                // RuneSkin.Or supplies the ordinary button style as a fallback for the row-delete
                // style.
                if (GUILayout.Button("✕", RuneSkin.Or(RuneSkin.RowDelete, GUI.skin.button), GUILayout.Width(26)))
                {
                    Change(() =>
                    {
                        // Removal runs inside Change, while the loop above has already finished
                        // drawing this pass, so the shorter list only takes effect on the next
                        // pass.
                        rows.RemoveAt(at);
                        shop.BuyItems = rows;
                    });
                }
                GUILayout.EndHorizontal();

                if (_menu == (menu + "currency"))
                {
                    // The empty id comes first and stands for the primary currency, so the Where
                    // below leaves the primary out of the accepted list to avoid offering it
                    // twice.
                    var choices = new List<(string id, string name)>
                    {
                        (string.Empty, currency + " (the shop's)"),
                    };
                    choices.AddRange(accepted
                        .Where(a => a != shop.PrimaryCurrency)
                        .Select(a => (a, NameOf(AliveIdKind.Currency, a, a))));

                    // The chosen id is written straight into the row; picking the first entry
                    // stores an empty string, which the code above reads as the shop's primary.
                    Menu(choices, v =>
                    {
                        rows[at].Currency = v;
                        shop.BuyItems = rows;
                    }, string.Empty);
                }
            }

            // This Begin/End pair sits outside the loop and must stay balanced with its own
            // EndHorizontal, like each row's pair.
            GUILayout.BeginHorizontal();
            GUILayout.Space(114);
            if (GUILayout.Button("+ An item they buy", GUILayout.Width(170)))
            {
                // The picker callback runs later, so it checks the list at that moment for the
                // item before adding a row.
                Pick("Item they buy", p =>
                {
                    // One row an item
                    if (rows.Any(r => r.Item == p)) return;
                    rows.Add(new BuyItemRow { Item = p });
                    shop.BuyItems = rows;
                }, null);
            }
            GUILayout.EndHorizontal();

            // The hint depends on whether the shop has any buy rows at all.
            if (rows.Count == 0)
            {
                Hint("No items yet: they buy nothing until you add some.");
            }
            else
            {
                Hint("\"worth × rate\" pays what the item is worth on the server times the rate below; \"pays\" is a price of its own. Other currencies must be ones the shop takes.");
            }
        }

        /// <summary>
        /// How merchants buy from players, on the whole server: the server
        /// cannot tell a real item from a spawned one, so these limits are
        /// what bounds selling.
        /// </summary>
        private void DrawEconomy(EconomyForm economy)
        {
            // The two explanatory labels take the full width and are drawn before any of the rows
            // they describe.
            GUILayout.Label("How merchants buy from players, on the whole server. The server cannot tell a real item from a spawned one,");
            GUILayout.Label("so these limits are what bounds selling: the daily limit is the most one player — or one cheat menu — can make a day.");

            GUILayout.BeginHorizontal();
            GUILayout.Label("Merchants pay", GUILayout.Width(150));
            // The rate field is given the bounds 0 and 76, and its label warns that rates above 50
            // make selling the best job on the server.
            var rate = Number("eco.rate", economy.SellRatePercent, 0, 76, 40f);
            if (rate != economy.SellRatePercent) { Change(() => { economy.SellRatePercent = rate; }); }
            GUILayout.Label("% of an item's value (Frontier 30; above 50 selling becomes the best job on the server)");
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Daily sell limit", GUILayout.Width(150));
            // Both the daily cap and the merchant budget further down take a lower bound of 1, so
            // the Number calls here are not given 0 as a minimum.
            var cap = Number("eco.cap", economy.DailySellCap, 1, 100000000, 70f);
            if (cap != economy.DailySellCap) { Change(() => { economy.DailySellCap = cap; }); }
            GUILayout.Label("per player, all merchants together", GUILayout.Width(220));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Of one item", GUILayout.Width(150));
            var perItem = Number("eco.item", economy.PerItemCap, 1, 100000, 50f);
            if (perItem != economy.PerItemCap) { Change(() => { economy.PerItemCap = perItem; }); }
            GUILayout.Label("a day;  bulk items", GUILayout.Width(110));
            // Two caps share one row: PerItemCap for ordinary items and BulkItemCap for the items
            // listed under Bulk items below.
            var bulk = Number("eco.bulk", economy.BulkItemCap, 1, 100000, 50f);
            if (bulk != economy.BulkItemCap) { Change(() => { economy.BulkItemCap = bulk; }); }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Bulk items", GUILayout.Width(150));
            // Each bulk item is a button showing its name with ✕, and clicking it removes that
            // entry from the copied list and saves the list back.
            var bulkItems = economy.BulkItems.ToList();
            for (var i = 0; i < bulkItems.Count; i++)
            {
                var at = i;
                if (GUILayout.Button(ItemCatalog.NameOf(bulkItems[at]) + " ✕", GUILayout.Width(110)))
                {
                    Change(() => { bulkItems.RemoveAt(at); economy.BulkItems = bulkItems; });
                }
            }
            if (GUILayout.Button("+", GUILayout.Width(26)))
            {
                // Adding here does not check for duplicates, so the picker callback appends
                // whatever item is chosen.
                Pick("Bulk item", p => { bulkItems.Add(p); economy.BulkItems = bulkItems; }, null);
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Repeat sales", GUILayout.Width(150));
            GUILayout.Label("each", GUILayout.Width(34));
            // The labels make this row read as one sentence. With bucket 10, decay 80 and floor 20
            // it reads "each 10 of an item pays 80 % of the batch before, never below 20 %".
            var bucket = Number("eco.bucket", economy.DecayBucket, 1, 1000, 40f);
            if (bucket != economy.DecayBucket) { Change(() => { economy.DecayBucket = bucket; }); }
            GUILayout.Label("of an item pays", GUILayout.Width(95));
            var decay = Number("eco.decay", economy.DecayRatePercent, 1, 100, 40f);
            if (decay != economy.DecayRatePercent) { Change(() => { economy.DecayRatePercent = decay; }); }
            GUILayout.Label("% of the batch before, never below", GUILayout.Width(210));
            var floor = Number("eco.floor", economy.DecayFloorPercent, 0, 100, 40f);
            if (floor != economy.DecayFloorPercent) { Change(() => { economy.DecayFloorPercent = floor; }); }
            GUILayout.Label("%");
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("A merchant spends", GUILayout.Width(150));
            var budget = Number("eco.budget", economy.MerchantDailyBudget, 1, 100000000, 70f);
            if (budget != economy.MerchantDailyBudget) { Change(() => { economy.MerchantDailyBudget = budget; }); }
            GUILayout.Label("a day, unless their shop says otherwise", GUILayout.Width(260));
            GUILayout.EndHorizontal();

            // Share of the price paid for an item ALIVE did not give.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Items ALIVE didn't give", GUILayout.Width(150));
            // The percentage runs from 0 to 100 of the price, and its label calls it a deterrent
            // for casual cheats rather than a hard check.
            var provenance = Number("eco.provenance", economy.ProvenancePercent, 0, 100, 40f);
            if (provenance != economy.ProvenancePercent) { Change(() => { economy.ProvenancePercent = provenance; }); }
            GUILayout.Label("% of the price. A tripwire for casual cheats, not a wall: a modded client can fake ALIVE's mark.");
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("A selling day is", GUILayout.Width(150));
            // Only the exact string "game" shows as game time; any other value, including empty,
            // shows as the last 24 real hours.
            if (GUILayout.Button(economy.SellClock == "game" ? "today in the game" : "the last 24 real hours", GUILayout.Width(180)))
            {
                // Each click flips between "game" and "real"; a value other than those two becomes
                // "game" on the first click.
                Change(() => { economy.SellClock = economy.SellClock == "game" ? "real" : "game"; });
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            RuneSkin.Header("Item values");
            Hint("What an item is worth each, over the built-in price sheet; 0 means merchants will not buy it.");
            // The economy form is passed as the sheet, so a newly added price row starts from that
            // item's value there.
            PriceRows("ecoprice", economy.Prices.ToList(), list => { economy.Prices = list; }, "worth", economy);
        }

        /// <summary>One line an item, each with what it is worth in a unit.</summary>
        private void PriceRows(string key, List<PriceRow> rows, Action<List<PriceRow>> save, string unit, EconomyForm sheet = null)
        {
            // PriceRows serves any list of item/value rows; the caller owns storage through save,
            // and unit is only the label drawn after the number.
            for (var i = 0; i < rows.Count; i++)
            {
                var at = i;

                GUILayout.BeginHorizontal();
                if (GUILayout.Button(ItemCatalog.NameOf(rows[at].Item), GUILayout.Width(200)))
                {
                    Pick("Item", p =>
                    {
                        rows[at].Item = p;
                        save(rows);
                    }, null);
                }

                // The field key is the caller's key plus the row index. Rows have no id of their
                // own, so position is what tells one field from another.
                var vu = Number(key + "." + at, rows[at].Vu, 0, 1000000, 70f);
                GUILayout.Label(unit, GUILayout.Width(50));
                if (vu != rows[at].Vu)
                {
                    Change(() =>
                    {
                        rows[at].Vu = vu;
                        save(rows);
                    });
                }

                // Removing a row shifts every later row's index and so its field key. The prefix
                // handed to Forget covers the keys of every row in this list.
                if (GUILayout.Button("✕", GUILayout.Width(26)))
                {
                    Change(() =>
                    {
                        rows.RemoveAt(at);
                        save(rows);
                        Forget(key + ".");
                    });
                }
                GUILayout.EndHorizontal();
            }

            if (GUILayout.Button("+ Item", GUILayout.Width(120)))
            {
                Pick("Item", p =>
                {
                    // Without a sheet, or when ValueOf yields null, a new row starts worth 1.
                    rows.Add(new PriceRow { Item = p, Vu = sheet?.ValueOf(p) ?? 1 });
                    save(rows);
                }, null);
            }
        }

        /// <summary>One stocked line: what it sells, the price, the stock, the deal, the limit.</summary>
        private void DrawLine(ShopForm shop, LineForm line, IReadOnlyList<string> currencies)
        {
            // Line controls are keyed by the line's EntryId rather than by its position, so
            // reordering lines with ▲ and ▼ keeps each line's field keys unchanged.
            var menu = "line." + line.EntryId + ".";

            GUILayout.BeginHorizontal();
            // The ▲ and ▼ buttons pass -1 and +1 to MoveLine on the shop, which owns the order of
            // its lines.
            if (GUILayout.Button("▲", GUILayout.Width(24))) { Change(() => shop.MoveLine(line, -1)); }
            if (GUILayout.Button("▼", GUILayout.Width(24))) { Change(() => shop.MoveLine(line, 1)); }
            if (GUILayout.Button(ItemCatalog.NameOf(line.Item), GUILayout.Width(170)))
            {
                Pick("Item to sell", p => { line.Item = p; }, null);
            }
            GUILayout.Label("×", GUILayout.Width(12));

            var count = Number(menu + "count", line.Count, 1, 999, 45f);
            if (count != line.Count) { Change(() => line.Count = count); }
            GUILayout.Label("for", GUILayout.Width(24));
            // The price is only read here; whether it is written depends on the currency button
            // below.
            var price = Number(menu + "price", line.Price, 0, 1000000, 60f);

            // Priced in barter points, a line can be bought only while the shop
            // has a barter price list.
            var offered = line.Currency.Length == 0 ? shop.Ladder.Count > 0 : currencies.Contains(line.Currency);
            var label = (line.Currency.Length == 0 ? "barter points" : NameOf(AliveIdKind.Currency, line.Currency, line.Currency))
                      + (offered ? " ▾" : " ⚠");

            // The else means a price edit is not saved in the pass where the currency button was
            // clicked; it is saved on a later pass once the button is no longer pressed.
            if (GUILayout.Button(label, GUILayout.Width(120)))
            {
                _menu = _menu == menu + "currency" ? string.Empty : menu + "currency";
            }
            else if (price != line.Price)
            {
                // SetPrice receives the current currency together with the new price, so a price
                // change never changes the currency.
                Change(() => line.SetPrice(line.Currency, price));
            }

            // The ★ toggle marks the line as featured.
            var featured = GUILayout.Toggle(line.Featured, "★", GUILayout.Width(56));
            if (featured != line.Featured) { Change(() => line.Featured = featured); }

            if (GUILayout.Button("Remove", GUILayout.Width(70))) { Change(() => shop.RemoveLine(line)); }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Space(52);

            // Turning stock on or off calls SetStock with starting values 5, max 10 and 5 per
            // restock, whichever way the toggle went.
            var limited = GUILayout.Toggle(line.Limited, "Limited stock", GUILayout.ExpandWidth(false));
            if (limited != line.Limited) { Change(() => line.SetStock(limited, 5, 10, 5)); }

            if (line.Limited)
            {
                GUILayout.Label("start", GUILayout.Width(34));
                var initial = Number(menu + "initial", line.StockInitial, 0, 9999, 45f);
                GUILayout.Label("max", GUILayout.Width(30));
                var max = Number(menu + "max", line.StockMax, 1, 9999, 45f);
                GUILayout.Label("+", GUILayout.Width(14));
                var restock = Number(menu + "restock", line.StockRestock, 0, 9999, 45f);
                GUILayout.Label("per restock", GUILayout.Width(75));

                // The three stock fields are saved together through one SetStock call whenever any
                // of them differs.
                if (initial != line.StockInitial || max != line.StockMax || restock != line.StockRestock)
                {
                    Change(() => line.SetStock(true, initial, max, restock));
                }
            }

            GUILayout.FlexibleSpace();

            // The limit, and which span the count covers.
            GUILayout.Label("Limit", GUILayout.Width(36));
            var limit = Number(menu + "limit", line.LimitCount, 0, 100000, 45f);
            // An empty window is shown and passed on as "day".
            var window = line.LimitWindow.Length == 0 ? "day" : line.LimitWindow;

            GUILayout.Label("per", GUILayout.Width(26));
            if (GUILayout.Button(window, GUILayout.Width(64)))
            {
                // Clicking the window button moves to the next entry of EntryWindows and raises a
                // zero count to 1. For example, count 0 on "day" becomes SetLimit(1, the next
                // window), so choosing a span also switches the limit on.
                Change(() => line.SetLimit(Math.Max(1, line.LimitCount), Next(EntryWindows, window)));
            }
            else if (limit != line.LimitCount)
            {
                // As with the price, a count edit is saved only in a pass where the window button
                // was not clicked.
                Change(() => line.SetLimit(limit, window));
            }

            // Only a daily limit wears a clock.
            if (line.LimitCount > 0 && window == "day"
                && GUILayout.Button(ClockLabel(line.LimitClock), GUILayout.Width(80)))
            {
                // Because of the && short-circuit the clock button is not even drawn unless the
                // count is positive and the window is "day"; each click moves LimitClock to the
                // next entry of Clocks.
                Change(() => line.LimitClock = Next(Clocks, line.LimitClock));
            }
            GUILayout.Label(line.LimitCount == 0 ? "(none)" : string.Empty, GUILayout.Width(44));
            GUILayout.EndHorizontal();

            if (_menu == menu + "currency")
            {
                // The barter points entry has an empty id and is offered only while the shop's
                // Ladder has entries, matching the offered test above.
                var choices = currencies.Select(c => (id: c, name: NameOf(AliveIdKind.Currency, c, c))).ToList();
                if (shop.Ladder.Count > 0) { choices.Add((string.Empty, "barter points (the barter price list)")); }

                // Picking a currency keeps the line's current price and changes only its currency.
                Menu(choices, v => line.SetPrice(v, line.Price), string.Empty);
            }

            // Offered under a currency the shop does not take, the buyer
            // cannot pay it, so the line says it: priced in points with no
            // barter price list, the same.
            if (line.Currency.Length > 0 && !currencies.Contains(line.Currency))
            {
                // This warning and the one below are drawn after the row, so they show even when
                // the currency menu is closed.
                RuneSkin.Line("⚠ Priced in " + NameOf(AliveIdKind.Currency, line.Currency, line.Currency)
                    + ", which this shop does not take. Choose one it takes.", RuneSkin.Amber);
            }
            else if (line.Currency.Length == 0 && shop.Ladder.Count == 0)
            {
                RuneSkin.Line("⚠ Priced in barter points, but the shop has no barter price list. Choose a currency, or add items to the barter price list.", RuneSkin.Amber);
            }
        }

        /// <summary>One trade: what the player gives and gets, its limit and its wait.</summary>
        private void DrawTrade(TradeForm trade)
        {
            // Text is given a width of 240 and a setter that writes the description straight back
            // to the trade.
            Text("Description", trade.Description, 240, v => { trade.Description = v; });

            // Gives and Gets are each copied and handed to ItemRows with a callback that assigns
            // the edited list back.
            ItemRows("THE PLAYER GIVES", "give", trade.Gives.ToList(), list => { trade.Gives = list; });
            ItemRows("THE PLAYER GETS", "get", trade.Gets.ToList(), list => { trade.Gets = list; });

            GUILayout.BeginHorizontal();
            GUILayout.Label("Limit", GUILayout.Width(110));
            var limit = Number("trade.limit", trade.LimitCount, 0, 100000, 50f);
            var window = trade.LimitWindow.Length == 0 ? "day" : trade.LimitWindow;

            GUILayout.Label("per", GUILayout.Width(26));
            if (GUILayout.Button(window, GUILayout.Width(64)))
            {
                // Same rule as a shop line: the window moves to the next entry of TradeWindows
                // here, and a zero count is raised to 1.
                Change(() => trade.SetLimit(Math.Max(1, trade.LimitCount), Next(TradeWindows, window)));
            }
            else if (limit != trade.LimitCount)
            {
                Change(() => trade.SetLimit(limit, window));
            }

            // Unlike a shop line, a trade's limit can use a clock for any window except "ever"; a
            // positive count is still required.
            if (trade.LimitCount > 0 && window != "ever"
                && GUILayout.Button(ClockLabel(trade.LimitClock), GUILayout.Width(80)))
            {
                Change(() => trade.LimitClock = Next(Clocks, trade.LimitClock));
            }
            GUILayout.Label(trade.LimitCount == 0 ? "(no limit)" : string.Empty, GUILayout.Width(70));

            GUILayout.Space(20);
            GUILayout.Label("Wait between trades", GUILayout.Width(130));
            // The wait is given in seconds, with bounds 0 and 604800 (seven days of 86400 seconds
            // each).
            var cooldown = Number("trade.cooldown", trade.CooldownSeconds, 0, 604800, 60f);
            if (cooldown != trade.CooldownSeconds) { Change(() => trade.CooldownSeconds = cooldown); }
            GUILayout.Label("s", GUILayout.Width(12));
            GUILayout.EndHorizontal();

            // The closing label reminds the editor that a trade appears only on shops whose TRADES
            // list has it ticked.
            GUILayout.Label("A merchant offers this trade once it is ticked under TRADES on their shop.");
        }
    }
}
