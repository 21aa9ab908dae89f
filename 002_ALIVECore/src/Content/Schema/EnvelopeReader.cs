/*
 * Reads and checks the header fields that every content definition JSON object shares, reporting
 * each problem through the FieldReader as a code with a message, a consequence and a suggested
 * fix. Read checks for unrecognised fields first, then reads each header field in turn. Most
 * helpers report a problem and fall back to a default or drop the bad entry rather than stopping,
 * so one pass collects every problem in the file. A ContentEnvelope comes back only when the id,
 * the schema version and the display name were all usable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Schema
{
	// The `kind`, `id`, `schema_version`, `content_version`, `display_name`, `enabled`, `tags`,
	// `notes`, `localization` and `allow_override` fields, the same way in every definition file, so it is
	// written once.
	internal static class EnvelopeReader
	{
		/// <summary>
		/// Field names allowed in every definition. Read appends the kind's own field names before
		/// the unknown-field check, so a name missing from both lists is reported.
		/// </summary>
		internal static readonly string[] Fields = {
			"$schema", "kind", "id", "schema_version", "content_version", "display_name",
			"enabled", "tags", "notes", "localization", "allow_override", "folder" };

		// A definition may say at most this many things about itself. Nothing a person writes by hand comes
		// near any of these; they are the point at which a definition is too vast to write.
		internal const int MaxTags = 32;
		/// <summary>
		/// Caps the number of languages under "localization". Going over it discards the whole
		/// block, not just the extra languages.
		/// </summary>
		internal const int MaxLanguages = 16;
		/// <summary>
		/// Caps the number of translated fields within one language. Going over it skips that
		/// language.
		/// </summary>
		internal const int MaxLocalisedFields = 256;
		/// <summary>
		/// Used both for each translated string and for "notes".
		/// </summary>
		internal const int MaxLocalisedText = 2000;

		/// <summary>
		/// Returns null when the id, the schema version or the display name failed. Problems with
		/// the kind, tags, localization, folder or content_version are reported but do not stop the
		/// envelope being built here.
		/// </summary>
		internal static ContentEnvelope Read(FieldReader r, JObject root, AliveIdKind kind, IReadOnlyCollection<string> kindFields,
			IDictionary<string, string[]> retired = null)
		{
			string expected = AliveId.KindToken(kind);

			// Unknown fields are checked first and against the combined list, so a field that
			// belongs to another kind is reported as unknown for this one.
			r.UnknownFields(root, Fields.Concat(kindFields).ToArray(), FieldReader.A(r.Noun), retired);

			ReadKind(r, root, expected);

			AliveId? id = ReadId(r, root, kind);
			int? schema = ReadSchemaVersion(r, root);
			// A missing content_version becomes 1, and any value below 1 is out of range.
			int content = r.OptionalIntInRange(root, "content_version", 1, int.MaxValue, 1,
				"Quests already in progress could not tell whether this definition changed under them.");

			string name = r.RequiredText(root, "display_name", 64, false, "the name players see");
			bool enabled = r.OptionalBool(root, "enabled", true);
			List<string> tags = ReadTags(r, root);
			// Missing notes become an empty string, so the envelope never carries null notes from
			// this path.
			string notes = r.OptionalText(root, "notes", MaxLocalisedText, true) ?? string.Empty;
			bool allowOverride = r.OptionalBool(root, "allow_override", false);
			Dictionary<string, IReadOnlyDictionary<string, string>> translations = ReadLocalization(r, root);
			string folder = ReadFolder(r, root);

			// Only the type of "$schema" is checked, and its value is not stored in the envelope.
			CheckSchemaUrl(r, root);

			return id.HasValue && schema.HasValue && name != null
				? new ContentEnvelope(
					id.Value,
					schema.Value,
					content,
					name,
					enabled,
					tags,
					notes,
					allowOverride,
					translations,
					folder)
				: null;
		}

		/// <summary>
		/// A null kind returns at once without a second report from this method. A wrong kind is
		/// reported, but it does not make Read return null.
		/// </summary>
		private static void ReadKind(FieldReader r, JObject root, string expected)
		{
			string actual = r.RequiredString(root, "kind", "the file type");
			if (actual == null || string.Equals(actual, expected, StringComparison.Ordinal))
				return;

			// There is only one candidate, the expected token, so "closest" is either that token
			// or null. When it is null, the message leaves out the "Did you mean" sentence.
			string closest = Suggest.Nearest(actual, new[] { expected });
			r.Add("VE_S1-006", root["kind"],
				"\"kind\" is \"" + FieldReader.Clip(actual) + "\", but this file was read as " +
				FieldReader.A(r.Noun) + ", which says \"kind\": \"" + expected + "\"." +
				(closest == null ? string.Empty : " Did you mean \"" + closest + "\"?"),
				"ALIVE would not know what this file defines, so it would be missing from the world.",
				"Set \"kind\": \"" + expected + "\", or move the file to the folder for the kind it really is.",
				closest);
		}

		/// <summary>
		/// Both failure cases report VE_S1-004 and return null, which in turn makes Read return
		/// null.
		/// </summary>
		private static AliveId? ReadId(FieldReader r, JObject root, AliveIdKind kind)
		{
			string expected = AliveId.KindToken(kind);
			string text = r.RequiredString(root, "id", "the id other content uses to point at it");
			if (text == null)
				return null;

			string missing = "Nothing in the pack could point at this " + r.Noun + ", so it would never appear in the world.";

			AliveId parsed;
			string reason;
			if (!AliveId.TryParse(text, out parsed, out reason))
			{
				// The suggestion may be null. In that case the message falls back to a generic
				// alive:<kind>/example_name pattern.
				string suggestion = FieldReader.SuggestId(text, kind);
				r.Add("VE_S1-004", root["id"],
					"The id \"" + FieldReader.Clip(text) + "\" " + DescribeProblem(text, reason) +
					" Ids must look like " + (suggestion ?? "alive:" + expected + "/example_name") + ".",
					missing,
					suggestion != null
						? "Set \"id\": \"" + suggestion + "\". Use \"display_name\" for the name players see."
						: "Set \"id\" to alive:" + expected + "/ followed by 2 to 64 lower-case letters, digits, '_' or '-'. " +
						  "Use \"display_name\" for the name players see.",
					suggestion);
				return null;
			}

			// The id parsed but names another kind. The suggested fix keeps the parsed name and
			// swaps in the token of the kind this file is read as.
			if (parsed.Kind != kind)
			{
				string fixedId = "alive:" + expected + "/" + parsed.Name;
				r.Add("VE_S1-004", root["id"],
					"The id \"" + text + "\" names " + FieldReader.A(AliveId.KindToken(parsed.Kind)) +
					", but this file defines " + FieldReader.A(r.Noun) + ".",
					missing,
					"Set \"id\": \"" + fixedId + "\".", fixedId);
				return null;
			}

			return parsed;
		}

		/// <summary>
		/// Only ASCII capitals count as upper case, while whitespace is judged by
		/// char.IsWhiteSpace. For example, "Gold Coin" gets the combined message. Any other failure
		/// passes the parser's own reason through unchanged.
		/// </summary>
		private static string DescribeProblem(string text, string error)
		{
			bool upper = text.Any(c => c >= 'A' && c <= 'Z');
			bool space = text.Any(char.IsWhiteSpace);

			if (upper && space) return "contains capital letters and spaces.";
			if (upper) return "contains capital letters. Ids are lower case only; they are not converted for you.";
			if (space) return "contains spaces.";
			return "cannot be used: " + error;
		}

		/// <summary>
		/// Only schema 1 is understood. A value above 1 reports VE_S1-007 and a value below 1
		/// reports VE_S1-003; both return null, as does a missing value.
		/// </summary>
		private static int? ReadSchemaVersion(FieldReader r, JObject root)
		{
			int? value = r.RequiredInt(root, "schema_version");
			if (value != null && value.Value > 1)
			{
				r.Add("VE_S1-007", root["schema_version"],
					string.Format(CultureInfo.InvariantCulture,
						"This file was written for ALIVE content schema {0}, but this server understands up to {1}.", value.Value, 1),
					"This " + r.Noun + " would not appear.",
					string.Format(CultureInfo.InvariantCulture,
						"Update ALIVE on the server, or ask the pack author for a version built for schema {0}.", 1));
				return null;
			}

			if (value != null && value.Value < 1)
			{
				r.Add("VE_S1-003", root["schema_version"],
					string.Format(CultureInfo.InvariantCulture, "\"schema_version\" is {0}, but it must be at least 1.", value.Value),
					"ALIVE could not tell which rules this file was written for, so this " + r.Noun + " would not appear.",
					string.Format(CultureInfo.InvariantCulture, "Set \"schema_version\": {0}.", 1));
				return null;
			}

			return value;
		}

		/// <summary>
		/// The folder may be up to 97 characters long. A missing, empty or unusable folder yields
		/// an empty string, so the definition still loads with no folder.
		/// </summary>
		private static string ReadFolder(FieldReader r, JObject root)
		{
			string text = r.OptionalText(root, "folder", 97);
			if (string.IsNullOrEmpty(text)) return string.Empty;
			string normal;
			string problem;
			if (FolderNames.TryNormalize(text, out normal, out problem))
				return normal;
			r.Add("VE_S1-014", root["folder"],
				"The folder \"" + FieldReader.Clip(text) + "\" is not a usable folder: " + problem,
				"Admins find this " + r.Noun + " in no folder.",
				"Move it into a folder on the browser editor's list, or write a folder like \"Riverhold\" or \"Riverhold/The Boar King\".");
			return string.Empty;
		}

		/// <summary>
		/// Entries that are not strings, are not valid tags, or repeat an earlier tag are each
		/// reported and skipped. Valid tags keep their order.
		/// </summary>
		private static List<string> ReadTags(FieldReader r, JObject root)
		{
			List<string> tags = new List<string>();
			JArray array = r.Array(root, "tags", 0, MaxTags, false, "tags", "\"tags\": [\"merchant\", \"meadows\"]",
				"Admins could not filter by these tags.");
			if (array == null) return tags;

			foreach (JToken token in array)
			{
				if (token.Type != JTokenType.String)
				{
					r.WrongType(token, "tags", "a list of words in double quotes", "\"tags\": [\"merchant\", \"meadows\"]");
					continue;
				}

				string tag = FieldReader.Str(token);
				if (!IsTag(tag))
				{
					r.Add("VE_S1-004", token,
						"The tag \"" + FieldReader.Clip(tag) + "\" is not a usable tag. Tags are 1 to 32 lower-case letters, " +
						"digits, '_' or '-'.",
						"Admins filtering by this tag would not find this " + r.Noun + ".",
						"Rewrite the tag in lower case with '_' instead of spaces, for example \"meadows_trader\".");
					continue;
				}
				// The comparison is ordinal. Because IsTag already requires lower case, "Meadows"
				// is rejected before it could be matched against "meadows".
				if (tags.Contains(tag, StringComparer.Ordinal))
				{
					r.Add("VE_S1-009", token,
						"The tag \"" + tag + "\" is listed twice.",
						"Nothing breaks, but the list says less than it looks like it says.",
						"Remove the second \"" + tag + "\".");
					continue;
				}

				tags.Add(tag);
			}

			return tags;
		}

		/// <summary>
		/// MaxTags is also the length limit for a single tag, so a tag is 1 to 32 characters from
		/// a-z, 0-9, '_' and '-'. An empty string fails the length test.
		/// </summary>
		internal static bool IsTag(string s)
		{
			if (s.Length < 1 || s.Length > MaxTags) return false;
			foreach (char c in s)
			{
				if (c >= 'a' && c <= 'z') continue;
				if (c >= '0' && c <= '9') continue;
				if (c == '_' || c == '-') continue;
				return false;
			}
			return true;
		}

		/// <summary>
		/// A language is added even when none of its fields pass, leaving an empty dictionary for
		/// it. Field names are not checked against real fields here.
		/// </summary>
		private static Dictionary<string, IReadOnlyDictionary<string, string>> ReadLocalization(FieldReader r, JObject root)
		{
			Dictionary<string, IReadOnlyDictionary<string, string>> translations =
				new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);

			JObject localization = r.OptionalObject(root, "localization",
				"\"localization\": { \"de\": { \"display_name\": \"Münze\" } }");
			if (localization == null)
				return translations;

			if (localization.Count > MaxLanguages)
			{
				r.Add("VE_S1-003", localization,
					"\"localization\" has " + localization.Count + " languages. The maximum is " + MaxLanguages + ".",
					"Players using that language would see the English text instead.",
					"Keep at most " + MaxLanguages + " languages in \"localization\".");
				return translations;
			}

			foreach (JProperty perLanguage in localization.Properties())
			{
				// Each rejected language is reported separately, and the other languages are still
				// read.
				if (!IsLanguageTag(perLanguage.Name))
				{
					r.Add("VE_S1-004", perLanguage,
						"\"" + FieldReader.Clip(perLanguage.Name) + "\" is not a language tag. Language tags look like en, de or pt-BR.",
						"Players using that language would see the English text instead.",
						"Rename it to the language's tag, for example \"de\" for German or \"pt-BR\" for Brazilian Portuguese.");
					continue;
				}

				JObject text = perLanguage.Value as JObject;
				if (text == null)
				{
					r.WrongType(perLanguage.Value, perLanguage.Name, "an object of field names and translated text",
						"\"" + perLanguage.Name + "\": { \"display_name\": \"...\" }");
					continue;
				}
				if (text.Count > MaxLocalisedFields)
				{
					r.Add("VE_S1-003", text,
						"\"" + perLanguage.Name + "\" translates " + text.Count + " fields. The maximum is " + MaxLocalisedFields + ".",
						"Players using that language would see the English text instead.",
						"Keep at most " + MaxLocalisedFields + " translated fields per language.");
					continue;
				}

				Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.Ordinal);
				foreach (JProperty field in text.Properties())
				{
					if (field.Value.Type != JTokenType.String)
					{
						r.WrongType(field.Value, field.Name, "translated text in double quotes",
							"\"" + field.Name + "\": \"...\"");
						continue;
					}

					string value = FieldReader.Str(field.Value);
					// Only text that passes CheckText is kept. Failing text is left out while its
					// siblings are still read.
					if (r.CheckText(field.Value, field.Name, value, MaxLocalisedText, requireWords: true))
						fields.Add(field.Name, value);
				}
				translations.Add(perLanguage.Name, fields);
			}

			return translations;
		}

		// RFC 5646 style: "en", "pt-BR", "zh-Hant-TW". The language subtag is lower case; later subtags may be
		// in any case.
		internal static bool IsLanguageTag(string s)
		{
			// Split keeps empty parts, so "en-" gives an empty second subtag that fails the length
			// check. A tag may have at most four subtags.
			string[] subtags = s.Split('-');
			if (subtags.Length > 4) return false;

			// Tracing "pt-BR": "pt" is two lower-case letters, then "BR" is two letters and
			// digits, so the tag passes. "EN" fails here because the first subtag must be lower
			// case.
			if (subtags[0].Length < 2 || subtags[0].Length > 3 || !subtags[0].All(c => c >= 'a' && c <= 'z')) return false;
			for (int i = 1; i < subtags.Length; i++)
			{
				// Later subtags must be 2 to 8 characters long, so single-character subtags are
				// rejected.
				if (subtags[i].Length < 2 || subtags[i].Length > 8) return false;
				if (!subtags[i].All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')))
					return false;
			}
			return true;
		}

		private static void CheckSchemaUrl(FieldReader r, JObject root)
		{
			JToken value = root["$schema"];
			// A missing, null or string value is accepted, and the text of the string itself is
			// never inspected.
			if (value == null || value.Type == JTokenType.String || value.Type == JTokenType.Null)
				return;
			r.WrongType(value, "$schema", "a web address in double quotes",
				"\"$schema\": \"https://example.com/alive/schema/content-1.json\"");
		}
	}
}
