/*
 * Draws, on every GUI pass, the editor rows for a block's list of effects and for a single
 * condition, plus the pickers for a conversation step and for an NPC's look. Each editor reads its
 * values from the row it is given, shows them in IMGUI widgets, and compares what a widget gives
 * back with what is stored. Only a difference becomes an edit, made inside Change and handed back
 * through the caller's save or set callback. All dropdowns share the single _menu string, so
 * opening one by its key closes any other, and tapping the same button again closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client;

internal sealed partial class ShopEditorView
{
    /// <summary>
    /// A block's effects: the ones it runs, in order, each one a short line of its own, and the plus for the next
    /// one. Tapping an effect's type opens the choice of types; the rest of the line is what that one does, in the
    /// same shape as a condition.
    /// </summary>
    private void EffectsBlock(string key, string label, float indent, float labelWidth, IReadOnlyList<EffectRow> shown, Action<IReadOnlyList<EffectRow>> save)
    {
        // A copy of the shown rows, so removing, replacing or adding works on this list and the
        // caller gets the changed list through save.
        List<EffectRow> effects = shown.ToList();
        for (int e = 0; e < effects.Count; e++)
        {
            // The C# for loop shares one e across every pass, so each row keeps its own copy; the
            // lambdas below run after the loop has moved on and would otherwise all see the last
            // index.
            int at = e;
            GUILayout.BeginHorizontal();
            GUILayout.Space(indent);
            // Only the first row carries the block's label, so the effects line up under it like
            // one field.
            GUILayout.Label(at == 0 ? label : string.Empty, GUILayout.Width(labelWidth));
            if (GUILayout.Button(EditorWords.Effect(effects[at].Type), GUILayout.Width(140f)))
            {
                // The menu key holds the row index, for example "fxt2" after the block key for the
                // third row, so each row's type menu opens on its own.
                _menu = _menu == key + "fxt" + at ? string.Empty : key + "fxt" + at;
            }

            // A change to any field of this row saves the whole list, since the row is an element
            // of effects.
            EffectFields(key + "fx" + at, effects[at], () => save(effects));
            if (GUILayout.Button("✕", GUILayout.Width(26f)))
            {
                Change(() =>
                {
                    effects.RemoveAt(at);
                    save(effects);
                });
            }

            GUILayout.EndHorizontal();

            if (_menu == key + "fxt" + at)
            {
                // Picking a type replaces the row with a fresh one from EffectRow.Start, so the
                // old type's target and amount are not carried over.
                Menu(EffectRow.Types.Select(t => (t, EditorWords.Effect(t))).ToList(), v =>
                {
                    // A type whose field is "quest" starts on the first listed quest, or on an
                    // empty id when no quest is listed.
                    string quest = Editor.Listed(AliveIdKind.Quest).Select(q => q.Id).FirstOrDefault() ?? string.Empty;
                    effects[at] = EffectRow.Start(v, EffectRow.FieldOf(v) == "quest" ? quest : string.Empty);
                    save(effects);
                }, string.Empty);
            }
        }

        // The plus is on its own last line, where the next line would sit.
        GUILayout.BeginHorizontal();
        GUILayout.Space(indent);
        // With no rows yet, this last line is the only one, so it carries the label.
        GUILayout.Label(effects.Count == 0 ? label : string.Empty, GUILayout.Width(labelWidth));
        if (GUILayout.Button("+ effect", GUILayout.Width(80f)))
        {
            // The quest is looked up before Change, in the same way as a type change from the
            // menu.
            string quest = Editor.Listed(AliveIdKind.Quest).Select(q => q.Id).FirstOrDefault() ?? string.Empty;
            Change(() =>
            {
                // The first effect of a "When reached" block starts as set_flag; every other new
                // effect starts as start_quest.
                string kind = effects.Count == 0 && label == "When reached" ? "set_flag" : "start_quest";
                effects.Add(EffectRow.Start(kind, EffectRow.FieldOf(kind) == "quest" ? quest : string.Empty));
                save(effects);
            });
        }

        if (effects.Count == 0)
        {
            // Shows "nothing" beside the plus while the block has no effects.
            GUILayout.Label("nothing", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
        }

        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// What one effect asks for after the words: a shop opens by its list, an amount is an amount, flag names are
    /// typed as words and stored with the alive:flag/ in front of them; every choice stores as it is made.
    /// </summary>
    private void EffectFields(string key, EffectRow effect, Action save)
    {
        switch (effect.Type)
        {
            case "open_shop":
                PickId(key + "t", AliveIdKind.Shop, effect.Target, "(pick a shop)", v =>
                {
                    effect.Target = v;
                    save();
                }, 170f);
                break;
            // The relationship change runs from -200 to 200, so it can go down as well as up.
            case "adjust_relationship":
                PickId(key + "t", AliveIdKind.NonPlayerCharacter, effect.Target, "(pick an NPC)", v =>
                {
                    effect.Target = v;
                    save();
                }, 150f);
                GUILayout.Label("by", GUILayout.Width(20f));
                Amount(key, effect, -200, 200, save);
                break;
            // Both currency effects share one shape: a currency, then an amount from 1 to 1000000.
            case "grant_currency":
            case "take_currency":
                PickId(key + "t", AliveIdKind.Currency, effect.Target, "(pick a currency)", v =>
                {
                    effect.Target = v;
                    save();
                }, 150f);
                Amount(key, effect, 1, 1000000, save);
                break;
            case "take_item":
            case "grant_item":
                // Items are not picked by id kind but through the Item picker, and the button
                // shows ItemCatalog's name for the stored target.
                if (GUILayout.Button(effect.Target.Length == 0 ? "(pick an item)" : ItemCatalog.NameOf(effect.Target), GUILayout.Width(170f)))
                {
                    Pick("Item", p =>
                    {
                        effect.Target = p;
                        save();
                    }, null);
                }

                GUILayout.Label("×", GUILayout.Width(12f));
                Amount(key, effect, 1, 9999, save);
                break;
            case "clear_flag":
            case "set_flag":
                Slug(key, effect, "alive:flag/", save);
                break;
            // The counter step goes from -1000000 to 1000000, so a counter can be lowered as well
            // as raised.
            case "add_counter":
                Slug(key, effect, "alive:counter/", save);
                GUILayout.Label("by", GUILayout.Width(20f));
                Amount(key, effect, -1000000, 1000000, save);
                break;
            case "play_emote":
            {
                if (GUILayout.Button(effect.Target.Length == 0 ? "(pick)" : effect.Target, GUILayout.Width(120f)))
                {
                    // The emote menu has its own key, ending in "e", so it can open while other
                    // effect rows stay shut.
                    _menu = _menu == key + "e" ? string.Empty : key + "e";
                }

                if (_menu == key + "e")
                {
                    Menu(EffectRow.Emotes.Select(e => (e, e)).ToList(), v =>
                    {
                        effect.Target = v;
                        save();
                    }, string.Empty);
                }

                break;
            }
            case "send_message":
            {
                string text = Box(effect.Target, 250, 300f);
                // An emptied message box is not stored, so a message always keeps some text.
                if (text != effect.Target && text.Length > 0)
                {
                    Change(() =>
                    {
                        effect.Target = text;
                        save();
                    });
                }

                break;
            }
            case "teleport":
            {
                // Each coordinate has its own key, so each box is read and compared apart from the
                // others.
                Coordinate(key + "x", "x", effect.X, v => effect.X = v, save);
                Coordinate(key + "y", "y", effect.Y, v => effect.Y = v, save);
                Coordinate(key + "z", "z", effect.Z, v => effect.Z = v, save);
                // The button fills all three at once with where the player is standing, cut to whole meters.
                if (Player.m_localPlayer != null && GUILayout.Button("Where I stand", GUILayout.Width(110f)))
                {
                    // The cast to long cuts toward zero, so a position of 12.9, -3.8, 40.2 is
                    // stored as 12, -3, 40.
                    Vector3 at = Player.m_localPlayer.transform.position;
                    Change(() =>
                    {
                        effect.X = (long)at.x;
                        effect.Y = (long)at.y;
                        effect.Z = (long)at.z;
                        // Drops whatever is kept under the three boxes' keys in _buffers, so
                        // nothing kept for them outlasts the new values.
                        _buffers.Remove(key + "x");
                        _buffers.Remove(key + "y");
                        _buffers.Remove(key + "z");
                        save();
                    });
                }

                break;
            }
            case "advance_objective":
            {
                PickId(key + "t", AliveIdKind.Quest, effect.Target, "(pick a quest)", v =>
                {
                    effect.Target = v;
                    save();
                }, 150f);
                GUILayout.Label("step", GUILayout.Width(30f));
                // The step is stored as typed, up to 64 characters, with no slug applied, unlike a
                // condition's step.
                string step = GUILayout.TextField(effect.Objective, 64, GUILayout.Width(100f));
                if (step != effect.Objective)
                {
                    Change(() =>
                    {
                        effect.Objective = step;
                        save();
                    });
                }

                // The count for the step runs from 1 to 10000.
                Amount(key, effect, 1, 10000, save);
                break;
            }
            default:
                // Any type not listed above, the quest effects among them, takes a quest and
                // nothing more.
                PickId(key + "t", AliveIdKind.Quest, effect.Target, "(pick a quest)", v =>
                {
                    effect.Target = v;
                    save();
                }, 170f);
                break;
        }
    }

    /// <summary>
    /// Someone clicking into a number box and leaving it gives the same value back; only a different one makes an act.
    /// </summary>
    private void Amount(string key, EffectRow effect, long min, long max, Action save)
    {
        long amount = Number(key + "n", effect.Amount, min, max, 60f);
        if (amount != effect.Amount)
        {
            Change(() =>
            {
                effect.Amount = amount;
                save();
            });
        }
    }

    /// <summary>
    /// A flag or counter name typed plain and stored with its prefix; only a name of at least two letters is taken.
    /// </summary>
    private void Slug(string key, EffectRow effect, string prefix, Action save)
    {
        // A stored "alive:flag/met_guard" is shown as "met_guard"; a target without the prefix is
        // shown whole.
        string shown = effect.Target.StartsWith(prefix, StringComparison.Ordinal) ? effect.Target[prefix.Length..] : effect.Target;
        string typed = GUILayout.TextField(shown, 40, GUILayout.Width(150f));
        string slug = DialogueForm.Slug(typed, string.Empty);
        // An unchanged box makes no edit, and a slug of one letter or none is not stored, so the
        // box shows the stored name again on the next pass.
        if (typed != shown && slug.Length > 1)
        {
            Change(() =>
            {
                effect.Target = prefix + slug;
                save();
            });
        }
    }

    /// <summary>One number box for one of the three, with the box's value given back unless it has changed.</summary>
    private void Coordinate(string key, string label, double value, Action<double> set, Action save)
    {
        GUILayout.Label(label, GUILayout.Width(12f));
        // The box takes a whole number from -20000 to 20000.
        long typed = Number(key, (long)value, -20000, 20000, 60f);
        if (typed != (long)value)
        {
            Change(() =>
            {
                set(typed);
                save();
            });
        }
    }

    /// <summary>
    /// What to show for a stored reference: the name of whatever it names. An id that does not parse still comes
    /// through untouched rather than being hidden.
    /// </summary>
    private string Named(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return "(nothing)";
        }

        // The parsed id picks which kind of name to look up, and the id itself is passed as the
        // fallback.
        return AliveId.TryParse(id, out AliveId parsed, out _) ? NameOf(parsed.Kind, id, id) : id;
    }

    /// <summary>
    /// A test from the mod's plain list: an NPC's standing at least some number, a flag, a counter against a
    /// number, a quest reached or a step done, a currency holding at least; Not turns each of those round. An
    /// advanced condition is not one this list can hold, and the editor shows it as it is and does not touch it.
    /// </summary>
    private void ConditionEditor(string key, SimpleCondition condition, bool advanced, Action<SimpleCondition> set)
    {
        if (advanced)
        {
            GUILayout.Label("(an advanced condition, kept as it is)", GUILayout.Width(230f));
            if (GUILayout.Button("Clear", GUILayout.Width(60f)))
            {
                // Clearing sets the condition to null, which then draws as "always".
                Change(() => set(null));
            }

            return;
        }

        if (condition is null)
        {
            GUILayout.Label("always", GUILayout.Width(60f));
            if (GUILayout.Button("+ condition", GUILayout.Width(90f)))
            {
                string quest = Editor.Listed(AliveIdKind.Quest).Select(q => q.Id).FirstOrDefault() ?? string.Empty;
                // A new condition starts as "quest_state" on the first listed quest, or on an
                // empty id when there is none, in state "available".
                Change(() => set(new SimpleCondition { Type = "quest_state", Subject = quest, State = "available" }));
            }

            return;
        }

        if (GUILayout.Button(new GUIContent(condition.Not ? "NOT" : "is",
            "Turns the test round: it is met when the test is not. For example, “not” with “Has a flag” means they do not have it."),
            GUILayout.Width(40f)))
        {
            Change(() =>
            {
                // Only Not flips; the type and its fields stay, and the same object is passed back
                // through set.
                condition.Not = !condition.Not;
                set(condition);
            });
        }

        if (GUILayout.Button(new GUIContent(EditorWords.Condition(condition.Type), EditorWords.ConditionHelp(condition.Type)), GUILayout.Width(120f)))
        {
            _menu = _menu == key + "type" ? string.Empty : key + "type";
        }

        // While the type menu is open, the fields and the cross are not drawn, because the method
        // returns right after the menu.
        if (_menu == key + "type")
        {
            string menu = _menu;
            Popups.Menu(menu,
                SimpleCondition.Types.Select(t => new PopupChoice(t, EditorWords.Condition(t), true, EditorWords.ConditionHelp(t))),
                v =>
                {
                    _menu = string.Empty;
                    // A new type gives a fresh condition from SimpleCondition.Start with only Not
                    // carried over, so values that belong to the old type are dropped.
                    Change(() => set(SimpleCondition.Start(v, condition.Not)));
                }, () => _menu = string.Empty, string.Empty, false);
            return;
        }

        switch (condition.Type)
        {
            case "quest_state":
                PickId(key + "q", AliveIdKind.Quest, condition.Subject, "(pick a quest)", v =>
                {
                    condition.Subject = v;
                    set(condition);
                }, 160f);
                if (GUILayout.Button(new GUIContent(EditorWords.QuestState(condition.State), EditorWords.QuestStateHelp(condition.State)), GUILayout.Width(120f)))
                {
                    Change(() =>
                    {
                        // Each tap moves the state on to the one Next picks from
                        // SimpleCondition.QuestStates after the current state.
                        condition.State = Next(SimpleCondition.QuestStates.ToArray(), condition.State);
                        set(condition);
                    });
                }

                break;
            case "quest_objective_done":
                PickId(key + "q", AliveIdKind.Quest, condition.Subject, "(pick a quest)", v =>
                {
                    condition.Subject = v;
                    set(condition);
                }, 160f);
                GUILayout.Label("step", GUILayout.Width(32f));
                string step = GUILayout.TextField(condition.Step, 48, GUILayout.Width(110f));
                // The step is stored as its slug, so the box then shows the slugged form. Unlike a
                // flag name, one letter is enough here.
                string stepSlug = DialogueForm.Slug(step, string.Empty);
                if (step != condition.Step && stepSlug.Length > 0)
                {
                    Change(() =>
                    {
                        condition.Step = stepSlug;
                        set(condition);
                    });
                }

                GUILayout.Label("done", GUILayout.Width(34f));
                break;
            case "player_flag":
                SlugField(key, condition, "alive:flag/", set);
                break;
            case "player_counter":
            {
                SlugField(key, condition, "alive:counter/", set);
                // Each tap moves to the next comparison in SimpleCondition.CounterOps; the button
                // shows it through EditorWords.Op.
                if (GUILayout.Button(EditorWords.Op(condition.Op), GUILayout.Width(70f)))
                {
                    Change(() =>
                    {
                        condition.Op = Next(SimpleCondition.CounterOps.ToArray(), condition.Op);
                        set(condition);
                    });
                }

                // The counter is compared against a number from -1000000000 to 1000000000.
                long amount = Number(key + "v", condition.Value, -1000000000, 1000000000, 60f);
                if (amount != condition.Value)
                {
                    Change(() =>
                    {
                        condition.Value = amount;
                        set(condition);
                    });
                }

                break;
            }
            case "currency_at_least":
            {
                // A currency amount cannot go below 0, since the test is "at least".
                long amount = Number(key + "v", condition.Value, 0, 1000000000, 60f);
                if (amount != condition.Value)
                {
                    Change(() =>
                    {
                        condition.Value = amount;
                        set(condition);
                    });
                }

                PickId(key + "c", AliveIdKind.Currency, condition.Subject, "(pick a currency)", v =>
                {
                    condition.Subject = v;
                    set(condition);
                }, 140f);
                break;
            }
            case "world_key":
            {
                // One of the world's own keys, typed by hand or picked from the common ones.
                string typedKey = GUILayout.TextField(condition.Subject, 64, GUILayout.Width(150f));
                // The key is stored trimmed, and a box holding only spaces is not stored.
                if (typedKey != condition.Subject && typedKey.Trim().Length > 0)
                {
                    Change(() =>
                    {
                        condition.Subject = typedKey.Trim();
                        set(condition);
                    });
                }

                if (GUILayout.Button("▾", GUILayout.Width(24f)))
                {
                    _menu = _menu == key + "keys" ? string.Empty : key + "keys";
                }

                if (_menu == key + "keys")
                {
                    // A common key replaces the typed one at once, with no trim, since the list
                    // gives it whole.
                    Menu(SimpleCondition.CommonWorldKeys.Select(k => (k, k)).ToList(), v =>
                    {
                        condition.Subject = v;
                        set(condition);
                    }, string.Empty);
                }

                break;
            }
            case "in_biome":
                // An empty subject shows "Meadows" but stays empty until tapped; a tap stores the
                // biome Next picks after the current subject.
                if (GUILayout.Button(condition.Subject.Length == 0 ? "Meadows" : condition.Subject, GUILayout.Width(110f)))
                {
                    Change(() =>
                    {
                        condition.Subject = Next(SimpleCondition.Biomes.ToArray(), condition.Subject);
                        set(condition);
                    });
                }

                break;
            case "time_of_day":
            {
                GUILayout.Label("from", GUILayout.Width(32f));
                // Hours run from 0 to 24; the stored hour is cut to a whole number for the box and
                // for the test, so a fraction stays until a new hour is typed.
                long from = Number(key + "from", (long)condition.FromHour, 0, 24, 36f);
                if (from != (long)condition.FromHour)
                {
                    Change(() =>
                    {
                        condition.FromHour = from;
                        set(condition);
                    });
                }

                GUILayout.Label("to", GUILayout.Width(18f));
                long to = Number(key + "to", (long)condition.ToHour, 0, 24, 36f);
                if (to != (long)condition.ToHour)
                {
                    Change(() =>
                    {
                        condition.ToHour = to;
                        set(condition);
                    });
                }

                GUILayout.Label("o'clock, in game", GUILayout.Width(100f));
                break;
            }
            case "random":
            {
                // The stored chance is a fraction shown as a percent, rounded half up: 0.333 gives
                // 33.3 plus 0.5, which floors to 33. The test uses the same rounding, so an
                // untouched box makes no edit.
                long percent = Number(key + "pct", (long)Math.Floor(condition.Chance * 100 + 0.5), 0, 100, 40f);
                if (percent != (long)Math.Floor(condition.Chance * 100 + 0.5))
                {
                    Change(() =>
                    {
                        // A typed 40 is stored as 0.4.
                        condition.Chance = percent / 100d;
                        set(condition);
                    });
                }

                GUILayout.Label("% (once a day)", GUILayout.Width(90f));
                break;
            }
            default:
                // Every type not named above falls here and is shown as an NPC's standing of at
                // least a value from -100 to 100.
                PickId(key + "n", AliveIdKind.NonPlayerCharacter, condition.Subject, "(pick an NPC)", v =>
                {
                    condition.Subject = v;
                    set(condition);
                }, 140f);
                GUILayout.Label("at least", GUILayout.Width(50f));
                long value = Number(key + "v", condition.Value, -100, 100, 40f);
                if (value != condition.Value)
                {
                    Change(() =>
                    {
                        condition.Value = value;
                        set(condition);
                    });
                }

                break;
        }

        if (GUILayout.Button("✕", GUILayout.Width(26f)))
        {
            // Removes the condition, which leaves it as "always".
            Change(() => set(null));
        }
    }

    /// <summary>
    /// A flag or counter name written plain and stored with its prefix; only a name of at least two letters is taken.
    /// </summary>
    private void SlugField(string key, SimpleCondition condition, string prefix, Action<SimpleCondition> set)
    {
        string shown = condition.Subject.StartsWith(prefix, StringComparison.Ordinal) ? condition.Subject[prefix.Length..] : condition.Subject;
        string typed = GUILayout.TextField(shown, 40, GUILayout.Width(150f));
        string slug = DialogueForm.Slug(typed, string.Empty);
        if (typed != shown && slug.Length > 1)
        {
            Change(() =>
            {
                condition.Subject = prefix + slug;
                set(condition);
            });
        }
    }

    /// <summary>
    /// Where an option leads, named and opened as a list of the conversation's steps, with "none" as the first choice.
    /// </summary>
    private void NodePick(DialogueForm talk, string key, string current, string none, Action<string> set)
    {
        if (GUILayout.Button(current.Length == 0 ? none : current, GUILayout.Width(170f)))
        {
            _menu = _menu == key ? string.Empty : key;
        }

        if (_menu != key)
        {
            return;
        }

        // The empty id comes first, labelled with none, so a choice can be cleared; each step
        // after it is shown by its own id.
        List<ValueTuple<string, string>> choices = new() { (string.Empty, none) };
        choices.AddRange(talk.NodeIds.Select(n => (n, n)));
        // The chosen id, empty or not, goes straight to set.
        Menu(choices, set, string.Empty);
    }

    /// <summary>
    /// What this NPC looks like, behind one button: a man, a woman or a chosen model. The size box shows only while
    /// the NPC is not an object; choosing an object tells the author that size, hair, colours and clothes are gone.
    /// </summary>
    private void DrawBody(NpcForm npc)
    {
        string prefab = npc.Shape;
        // A chosen model wins, shown with its catalog name and prefab; without one, a placed
        // object is described as built, and any other NPC as a woman or a man by Female.
        string named = prefab.Length > 0
            ? ModelCatalog.NameOf(prefab) + "  (" + prefab + ")"
            : npc.UsesPlacedObject ? "what it is built as" : npc.Female ? "a woman" : "a man";
        GUILayout.BeginHorizontal();
        GUILayout.Label("Looks like", GUILayout.Width(110f));
        if (GUILayout.Button(named + "  ▾", GUILayout.Width(280f)))
        {
            _menu = _menu == "npc.body" ? string.Empty : "npc.body";
        }

        if (!npc.IsObject)
        {
            GUILayout.Space(16f);
            GUILayout.Label("Size", GUILayout.Width(34f));
            // Scale is a fraction shown as a rounded percent from 70 to 140, so 1.0 shows as 100
            // and a typed 85 is stored as 0.85.
            long percent = Number("npc.scale", (long)Math.Floor(npc.Scale * 100 + 0.5), 70, 140, 45f);
            GUILayout.Label("% (70 to 140)", GUILayout.Width(90f));
            if (percent != (long)Math.Floor(npc.Scale * 100 + 0.5))
            {
                Change(() => npc.Scale = percent / 100.0);
            }
        }

        GUILayout.EndHorizontal();

        if (_menu != "npc.body")
        {
            return;
        }

        Popups.Menu("npc.body", Bodies, v =>
        {
            _menu = string.Empty;
            // Any choice other than "model" only sets Female, with "woman" setting it true and
            // anything else false.
            if (v != "model")
            {
                Change(() => npc.Female = v == "woman");
                return;
            }

            PickModel("Looks like", prefab =>
            {
                // This is read before LookLike runs, so it holds only when an NPC that was not an
                // object becomes one; picking an object for an NPC that already is one gives no
                // message.
                bool drafted = ModelCatalog.IsObject(prefab) && !npc.IsObject;
                Change(() => npc.LookLike(prefab, ModelCatalog.IsObject(prefab)));
                if (drafted)
                {
                    // The message is shown after the change is made, since that is the moment its
                    // size and clothes stop applying.
                    Say("They are an object now: no size, hair, colours or clothes. Choose a man or a woman to have those back.");
                }
            });
        }, () => _menu = string.Empty, string.Empty);
    }
}
