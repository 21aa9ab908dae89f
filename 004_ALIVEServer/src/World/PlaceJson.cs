/*
 * Checks the JSON a builder sends for a place or a lock and turns it into a PlaceRecord or
 * LockRecord, or returns null with the reason in problem. ReadPlace and ReadLock test fields in a
 * fixed order and stop at the first failure. They then build a fresh body holding only the fields
 * they recognise, in normalised form: coordinates are rounded and fields left at their defaults
 * are omitted. WorldNotes.Carry runs last in each. ReadLock takes a lock's position, prefab, kind
 * and owner from a record that FixedPart rebuilds from stored JSON, so a sender can change only
 * the editable fields. The two Show methods put the stored body back together with the id and
 * update time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Places;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.World;

/// <summary>
/// Reads and writes what a builder sends about a place and about a lock.
///
/// Everything is checked before a record is returned: a shape that is not
/// valid, a message with no words, an exempt entry with no id is refused
/// with the reason.
///
/// <para>The body kept is rebuilt from the fields read, not handed back
/// as sent.</para>
/// </summary>
public static class PlaceJson
{
	/// <summary>
	/// Limit for a place name, a lock label, a key item and an exempt player id. Exempt display
	/// names longer than this are cut short rather than refused.
	/// </summary>
	public const int NameMost = 64;
	public const int MessageMost = 200;
	/// <summary>
	/// Counted after duplicate ids are dropped, so naming one player twice uses up only one place.
	/// </summary>
	public const int ExemptMost = 100;

	public static IReadOnlyList<string> Kinds { get; } = new[]
	{
		"door", "chest", "stand", "portal",
	};

	/// <summary>
	/// Accepted greeting styles. A greeting with no style is given "banner" before it is checked
	/// against this list.
	/// </summary>
	public static IReadOnlyList<string> Styles { get; } = new[]
	{
		"banner", "center", "top_left",
	};

	/// <summary>
	/// The key a place gets from its name.
	/// </summary>
	public static string KeyFor(string name)
	{
		// Lowercases first, then turns every character other than a–z or 0–9 into an underscore.
		// For example, "Old Mill #2" becomes "old_mill__2", and any accented letter also becomes
		// "_".
		var b = new StringBuilder();
		foreach (var c in (name ?? string.Empty).ToLowerInvariant())
		{
			b.Append(c is >= 'a' and <= 'z' || c is >= '0' and <= '9' ? c : '_');
		}

		// A name that is all punctuation would leave the bare scheme
		// behind, and two such names would then share one key.
		var key = b.ToString().Trim('_');
		if (key.Length > 40)
		{
			// Cutting at 40 characters can leave a trailing underscore, which is removed again.
			// The prefixes added below come after the cut, so a key can reach 46 characters.
			key = key[..40].TrimEnd('_');
		}

		if (key.Length == 0)
		{
			key = "place";
		}

		// A single character such as "a" becomes "a_place".
		if (key.Length < 2)
		{
			key += "_place";
		}

		// A key starting with a digit gets a letter in front. "7 Gates" gives "place_7_gates", and
		// "7" alone gives "place_7_place".
		if (!char.IsLetter(key[0]))
		{
			key = "place_" + key;
		}

		return "alive:landmark/" + key;
	}

	/// <summary>
	/// The caller supplies id and key; neither is read from o. The body is rebuilt from the fields
	/// read, so unknown fields in o are dropped.
	/// </summary>
	public static PlaceRecord? ReadPlace(JObject o, long id, string key, string by, long atMs, out string problem)
	{
		problem = "";
		if (o is null)
		{
			problem = "A place was empty.";
			return null;
		}

		var name = Text(o, "name").Trim();
		var shown = name.Length > 0 ? name : "A place";
		if (name.Length == 0)
		{
			return Fail("Every place needs a name.", out problem);
		}

		if (name.Length > NameMost)
		{
			return Fail($"{shown}: its name is longer than {NameMost} characters.", out problem);
		}

		// The shape must be exactly "circle" or "rect", case-sensitive. Only that shape's
		// coordinate fields are read below.
		var circle = string.Equals(Text(o, "shape"), "circle", StringComparison.Ordinal);
		if (!circle && !string.Equals(Text(o, "shape"), "rect", StringComparison.Ordinal))
		{
			return Fail($"{shown}: it must be a circle or a rectangle.", out problem);
		}

		// A band with only one end is not a band but a half-filled form.
		var height = o["height"] as JObject;
		// If height is anything other than an object, it is ignored and there is no band.
		var from = height is null ? null : Number(height, "from");
		var to = height is null ? null : Number(height, "to");
		if (height is not null && (from is null || to is null))
		{
			return Fail($"{shown}: a height band needs both its lower and its upper height.", out problem);
		}

		// Missing or non-numeric coordinates become NaN and are left for PlaceArea.Problem to
		// judge.
		var area = circle
			? new PlaceArea
			{
				Circle = true,
				X = Number(o, "x") ?? double.NaN,
				Z = Number(o, "z") ?? double.NaN,
				R = Number(o, "r") ?? double.NaN,
				From = from,
				To = to,
			}
			: new PlaceArea
			{
				X1 = Number(o, "x1") ?? double.NaN,
				Z1 = Number(o, "z1") ?? double.NaN,
				X2 = Number(o, "x2") ?? double.NaN,
				Z2 = Number(o, "z2") ?? double.NaN,
				From = from,
				To = to,
			};
		var shape = area.Problem();
		if (shape.Length > 0)
		{
			return Fail($"{shown}: {shape}", out problem);
		}

		var body = new JObject { ["name"] = name };
		// Enabled defaults on, as a place's switch does.
		if (o["enabled"] is JToken on && on.Type == JTokenType.Boolean && !(bool)o["enabled"]!)
		{
			body["enabled"] = false;
		}

		body["shape"] = circle ? "circle" : "rect";
		if (circle)
		{
			// The body stores values rounded to one decimal, while area keeps the values as sent.
			// For example, x 12.34 is stored as 12.3.
			body["x"] = Round(area.X);
			body["z"] = Round(area.Z);
			body["r"] = Round(area.R);
		}
		else
		{
			body["x1"] = Round(area.X1);
			body["z1"] = Round(area.Z1);
			body["x2"] = Round(area.X2);
			body["z2"] = Round(area.Z2);
		}

		if (from is not null)
		{
			// to is certain to be set here, because the check above refuses a band that has only
			// one end.
			body["height"] = new JObject { ["from"] = Round(from.Value), ["to"] = Round(to!.Value) };
		}

		PlaceGreeting? greeting = null;
		if (o["announce"] is JObject line)
		{
			var text = Text(line, "text").Trim();
			var second = Text(line, "line").Trim();
			var style = Text(line, "style");
			if (style.Length == 0)
			{
				style = "banner";
			}

			if (text.Length == 0)
			{
				return Fail($"{shown}: the message when a player walks in has no words.", out problem);
			}

			if (text.Length > MessageMost || second.Length > MessageMost)
			{
				return Fail($"{shown}: the message when a player walks in is longer than {MessageMost} characters.", out problem);
			}

			if (!Styles.Contains(style))
			{
				return Fail($"{shown}: the message shows big, in the middle of the screen, or small at the top left.", out problem);
			}

			// Any repeat value other than exactly "every", including a missing one, means the
			// greeting shows once.
			var every = string.Equals(Text(line, "repeat"), "every", StringComparison.Ordinal);
			// Clamped to 0–1440, then truncated. For example, 2.9 becomes 2, −5 becomes 0, and a
			// missing value becomes 0. The value is written only for a repeating greeting with
			// minutes above zero.
			var minutes = (int)Math.Max(0, Math.Min(1440, Number(line, "every_minutes") ?? 0));

			Condition? readWhen = null;
			// A JSON null counts as no conditions. WorldConditions.Read lists its problems, and
			// only the first one is reported.
			if (line["conditions"] is not null && line["conditions"]!.Type != JTokenType.Null)
			{
				IReadOnlyList<string> theirs = null!;
				readWhen = WorldConditions.Read(line["conditions"], "the message of " + name, out theirs);
				if (theirs.Count > 0)
				{
					return Fail($"{shown}: {theirs[0]}", out problem);
				}
			}

			var announce = new JObject { ["text"] = text };
			if (second.Length > 0)
			{
				announce["line"] = second;
			}

			announce["style"] = style;
			announce["repeat"] = every ? "every" : "first";
			if (every && minutes > 0)
			{
				announce["every_minutes"] = minutes;
			}

			if (readWhen is not null)
			{
				// The conditions are stored as sent, deep-copied, not rebuilt from the parsed
				// Condition.
				announce["conditions"] = line["conditions"]!.DeepClone();
			}

			body["announce"] = announce;
			greeting = new PlaceGreeting { Text = text, Line = second, Style = style, Every = every, EveryMinutes = minutes, Condition = readWhen };
		}

		var protect = o["protect"] is JToken prot && prot.Type == JTokenType.Boolean && (bool)o["protect"]!;
		ushort rules = 0;
		if (o["rules"] is JObject named)
		{
			// Only rules set to boolean true reach PlaceRules.Of. The body later lists the names
			// recovered from the resulting mask, not the names that were sent.
			rules = PlaceRules.Of(named.Properties().Where(p => p.Value.Type == JTokenType.Boolean && (bool)p.Value!).Select(p => p.Name));
		}

		// A player named twice is kept once.
		var exempt = new List<PlaceExempt>();
		// Entries that are not objects are skipped without error. An id longer than NameMost gets
		// the same "no id" refusal.
		foreach (var entry in (o["exempt"] as JArray ?? new JArray()).OfType<JObject>())
		{
			var pid = Text(entry, "platform_id").Trim();
			if (pid.Length == 0 || pid.Length > NameMost)
			{
				return Fail($"{shown}: a player it does not hold back has no id.", out problem);
			}

			// Ids are compared case-sensitively, and the first entry's name is the one kept.
			if (!exempt.Any(x => string.Equals(x.PlatformId, pid, StringComparison.Ordinal)))
			{
				exempt.Add(new PlaceExempt(pid, Clip(Text(entry, "name").Trim(), NameMost)));
			}
		}

		if (exempt.Count > ExemptMost)
		{
			return Fail($"{shown}: at most {ExemptMost} players can be named.", out problem);
		}

		var message = Text(o, "message").Trim();
		if (message.Length > MessageMost)
		{
			return Fail($"{shown}: what a player reads when held back is longer than {MessageMost} characters.", out problem);
		}

		if (protect)
		{
			body["protect"] = true;
		}

		body["rules"] = new JObject(PlaceRules.Names(rules).Select(n => new JProperty(n, true)));
		body["exempt"] = new JArray(exempt.Select(e => (object)new JObject { ["platform_id"] = e.PlatformId, ["name"] = e.Name }).ToArray());
		if (message.Length > 0)
		{
			body["message"] = message;
		}

		// Whether it keeps what a player has earned. Only a true is written.
		var keep = o["reputation"] is JToken keepIt && keepIt.Type == JTokenType.Boolean && (bool)o["reputation"]!;
		if (keep)
		{
			body["reputation"] = true;
		}

		// Carry sets problem itself when it fails. Because it runs last, its reason appears only
		// once every other check has passed.
		if (!WorldNotes.Carry(o, body, shown, out problem))
		{
			return null;
		}

		return new PlaceRecord
		{
			Id = id,
			Key = key,
			Name = name,
			On = body["enabled"] is null,
			Area = area,
			Greeting = greeting,
			Protect = protect,
			Rules = rules,
			Exempt = exempt,
			Message = message,
			KeepsReputation = keep,
			Body = body,
			UpdatedBy = by ?? "",
			UpdatedMs = atMs,
		};
	}

	/// <summary>
	/// fixedPart is the server-held part of the lock, normally built by FixedPart. o supplies only
	/// the editable fields.
	/// </summary>
	public static LockRecord? ReadLock(JObject o, LockRecord fixedPart, long atMs, out string problem)
	{
		problem = "";
		if (o is null || fixedPart is null)
		{
			problem = "A lock was empty.";
			return null;
		}

		var label = Text(o, "label").Trim();
		var shown = label.Length > 0 ? label : fixedPart.Name;
		if (label.Length > NameMost)
		{
			return Fail<LockRecord>($"{shown}: its name is longer than {NameMost} characters.", out problem);
		}

		var message = Text(o, "message").Trim();
		if (message.Length > MessageMost)
		{
			return Fail<LockRecord>($"{shown}: what a player reads when it stays shut is longer than {MessageMost} characters.", out problem);
		}

		LockHours? hours = null;
		if (o["hours"] is JObject steps)
		{
			// When a "shop" key is present, the shop branch wins even if from and to are also
			// sent. A non-string shop reads as empty and so fails the prefix test.
			var shop = Text(steps, "shop").Trim();
			if (steps["shop"] is not null)
			{
				if (!shop.StartsWith("alive:shop/", StringComparison.Ordinal) || shop.Length > 128)
				{
					return Fail<LockRecord>($"{shown}: choose the shop whose hours it follows.", out problem);
				}

				hours = new LockHours { Shop = shop };
			}
			else
			{
				var from = Number(steps, "from");
				var to = Number(steps, "to");
				// Both hours must lie between 0 and 24. Their order is not checked, so from 22 to
				// 6 is accepted.
				if (from is null || to is null || from < 0d || from > 24d || to < 0d || to > 24d)
				{
					return Fail<LockRecord>($"{shown}: its hours are from 0 to 24 on the game's clock.", out problem);
				}

				// Hours closer together than 0.01 count as the same. For example, 8 and 8.005 are
				// refused; accepted hours are kept to two decimals.
				if (Math.Abs(from.Value - to.Value) < 0.01)
				{
					return Fail<LockRecord>($"{shown}: it opens and shuts at the same hour.", out problem);
				}

				hours = new LockHours { From = Math.Round(from.Value, 2), To = Math.Round(to.Value, 2) };
			}
		}
		else if (o["hours"] is not null && o["hours"]!.Type != JTokenType.Null)
		{
			return Fail<LockRecord>($"{shown}: its hours are from and to, or a shop.", out problem);
		}

		// let_out defaults to true, and only an explicit boolean false turns it off. shuts_itself
		// is the reverse: only an explicit true turns it on.
		var letOut = o["let_out"] is not JToken let || let.Type != JTokenType.Boolean || (bool)o["let_out"]!;
		var shutsItself = o["shuts_itself"] is JToken si && si.Type == JTokenType.Boolean && (bool)o["shuts_itself"]!;
		// The closed message is length-checked even without hours, but it is stored only when
		// hours exist.
		var closedMessage = Text(o, "closed_message").Trim();
		if (closedMessage.Length > MessageMost)
		{
			return Fail<LockRecord>($"{shown}: what a player reads outside its hours is longer than {MessageMost} characters.", out problem);
		}

		Condition? when = null;
		if (o["conditions"] is not null && o["conditions"]!.Type != JTokenType.Null)
		{
			IReadOnlyList<string> theirs = null!;
			when = WorldConditions.Read(o["conditions"], "the lock " + shown, out theirs);
			if (theirs.Count > 0)
			{
				return Fail<LockRecord>($"{shown}: {theirs[0]}", out problem);
			}
		}

		var keyItem = "";
		var keyMode = "";
		var keyCount = 1;
		var once = true;
		if (o["key"] is JObject keyed)
		{
			keyItem = Text(keyed, "item").Trim();
			keyMode = Text(keyed, "mode");
			if (keyMode.Length == 0)
			{
				keyMode = "carry";
			}

			if (keyItem.Length == 0)
			{
				return Fail<LockRecord>($"{shown}: choose the item it needs, or say it needs no item.", out problem);
			}

			if (keyItem.Length > NameMost)
			{
				return Fail<LockRecord>($"{shown}: the item's name is longer than 64 characters.", out problem);
			}

			if (keyMode != "carry" && keyMode != "hand_over")
			{
				return Fail<LockRecord>($"{shown}: the item is either carried or handed over.", out problem);
			}

			// Clamped to 1–999 and truncated, so 0 becomes 1 and 2.7 becomes 2. once defaults to
			// true in the same way as let_out.
			keyCount = (int)Math.Max(1, Math.Min(999, Number(keyed, "count") ?? 1));
			once = keyed["once"] is not JToken one || one.Type != JTokenType.Boolean || (bool)keyed["once"]!;
		}

		// The body starts from the fixed part, so a sender cannot move the lock or change its
		// prefab or kind.
		var body = new JObject
		{
			["uid"] = fixedPart.Uid,
			["prefab"] = fixedPart.Prefab,
			["kind"] = fixedPart.Kind,
			["x"] = Round(fixedPart.X),
			["y"] = Round(fixedPart.Y),
			["z"] = Round(fixedPart.Z),
		};
		if (label.Length > 0)
		{
			body["label"] = label;
		}

		if (o["enabled"] is JToken lockOn && lockOn.Type == JTokenType.Boolean && !(bool)o["enabled"]!)
		{
			body["enabled"] = false;
		}

		if (when is not null)
		{
			body["conditions"] = o["conditions"]!.DeepClone();
		}

		if (keyItem.Length > 0)
		{
			var key = new JObject { ["item"] = keyItem, ["count"] = keyCount, ["mode"] = keyMode };
			// once is written only when the key is handed over and once is off. The record's Once
			// still holds whatever was read.
			if (keyMode == "hand_over" && !once)
			{
				key["once"] = false;
			}

			body["key"] = key;
		}

		if (message.Length > 0)
		{
			body["message"] = message;
		}

		if (hours is not null)
		{
			body["hours"] = hours.Shop.Length > 0 ? new JObject { ["shop"] = hours.Shop } : new JObject { ["from"] = hours.From, ["to"] = hours.To };
		}

		if (hours is not null && !letOut)
		{
			body["let_out"] = false;
		}

		if (hours is not null && shutsItself)
		{
			body["shuts_itself"] = true;
		}

		if (hours is not null && closedMessage.Length > 0)
		{
			body["closed_message"] = closedMessage;
		}

		if (fixedPart.OutX is not null && fixedPart.OutZ is not null)
		{
			// The outside point is kept to three decimals, while the lock's own position is kept
			// to one.
			body["outside"] = new JArray(Math.Round(fixedPart.OutX.Value, 3), Math.Round(fixedPart.OutZ.Value, 3));
		}

		if (fixedPart.By.Length > 0)
		{
			body["by"] = fixedPart.By;
		}

		if (fixedPart.Gone)
		{
			body["gone"] = true;
		}

		if (!WorldNotes.Carry(o, body, shown, out problem))
		{
			return null;
		}

		return new LockRecord
		{
			Id = fixedPart.Id,
			Uid = fixedPart.Uid,
			Prefab = fixedPart.Prefab,
			Kind = fixedPart.Kind,
			X = fixedPart.X,
			Y = fixedPart.Y,
			Z = fixedPart.Z,
			Label = label,
			On = body["enabled"] is null,
			Condition = when,
			KeyItem = keyItem,
			KeyCount = keyCount,
			KeyMode = keyItem.Length > 0 ? keyMode : "",
			Once = once,
			Message = message,
			By = fixedPart.By,
			Gone = fixedPart.Gone,
			Body = body,
			UpdatedMs = atMs,
			Hours = hours,
			LetOut = letOut,
			ShutsItself = hours is not null && shutsItself,
			ClosedMessage = hours is not null ? closedMessage : "",
			OutX = fixedPart.OutX,
			OutZ = fixedPart.OutZ,
		};
	}

	/// <summary>
	/// The part of a lock the server keeps itself, read from what was stored.
	/// </summary>
	public static LockRecord? FixedPart(JObject o, long id, string uid)
	{
		// Missing coordinates read as 0. Each outside value is accepted only when outside is a
		// two-number array; otherwise it is null. ReadLock writes outside back only when both
		// values are set.
		return new LockRecord
		{
			Id = id,
			Uid = uid,
			Prefab = Text(o, "prefab"),
			Kind = Text(o, "kind"),
			X = Number(o, "x") ?? 0d,
			Y = Number(o, "y") ?? 0d,
			Z = Number(o, "z") ?? 0d,
			By = Text(o, "by"),
			Gone = o["gone"] is JToken g && g.Type == JTokenType.Boolean && (bool)o["gone"]!,
			OutX = o["outside"] is JArray p && p.Count == 2 && p[0].Type is JTokenType.Integer or JTokenType.Float ? (double)p[0] : null,
			OutZ = o["outside"] is JArray q && q.Count == 2 && q[1].Type is JTokenType.Integer or JTokenType.Float ? (double)q[1] : null,
		};
	}

	public static JObject Show(PlaceRecord p)
	{
		// Body fields are deep-copied, so changes made to the returned object leave the record's
		// body untouched.
		var o = new JObject { ["id"] = p.Id, ["key"] = p.Key };
		foreach (var part in p.Body.Properties())
		{
			o[part.Name] = part.Value!.DeepClone();
		}

		if (p.UpdatedBy.Length > 0)
		{
			o["by"] = p.UpdatedBy;
		}

		o["updated_ms"] = p.UpdatedMs;
		return o;
	}

	public static JObject Show(LockRecord l)
	{
		// Unlike a place, a lock has no updated-by field added here. Its "by" already comes from
		// the body, taken from the fixed part.
		var o = new JObject { ["id"] = l.Id };
		foreach (var part in l.Body.Properties())
		{
			o[part.Name] = part.Value!.DeepClone();
		}

		o["updated_ms"] = l.UpdatedMs;
		return o;
	}

	/// <summary>
	/// Sets problem and returns null, so a caller can refuse with a single return statement.
	/// </summary>
	private static T? Fail<T>(string why, out string problem) where T : class
	{
		problem = why;
		return null;
	}

	private static PlaceRecord? Fail(string why, out string problem)
	{
		return Fail<PlaceRecord>(why, out problem);
	}

	private static string Text(JObject o, string key)
	{
		// Anything that is not a JSON string reads as empty. A numeric name therefore counts as no
		// name.
		return o[key] is JToken t && t.Type == JTokenType.String ? (string)o[key]! : "";
	}

	private static double? Number(JObject o, string key)
	{
		if (o[key] is not JToken t)
		{
			return null;
		}

		// Only JSON integers and floats count. A numeric string such as "12" reads as null.
		return t.Type is JTokenType.Integer or JTokenType.Float ? (double)t : null;
	}

	private static double Round(double v)
	{
		// Uses the default midpoint rule, rounding to even, so 0.25 becomes 0.2.
		return Math.Round(v, 1);
	}

	private static string Clip(string s, int most)
	{
		return s.Length > most ? s[..most] : s;
	}
}
