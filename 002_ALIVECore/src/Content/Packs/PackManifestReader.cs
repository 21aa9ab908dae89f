/*
 * Turns the text of a pack's pack.json into a PackManifest and records every problem in a shared
 * ValidationReport instead of stopping at the first one. Read parses the JSON, checks for unknown
 * keys, then reads each field in turn through one FieldReader. Helpers for the homepage, migration
 * policy, dependencies and content patterns report their own findings and fall back to null, a
 * default or an empty collection. A manifest is built only when this call added no errors and
 * every required field came back, so any error yields null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;

namespace ALIVE.Core.Content.Packs
{
	/// <summary>
	/// Reads a pack's manifest.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The loader has found a folder containing <see cref="FileName"/>, and calls this
	/// before it has read a single other file. It produces the <see cref="PackManifest"/>
	/// the rest of the load is built from: which id the pack is, which files it carries,
	/// what it depends on and where it sits in overlay order.
	/// </para>
	/// <para>
	/// Stateless and static, taking its dependencies as arguments, so it can be tested
	/// without loading a pack.
	/// </para>
	/// </remarks>
	public static class PackManifestReader
	{
		/// <summary>The manifest's file name.</summary>
		public const string FileName = "pack.json";

		/// <summary>Every known manifest key. Anything else is reported, never accepted in silence.</summary>
		static readonly string[] KnownFields =
		{
			"$schema", "kind", "id", "pack_version", "alive_schema_version", "name", "author",
			"description", "homepage", "license", "dependencies", "load_order",
			"atomic", "content", "default_migration_policy",
			"provides", "min_server_version", "signature",
		};

		/// <summary>Every key in <c>content</c>, and so every definition kind a pack may carry.</summary>
		static readonly string[] ContentKeys =
		{
			"npcs", "dialogues", "shops", "quests",
			"currencies", "trade_recipes", "price_rules", "item_tags", "economy",
			"creatures", "spawners", "npc_talks",
		};

		/// <summary>
		/// Keys a single dependency entry may have; ReadDependencies reports any other key through
		/// UnknownFields.
		/// </summary>
		static readonly string[] DependencyFields = { "pack_id", "version_range", "optional" };

		/// <summary>The two migration policies. "reoffer" was removed.</summary>
		static readonly string[] MigrationPolicies = { "snapshot", "follow_live" };

		/// <summary>Read one manifest. Null if it is not a manifest, or has errors.</summary>
		/// <param name="packFolder">The pack's folder name, for "which folder or file is wrong". Not its id.</param>
		/// <param name="json">The file's text.</param>
		/// <param name="report">Receives every finding. Mutated.</param>
		public static PackManifest? Read(string packFolder, string json, ValidationReport report)
		{
			if (packFolder == null) { throw new ArgumentNullException("packFolder"); }
			if (json == null) { throw new ArgumentNullException("json"); }
			if (report == null) { throw new ArgumentNullException("report"); }

			// The report may already hold errors from earlier files, so only errors added after
			// this count decide whether this manifest fails.
			int errorsBefore = report.ErrorCount;
			// ContentJson.Parse reports unparseable text and returns null, which ends the read
			// before any field is checked.
			JObject? root = ContentJson.Parse(json, packFolder, FileName, report);
			if (root == null) { return null; }

			// One FieldReader carries the folder, the file name and the consequence wording for
			// every finding below, so each helper is passed this reader instead of the raw report.
			FieldReader f = new FieldReader(packFolder, FileName, "pack", report,
				"none of its content would appear",
				"This pack would fail to load, so nothing in it would appear in the world.");
			f.UnknownFields(root, KnownFields, FileName);

			// A manifest must say it is one.
			string? kind = f.RequiredString(root, "kind", "the file type");
			// RequiredString already reports a missing kind. This check only catches a kind that
			// is present but different, compared case sensitively, so "Pack" fails.
			if (kind != null && !string.Equals(kind, "pack", StringComparison.Ordinal))
			{
				f.Add("VE_S1-006", root["kind"],
					"\"kind\" is \"" + kind + "\", but a pack.json must say \"kind\": \"pack\".",
					"ALIVE would not recognise this folder as a pack, so nothing in it would load.",
					"Set \"kind\": \"pack\".");
			}

			string? id = f.RequiredString(root, "id", "the pack's id");
			// Reading goes on after a bad id, so the rest of the file is still checked and
			// reported in the same pass.
			if (id != null && !IsPackId(id))
			{
				f.Add("VE_S1-004", root["id"], "The pack id \"" + id + "\" " + DescribePackIdProblem(id) +
					" Pack ids look like salt_and_ash.",
					"Other packs could not declare a dependency on this one, and ALIVE would refuse to load it.",
					"Use 3 to 64 lower-case letters, digits, '_' or '-', starting with a letter or digit, for example \"salt_and_ash\". Packs do not use the alive: prefix.");
			}

			SemVer? packVersion = f.RequiredSemVer(root, "pack_version",
				"Admins could not tell whether an update to this pack is a small fix or a change that reshapes their world.");

			int? schemaVersion = f.RequiredInt(root, "alive_schema_version");
			// With CurrentSchema at 1, a value of 2 gets VE_S1-007 and a value of 0 or below gets
			// VE_S1-003. Only exactly 1 passes both checks.
			if (schemaVersion != null && schemaVersion.Value > PackManifest.CurrentSchema)
			{
				f.Add("VE_S1-007", root["alive_schema_version"], string.Format(CultureInfo.InvariantCulture,
					"This pack was written for ALIVE content schema {0}, but this server understands up to {1}.",
					schemaVersion.Value, PackManifest.CurrentSchema),
					"None of this pack's NPCs, shops or quests would appear.",
					string.Format(CultureInfo.InvariantCulture,
					"Update ALIVE on the server, or ask the pack author for a version built for schema {0}.", PackManifest.CurrentSchema));
			}
			else if (schemaVersion != null && schemaVersion.Value < PackManifest.CurrentSchema)
			{
				f.Add("VE_S1-003", root["alive_schema_version"], string.Format(CultureInfo.InvariantCulture,
					"\"alive_schema_version\" is {0}, but it must be at least 1.", schemaVersion.Value),
					"ALIVE could not tell which rules this pack was written for, so it would refuse to load it.",
					string.Format(CultureInfo.InvariantCulture, "Set \"alive_schema_version\": {0}.", PackManifest.CurrentSchema));
			}

			string? name = f.RequiredText(root, "name", 80, false, "the name admins see in the pack list");
			string? author = f.RequiredText(root, "author", 64, false, "the author credit");
			// Optional text falls back to a value: a missing description becomes an empty string
			// and a missing licence becomes "unspecified", so neither is ever null on the
			// manifest.
			string description = f.OptionalText(root, "description", 1000, true) ?? string.Empty;
			string license = f.OptionalText(root, "license", 64, false) ?? "unspecified";
			string? homepage = ReadHomepage(root, f);

			// A missing load_order means 100. A value outside 0 to 1000 is reported.
			int loadOrder = f.OptionalIntInRange(root, "load_order", 0, 1000, 100,
				"Packs would load in an unpredictable order, so one pack's changes could silently win over another's.");
			bool atomic = f.OptionalBool(root, "atomic", true);
			string migrationPolicy = ReadPolicy(root, f);

			SemVer? minServer = f.OptionalSemVer(root, "min_server_version",
				"ALIVE could not tell which of its own versions this pack needs, so it would refuse to load it.");

			List<PackDependency> dependencies = ReadDependencies(root, f);

			Dictionary<string, IReadOnlyList<string>> content = CheckContent(root, f);

			// The error count catches problems on fields that still produced a value, such as a
			// bad homepage or policy that fell back to a default. The null checks make sure the
			// constructor never receives a missing required field.
			if (report.ErrorCount > errorsBefore || id == null || packVersion == null ||
				schemaVersion == null || name == null || author == null)
			{
				return null;
			}

			return new PackManifest(id, packVersion, schemaVersion.Value, name, author, description, homepage,
				license, dependencies, loadOrder, atomic, migrationPolicy, minServer, content);
		}

		/// <summary>Whether <paramref name="s"/> is a well formed pack id.</summary>
		internal static bool IsPackId(string s)
		{
			// For example, "salt_and_ash" passes, "ab" is too short, and "_abc" fails because the
			// first character must be a lower-case letter or digit.
			if (s.Length < 3 || s.Length > 64) { return false; }
			if (!IsLowerAlnum(s[0])) { return false; }
			for (int i = 1; i < s.Length; i++)
			{
				char c = s[i];
				if (!IsLowerAlnum(c) && c != '_' && c != '-') { return false; }
			}
			return true;
		}

		/// <summary>Says what is wrong with a pack id that failed <see cref="IsPackId"/>, in one clause.</summary>
		static string DescribePackIdProblem(string id)
		{
			// The checks run from most to least specific and the first match wins, so "Salt Pack"
			// is described as having capitals, not spaces. Without the prefix test first,
			// "alive:x" would fall through to the generic last clause because of its colon.
			if (id.StartsWith("alive:", StringComparison.Ordinal))
			{
				return "starts with alive:, but packs are a separate namespace and never use that prefix.";
			}

			if (id.Any(c => c >= 'A' && c <= 'Z'))
			{
				return "contains capital letters. Ids are lower case only; they are not converted for you.";
			}

			if (id.Any(c => c == ' '))
			{
				return "contains spaces.";
			}

			if (id.Length < 3 || id.Length > 64)
			{
				return "must be 3 to 64 characters long.";
			}

			return "contains characters that are not allowed.";
		}

		// Lower case only ASCII letter or digit.
		static bool IsLowerAlnum(char c) { return (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'); }

		static string? ReadHomepage(JObject root, FieldReader ctx)
		{
			JToken? token = root["homepage"];
			// A JSON null homepage counts as absent, with no finding.
			if (token == null || token.Type == JTokenType.Null) { return null; }

			if (token.Type != JTokenType.String)
			{
				ctx.WrongType(token, "homepage", "a web address in double quotes",
					"\"homepage\": \"https://example.org/my-pack\"");
				return null;
			}

			string text = FieldReader.Str(token);
			if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) ||
				(!string.Equals(uri.Scheme, "https", StringComparison.Ordinal) && !string.Equals(uri.Scheme, "http", StringComparison.Ordinal)))
			{
				ctx.Add("VE_S1-002", token, "\"homepage\" is \"" + text + "\", which is not a web address starting with https:// or http://.",
					"The link shown next to this pack in the admin console would not open.",
					"Set \"homepage\" to a full address such as \"https://example.org/my-pack\", or remove the field.");
				return null;
			}

			return text;
		}

		static string ReadPolicy(JObject root, FieldReader ctx)
		{
			JToken? token = root["default_migration_policy"];
			// Only a missing key defaults silently. An explicit JSON null is not a string, so it
			// is reported as the wrong type and then defaults.
			if (token == null) { return "snapshot"; }

			if (token.Type != JTokenType.String)
			{
				ctx.WrongType(token, "default_migration_policy", "one of the words snapshot or follow_live", "\"default_migration_policy\": \"snapshot\"");
				return "snapshot";
			}

			string text = FieldReader.Str(token);
			// Matching is exact and case sensitive, so "Snapshot" is reported together with a
			// DidYouMean suggestion.
			if (MigrationPolicies.Contains(text, StringComparer.Ordinal)) { return text; }

			// The removed "reoffer" gets its own message instead of a spelling suggestion.
			string message = string.Equals(text, "reoffer", StringComparison.Ordinal)
				? "\"default_migration_policy\" is \"reoffer\", which was removed from ALIVE before release. The choices are snapshot and follow_live."
				: "\"default_migration_policy\" is \"" + text + "\", which is not one of the choices: snapshot, follow_live." + FieldReader.DidYouMean(text, MigrationPolicies);

			ctx.Add("VE_S1-006", token, message,
				"When you edit a quest, players already on it would get an undefined outcome instead of the one you chose.",
				"Set \"default_migration_policy\": \"snapshot\" to keep each player's quest exactly as it was when they accepted it.");

			// Falls back to the safe default.
			return "snapshot";
		}

		static List<PackDependency> ReadDependencies(JObject root, FieldReader ctx)
		{
			List<PackDependency> result = new List<PackDependency>();

			JToken? token = root["dependencies"];
			// A missing or null dependencies key means the pack has no dependencies.
			if (token == null || token.Type == JTokenType.Null) { return result; }

			if (!(token is JArray list))
			{
				ctx.WrongType(token, "dependencies", "a list in square brackets", "\"dependencies\": [ { \"pack_id\": \"alive_base\", \"version_range\": \">=1.0.0\" } ]");
				return result;
			}

			// Records ids already listed, compared exactly, so that an id named twice is caught.
			HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
			foreach (JToken entry in list)
			{
				// A non-object entry is reported and skipped, and the loop goes on to check the
				// remaining entries.
				if (!(entry is JObject dep))
				{
					ctx.WrongType(entry, "dependencies entry", "an object with pack_id and version_range",
						"{ \"pack_id\": \"alive_base\", \"version_range\": \">=1.0.0\" }");
					continue;
				}

				ctx.UnknownFields(dep, DependencyFields, "a dependency");

				string? depPack = ctx.RequiredString(dep, "pack_id", "which pack this depends on");
				string? range = ctx.RequiredString(dep, "version_range", "which versions of that pack are acceptable");
				if (range != null && !VersionRange.TryParse(range, out _))
				{
					ctx.Add("VE_S1-002", dep["version_range"], "\"version_range\" is \"" + FieldReader.Clip(range) + "\", which is not a version range ALIVE understands.",
						"ALIVE could not tell which versions of that pack are acceptable, so this pack would not load.",
						"Write a range such as \">=1.0.0 <2.0.0\", \"^1.2.0\" or \"1.4.0\". Versions are always three numbers.");
					// Clearing range keeps an entry with an unparseable range out of the result
					// below.
					range = null;
				}

				bool optional = ctx.OptionalBool(dep, "optional", false);

				// The duplicate check runs only for well formed ids, so a malformed id listed
				// twice is reported as malformed each time, not as a duplicate.
				if (depPack != null && !IsPackId(depPack))
				{
					ctx.Add("VE_S1-004", dep["pack_id"], "The dependency \"" + depPack + "\" " + DescribePackIdProblem(depPack),
						"ALIVE could never find the pack this one depends on, so this pack would not load.",
						"Use the other pack's id exactly as it appears in its own pack.json, for example \"alive_base\".");
				}
				else if (depPack != null && !seen.Add(depPack))
				{
					ctx.Add("VE_S1-009", dep["pack_id"], "The pack \"" + depPack + "\" is listed as a dependency twice.",
						"The two entries could ask for different versions, and only one would be honoured.",
						"Keep one entry for \"" + depPack + "\" with the version range you want.");
				}

				// An entry joins the list only when it has both a pack id and a range. Any errors
				// on the entry are already in the report, and they make Read return null.
				if (depPack != null && range != null)
				{
					result.Add(new PackDependency(depPack, range, optional));
				}
			}

			return result;
		}

		static Dictionary<string, IReadOnlyList<string>> CheckContent(JObject root, FieldReader ctx)
		{
			Dictionary<string, IReadOnlyList<string>> result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

			JToken? token = root["content"];
			if (token == null || token.Type == JTokenType.Null) { return result; }

			if (!(token is JObject content))
			{
				ctx.WrongType(token, "content", "an object listing file patterns per kind", "\"content\": { \"npcs\": [\"npcs/*.json\"] }");
				return result;
			}

			// Unknown kind keys are reported here. The loop then skips them, so they never reach
			// the result.
			ctx.UnknownFields(content, ContentKeys, "the content section");

			foreach (JProperty entry in content.Properties())
			{
				if (!ContentKeys.Contains(entry.Name, StringComparer.Ordinal)) { continue; }

				if (!(entry.Value is JArray patterns) || patterns.Any(p => p.Type != JTokenType.String))
				{
					ctx.WrongType(entry.Value, entry.Name, "a list of file patterns in double quotes",
						"\"" + entry.Name + "\": [\"" + entry.Name + "/*.json\"]");
					continue;
				}

				List<string> accepted = new List<string>();
				foreach (JToken p in patterns)
				{
					string pattern = FieldReader.Str(p);
					// Each invalid pattern is reported and left out, while its valid siblings in
					// the same list are kept.
					if (!Glob.IsValid(pattern))
					{
						ctx.Add("VE_S1-002", p, "\"" + FieldReader.Clip(pattern) + "\" is not a usable file pattern. Patterns are relative to the pack folder, use '/', and may not contain \"..\".",
							"The files it was meant to find would not be loaded.",
							"Write a pattern such as \"" + entry.Name + "/*.json\" or \"" + entry.Name + "/**/*.json\".");
						continue;
					}

					accepted.Add(pattern);
				}

				// A kind whose patterns were all rejected still gets an entry, with an empty list.
				result[entry.Name] = accepted;
			}

			return result;
		}
	}
}
