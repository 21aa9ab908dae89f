using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ALIVE.Core.Content.Packs
{
	/// <summary>
	/// A semantic version, major.minor.patch with an optional -pre-release and +build, ordered by
	/// semver precedence (the build is ignored).
	/// </summary>
	public sealed class SemVer : IComparable<SemVer>
	{
		private SemVer(int major, int minor, int patch, string[] pre, string build)
		{
			Major = major;
			Minor = minor;
			Patch = patch;
			_pre = pre;
			_build = build;
		}

		/// <summary>The dot-separated pre-release identifiers; empty for a release.</summary>
		private readonly string[] _pre;
		/// <summary>The build metadata; empty when there is none.</summary>
		private readonly string _build;

		public int Major { get; }
		public int Minor { get; }
		public int Patch { get; }

		/// <summary>
		/// Three numbers with no leading zeros; a pre-release and build of [0-9A-Za-z-] identifiers.
		/// Anything else, "1.0" or "v1.0.0" included, gives false.
		/// </summary>
		public static bool TryParse(string? text, [NotNullWhen(true)] out SemVer? version)
		{
			version = null;
			if (string.IsNullOrEmpty(text)) return false;

			string build = string.Empty;
			int plus = text.IndexOf('+');
			if (plus >= 0)
			{
				build = text.Substring(plus + 1);
				text = text.Substring(0, plus);
				if (!Identifiers(build, false, out _)) return false;
			}

			string[] pre = Array.Empty<string>();
			int dash = text.IndexOf('-');
			if (dash >= 0)
			{
				if (!Identifiers(text.Substring(dash + 1), true, out pre)) return false;
				text = text.Substring(0, dash);
			}

			string[] core = text.Split('.');
			if (core.Length != 3) return false;
			int[] numbers = new int[3];
			for (int i = 0; i < 3; i++)
				if (!Number(core[i], out numbers[i])) return false;

			version = new SemVer(numbers[0], numbers[1], numbers[2], pre, build);
			return true;
		}

		public int CompareTo(SemVer? other)
		{
			if (other is null) return 1;
			int c = Major.CompareTo(other.Major);
			if (c == 0) c = Minor.CompareTo(other.Minor);
			if (c == 0) c = Patch.CompareTo(other.Patch);
			if (c != 0) return c;

			// A release ranks above any pre-release of the same numbers.
			if (_pre.Length == 0 || other._pre.Length == 0) return _pre.Length == other._pre.Length ? 0 : _pre.Length == 0 ? 1 : -1;
			for (int i = 0; i < Math.Min(_pre.Length, other._pre.Length); i++)
			{
				string a = _pre[i], b = other._pre[i];
				bool an = int.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out int ai);
				bool bn = int.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out int bi);
				// Numeric identifiers compare as numbers and rank below alphanumeric ones.
				c = an && bn ? ai.CompareTo(bi) : an ? -1 : bn ? 1 : string.CompareOrdinal(a, b);
				if (c != 0) return c;
			}
			return _pre.Length.CompareTo(other._pre.Length);
		}

		public override string ToString()
			=> Major.ToString(CultureInfo.InvariantCulture) + "." + Minor.ToString(CultureInfo.InvariantCulture) + "."
			   + Patch.ToString(CultureInfo.InvariantCulture)
			   + (_pre.Length > 0 ? "-" + string.Join(".", _pre) : string.Empty)
			   + (_build.Length > 0 ? "+" + _build : string.Empty);

		internal SemVer NextMajor() => new SemVer(checked(Major + 1), 0, 0, Array.Empty<string>(), string.Empty);
		internal SemVer NextMinor() => new SemVer(Major, checked(Minor + 1), 0, Array.Empty<string>(), string.Empty);
		internal SemVer NextPatch() => new SemVer(Major, Minor, checked(Patch + 1), Array.Empty<string>(), string.Empty);

		private static bool Number(string s, out int value)
		{
			value = 0;
			// "0" is a number; "01" is not.
			if (s.Length == 0 || (s.Length > 1 && s[0] == '0')) return false;
			foreach (char ch in s)
				if (ch < '0' || ch > '9') return false;
			return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
		}

		private static bool Identifiers(string s, bool numbersPlain, out string[] parts)
		{
			parts = s.Split('.');
			foreach (string part in parts)
			{
				if (part.Length == 0) return false;
				bool digits = true;
				foreach (char ch in part)
				{
					if (!(ch >= '0' && ch <= '9' || ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch == '-')) return false;
					if (ch < '0' || ch > '9') digits = false;
				}
				// A numeric pre-release identifier has no leading zero; build metadata may.
				if (numbersPlain && digits && part.Length > 1 && part[0] == '0') return false;
			}
			return true;
		}
	}
}
