namespace ALIVE.Core.Content.Loading;

using System;

/// <summary>The v2 <c>load[]</c> glob grammar. Patterns and targets are pack-relative POSIX
/// paths. Grammar: each segment is one of <c>**</c> (a whole segment only, zero or more path
/// segments, at most 4 per pattern), <c>*</c> (any run of characters within one segment),
/// <c>?</c> (exactly one character), or literal text (exact <see cref="StringComparison.Ordinal"/>
/// segment equality; segment matching never case-folds). Backtracking for <c>*</c> is confined
/// to one segment at a time. No regex, no character classes, no negation.</summary>
internal static class Glob
{
    internal const int MaxLength = 256;

    // A safe pack-relative path: non-empty, within the length cap, no leading '/', no '\\' or ':',
    // no empty/'.'/'..'/control-bearing segments.
    internal static bool IsSafeRelativePath(string path)
    {
        // Rejects absolute paths, backslash separators and colons before any segment is inspected.
        if (path.Length == 0 || path.Length > MaxLength || path[0] == '/' || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0)
        {
            return false;
        }

        foreach (var segment in path.Split('/'))
        {
            // An empty segment catches "a//b" and a trailing '/'.
            if (segment.Length == 0 || segment == "." || segment == "..")
            {
                return false;
            }

            foreach (var c in segment)
            {
                if (char.IsControl(c))
                {
                    return false;
                }
            }
        }

        return true;
    }

    // A valid declaration: a safe pattern with at most 4 standalone '**' segments.
    internal static bool IsValid(string pattern)
    {
        if (!IsSafeRelativePath(pattern))
        {
            return false;
        }

        var doubles = 0;
        foreach (var segment in pattern.Split('/'))
        {
            if (segment == "**")
            {
                doubles = checked(doubles + 1);
            }
        }

        // Capping '**' bounds the recursion: each one retries every remaining split point, so n
        // path segments cost up to about (n+1)^4 attempts.
        return doubles <= 4;
    }

    // A validated pattern and a safe target; any other input is a non-match.
    internal static bool IsMatch(string pattern, string path)
    {
        // Invalid input yields false, never an exception from the matcher.
        if (!IsValid(pattern) || !IsSafeRelativePath(path))
        {
            return false;
        }

        return MatchSegments(pattern.Split('/'), 0, path.Split('/'), 0);
    }

    // ('**' may span zero segments; all other segments match one whole path segment)
    private static bool MatchSegments(string[] p, int pi, string[] s, int si)
    {
        while (pi < p.Length)
        {
            if (p[pi] == "**")
            {
                // k runs to s.Length inclusive so '**' may match zero segments, including at the
                // end.
                for (var k = si; k <= s.Length; k++)
                {
                    if (MatchSegments(p, pi + 1, s, k))
                    {
                        return true;
                    }
                }

                return false;
            }

            // A segment such as "a**b" is not '**'; it matches within one segment, its stars
            // acting as one '*'.
            if (si >= s.Length || !MatchSegment(p[pi], s[si]))
            {
                return false;
            }

            pi++;
            si++;
        }

        // Every path segment must be consumed: "a" does not match "a/b".
        return si == s.Length;
    }

    // Iterative '*' ('?' exact one char) with backtracking confined to this segment.
    private static bool MatchSegment(string p, string s)
    {
        var pi = 0;
        var si = 0;
        var star = -1;
        var starSi = 0;
        while (si < s.Length)
        {
            if (pi < p.Length && (p[pi] == '?' || p[pi] == s[si]))
            {
                pi++;
                si++;
            }
            else if (pi < p.Length && p[pi] == '*')
            {
                // The star first matches nothing; starSi remembers where to resume.
                star = pi;
                pi++;
                starSi = si;
            }
            else if (star >= 0)
            {
                // On mismatch the last star absorbs one more character. Example: "a*c" on "abc"
                // fails 'c' against 'b', then retries with the star covering "b".
                pi = star + 1;
                si = ++starSi;
            }
            else
            {
                return false;
            }
        }

        // Trailing stars match the empty remainder.
        while (pi < p.Length && p[pi] == '*')
        {
            pi++;
        }

        return pi == p.Length;
    }

    // JSON filter: ordinal ".json" suffix.
    internal static bool EndsWithJson(string path) => path.EndsWith(".json", StringComparison.Ordinal);
}
