using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ALIVE.Core.Content.Packs
{
	/// <summary>
	/// A set of acceptable versions: comparators separated by spaces, all of which must hold
	/// (">=1.0.0 &lt;2.0.0"), each one of &gt;=, &gt;, &lt;=, &lt;, = or a bare version, or a
	/// ^ or ~ shorthand ("^1.2.0" is &gt;=1.2.0 &lt;2.0.0, "~1.2.0" is &gt;=1.2.0 &lt;1.3.0).
	/// </summary>
	public sealed class VersionRange
	{
		private readonly List<(string Op, SemVer Version)> _all;

		private VersionRange(List<(string Op, SemVer Version)> all)
		{
			_all = all;
		}

		/// <summary>False for empty text or any part that is not a comparator over a three-number version.</summary>
		public static bool TryParse(string? text, [NotNullWhen(true)] out VersionRange? range)
		{
			range = null;
			if (string.IsNullOrWhiteSpace(text)) return false;
			var all = new List<(string Op, SemVer Version)>();
			foreach (string part in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
			{
				string op = part.StartsWith(">=", StringComparison.Ordinal) || part.StartsWith("<=", StringComparison.Ordinal)
					? part.Substring(0, 2)
					: part[0] is '>' or '<' or '=' or '^' or '~' ? part.Substring(0, 1) : "=";
				string rest = part[0] is '>' or '<' or '=' or '^' or '~' ? part.Substring(op.Length) : part;
				if (!SemVer.TryParse(rest, out SemVer? version)) return false;
				switch (op)
				{
					// ^ keeps the left-most non-zero number; ~ keeps the minor.
					case "^":
						all.Add((">=", version));
						all.Add(("<", version.Major > 0 ? version.NextMajor() : version.Minor > 0 ? version.NextMinor() : version.NextPatch()));
						break;
					case "~":
						all.Add((">=", version));
						all.Add(("<", version.NextMinor()));
						break;
					default:
						all.Add((op, version));
						break;
				}
			}
			range = new VersionRange(all);
			return true;
		}

		/// <summary>Whether every comparator of the range holds for the version.</summary>
		public bool IsSatisfiedBy(SemVer version)
		{
			if (version is null) throw new ArgumentNullException(nameof(version));
			foreach (var (op, bound) in _all)
			{
				int c = version.CompareTo(bound);
				bool holds = op switch
				{
					">=" => c >= 0,
					">" => c > 0,
					"<=" => c <= 0,
					"<" => c < 0,
					_ => c == 0,
				};
				if (!holds) return false;
			}
			return true;
		}
	}
}
