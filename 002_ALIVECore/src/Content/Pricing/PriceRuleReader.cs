/*
 * Turns one price rule file into a PriceRule and records its findings in a shared report. Read
 * parses the JSON, reads the envelope using the price rule field list, then reads each field. It
 * reads op before value and stacking before group, because the earlier field decides the later
 * one's range or whether it is needed. A rule is built only if this call added no errors and every
 * required part came back; the chosen strings are then mapped to their enums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Shops;
using ALIVE.Core.Content.Validation;

namespace ALIVE.Core.Content.Pricing
{
	/// <summary>
	/// Reads one price rule file. Stateless.
	/// </summary>
	public static class PriceRuleReader
	{
		/// <summary>
		/// Consequence text shared by most of the field checks below.
		/// </summary>
		const string PriceConsequence = "Prices would come out different from the ones you meant, in the player's favour or against it.";

		/// <summary>
		/// The keys specific to price rules, passed to EnvelopeReader together with the price rule
		/// id kind.
		/// </summary>
		static readonly string[] KindFields =
		{
			"direction", "target", "conditions", "op", "value",
			"priority", "stacking", "group", "floor", "ceiling", "display_label",
		};

		static readonly string[] Directions = { "buy", "sell", "both" };
		static readonly string[] Ops = { "multiply", "add", "set", "min", "max" };
		static readonly string[] Stackings = { "stack", "exclusive_group", "highest_only" };

		/// <summary>Read one price rule. Null if the file is not one, or has errors.</summary>
		public static PriceRule? Read(string pack, string file, string json, ValidationReport report)
		{
			if (pack == null) { throw new ArgumentNullException("pack"); }
			if (file == null) { throw new ArgumentNullException("file"); }
			if (json == null) { throw new ArgumentNullException("json"); }
			if (report == null) { throw new ArgumentNullException("report"); }

			int errorsBefore = report.ErrorCount;
			JObject? root = ContentJson.Parse(json, pack, file, report);
			if (root == null) { return null; }

			FieldReader fields = new FieldReader(pack, file, "price rule", report,
				"no shop could use it",
				"This price rule would not load, and every shop that uses it would refuse to trade until it is fixed.");

			ContentEnvelope? envelope = EnvelopeReader.Read(fields, root, AliveIdKind.PriceRule, KindFields);

			// Direction defaults to buy when it is absent.
			string? direction = fields.Enum(root, "direction", Directions, "buy",
				false, PriceConsequence, "which trades it touches");

			// An omitted target is every item.
			ItemSelector? target;
			// An explicit null target is treated the same as an omitted one.
			JToken? targetToken = root["target"];
			if (targetToken != null && targetToken.Type != JTokenType.Null)
			{
				target = SelectorReader.Read(fields, targetToken, "target", PriceConsequence);
			}
			else
			{
				target = ItemSelector.Any;
			}

			Condition? conditions = ConditionReader.ReadOptional(fields, root, "conditions", PriceConsequence);

			// op is required and has no default, unlike direction and stacking.
			string? op = fields.Enum(root, "op", Ops, null, true, PriceConsequence, "the operation (multiply, add, set, min or max)");
			double? value = ReadValue(fields, root, op, PriceConsequence);

			// A missing priority means 100. The allowed range is 0 to 1000.
			int priority = fields.OptionalIntInRange(root, "priority", 0, 1000, 100, PriceConsequence);

			string? stacking = fields.Enum(root, "stacking", Stackings, "stack", false, PriceConsequence, "how it combines with other rules");
			string? group = ReadGroup(fields, root, stacking, PriceConsequence);

			// Floor defaults to 1 and may be anywhere from 0 to one trillion.
			long floor = fields.OptionalLongInRange(root, "floor", 0L, 1000000000000L, 1L, PriceConsequence);
			long? ceiling = null;
			JToken? ceilingToken = root["ceiling"];
			// Floor must be read first because it sets the ceiling's lower bound. With a floor of
			// 5, a ceiling of 5 is rejected and 6 is the least value accepted.
			if (ceilingToken != null && ceilingToken.Type != JTokenType.Null)
			{
				// At least one above the floor.
				ceiling = fields.LongInRange(ceilingToken, "ceiling", floor + 1, 1000000000000L, PriceConsequence);
			}

			string? displayLabel = fields.OptionalText(root, "display_label", 40, false);

			// The error count counts only errors added by this call, so an earlier file's errors
			// in the same report do not reject this rule.
			if (report.ErrorCount > errorsBefore || envelope == null || direction == null ||
				target == null || op == null || value == null || stacking == null)
			{
				return null;
			}

			return new PriceRule(envelope, ParseDirection(direction), target,
				conditions, ParseOp(op), value.Value, priority, ParseStacking(stacking), group, floor, ceiling,
				displayLabel);
		}

		// op decides which range and which type the value must have.
		static double? ReadValue(FieldReader r, JObject root, string? op, string impact)
		{
			JToken? token = root["value"];
			if (token == null || token.Type == JTokenType.Null)
			{
				r.Missing(root, "value", "the size of the change");
				return null;
			}

			// A missing or invalid op is already reported and makes Read return null, so 0 stands
			// in here and no range check runs against an unknown op.
			if (op == null) { return 0; }

			if (string.Equals(op, "multiply", StringComparison.Ordinal))
			{
				// A factor may be 0 to 10, so 0.85 takes 15 percent off and 2 doubles the price.
				return r.NumberInRange(token, "value", 0d, 10d, false, impact);
			}

			// add, set, min and max are whole amounts in the priced unit.
			bool additive = string.Equals(op, "add", StringComparison.Ordinal);
			// An add may lower or raise the price by up to a million, so -50 is fine. Set, min and
			// max name a price, so they must be 0 or more; -50 is rejected under "set".
			long lo = additive ? -1000000L : 0L;
			long hi = additive ? 1000000L : 1000000000000L;
			// This test runs before the range check so that a fraction such as 1.5 gets a message
			// pointing to multiply. Newtonsoft also types 2.0 as Float, so 2.0 is rejected too.
			if (token.Type == JTokenType.Float)
			{
				r.Add("VE_S1-002", token, "\"value\" must be a whole number when \"op\" is \"" + op +
					"\", but the file has " + FieldReader.Describe(token) + ".", impact,
					"Write a whole amount in the priced unit, or use \"op\": \"multiply\" with a factor such as 0.85 for a percentage.");
				return null;
			}

			long? whole = r.LongInRange(token, "value", lo, hi, impact);
			// A whole amount is returned as a double so that both kinds of op fit PriceRule.Value.
			return whole == null ? (double?)null : whole.Value;
		}

		// stacking and group are one rule: a group names the rules an
		// exclusive_group or highest_only rule competes with, and means nothing
		// under stack. The JSON Schema cannot require it, as it needs the value
		// of a different field.
		static string? ReadGroup(FieldReader r, JObject root, string? stacking, string impact)
		{
			JToken? token = root["group"];
			// A group is needed only for exclusive_group or highest_only. An invalid stacking,
			// already reported, does not add a missing-group finding as well.
			bool groupWanted = stacking != null && !string.Equals(stacking, "stack", StringComparison.Ordinal);
			if (token == null || token.Type == JTokenType.Null)
			{
				if (groupWanted)
				{
					// There is no group token to point at, so the finding is placed on the root
					// and given an explicit pointer to where "group" belongs.
					r.Add("VE_S1-001", root, "\"stacking\" is \"" + stacking + "\", which needs a \"group\" naming the rules this one competes with, and there is none.",
						"Overlapping discounts that should compete would all apply, and could make an item nearly free.",
						"Add \"group\": \"a_name_shared_by_competing_rules\", or set \"stacking\": \"stack\".",
						null, JsonPointer.Child(JsonPointer.For(root), "group"));
				}

				return null;
			}

			if (token.Type != JTokenType.String || !IsGroup(FieldReader.Str(token)))
			{
				r.Add("VE_S1-004", token, "\"group\" must be 1 to 48 lower-case letters, digits or '_', but the file has " +
					FieldReader.Describe(token) + ".", impact,
					"Write the group name the competing rules share, for example \"greta_discounts\".");
				return null;
			}

			// A well formed group under stack is reported and then dropped, so the rule is built
			// with no group.
			if (!groupWanted)
			{
				r.Add("VE_S1-005", token, "\"group\" only means something when \"stacking\" is " +
					"exclusive_group or highest_only, and is being ignored.",
					"This rule stacks with every other rule, which may not be what the group name suggests.",
					"Remove \"group\", or set \"stacking\": \"exclusive_group\".");
				return null;
			}

			return FieldReader.Str(token);
		}

		/// <summary>
		/// Unlike pack ids, hyphens are not allowed. "greta_discounts" passes, while "Greta" and
		/// "greta-discounts" fail.
		/// </summary>
		internal static bool IsGroup(string s)
		{
			if (s.Length < 1 || s.Length > 48) { return false; }
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) { return false; }
			}
			return true;
		}

		/// <summary>
		/// Any string other than "sell" or "both" maps to Buy.
		/// </summary>
		static PriceDirection ParseDirection(string s)
		{
			if (s == "sell") { return PriceDirection.Sell; }
			return s == "both" ? PriceDirection.Both : PriceDirection.Buy;
		}

		/// <summary>
		/// Strings not matched here, including "multiply", map to Multiply.
		/// </summary>
		static PriceOp ParseOp(string s)
		{
			if (s == "add") { return PriceOp.Add; }
			if (s == "set") { return PriceOp.Set; }
			if (s == "min") { return PriceOp.Min; }
			if (s == "max") { return PriceOp.Max; }
			return PriceOp.Multiply;
		}

		static PriceStacking ParseStacking(string s)
		{
			if (s == "exclusive_group") { return PriceStacking.ExclusiveGroup; }
			return s == "highest_only" ? PriceStacking.HighestOnly : PriceStacking.Stack;
		}
	}
}
