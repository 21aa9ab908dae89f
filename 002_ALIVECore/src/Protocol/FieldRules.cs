using System.Diagnostics.CodeAnalysis;

namespace ALIVE.Core.Protocol
{
    /// <summary>
    /// Syntax rules for version, identifier and build fields, kept with the
    /// wire code because they decide whether a frame is decodable at all.
    /// </summary>
    public static class FieldRules
    {
        /// <summary>Versions are captured into bounded buffers on both sides.</summary>
        public static bool IsVersion(string value)
        {
            // The 32-character cap applies to the whole string, tag included.
            if (value is null || value.Length < 1 || value.Length > 32)
            {
                return false;
            }

            // Numeric components only, "." separated, at most four of them.
            int index = 0;
            // Each component is 1 to 5 digits. "1.2.3" passes with no tag, while "1..2" and
            // "1.2.3.4.5" fail.
            int components = 0;
            for (; ; )
            {
                int start = index;
                while (index < value.Length && value[index] >= '0' && value[index] <= '9')
                {
                    index++;
                }

                int length = index - start;
                if (length < 1 || length > 5)
                {
                    return false;
                }

                components++;
                if (index == value.Length)
                {
                    return components <= 4;
                }

                // A fifth component, or any character other than ".", ends the numeric part.
                // value[index] below is in range, since reaching the end returned above.
                if (value[index] != '.' || components >= 4)
                {
                    break;
                }

                index++;
            }

            // Then require one "-" followed by the prerelease tag.
            if (value[index] != '-')
            {
                return false;
            }

            // The tag is 1 to 16 of a-z, 0-9 and ".". "1.2.0-rc.1" passes; "1.2.0-RC1" and
            // "1.2.0-" fail.
            int tagLength = value.Length - index - 1;
            if (tagLength < 1 || tagLength > 16)
            {
                return false;
            }

            for (int i = index + 1; i < value.Length; i++)
            {
                char c = value[i];
                bool safe = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.';
                if (!safe)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The plugin identifier of a handshake, separate from the display name.
        /// </summary>
        public static bool IsPluginId(string value) => IsToken(value, 128, allowUpper: true, leadingUnderscore: true);

        /// <summary>OS name or dev branch: a bounded token, not prose.</summary>
        public static bool IsIdentifier(string value) => IsToken(value, 64, allowUpper: false);

        /// <summary>
        /// The build id: empty, or a token of at most 40 characters.
        /// </summary>
        public static bool IsBuildId(string value) => value is not null && (value.Length == 0 || IsToken(value, 40, allowUpper: true));

        private static bool IsToken(string value, int max, bool allowUpper, bool leadingUnderscore = false)
        {
            // Null, empty and over-long values all fail. IsBuildId accepts empty before it gets
            // here.
            if (value is null || value.Length == 0 || value.Length > max)
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool safe = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || (allowUpper && c >= 'A' && c <= 'Z');

                if (safe)
                {
                    continue;
                }

                // Separators never lead: "-dev" is as malformed as prose.
                if (i > 0 && (c is '.' or '_' or '-'))
                {
                    continue;
                }

                // A plugin id may lead with an underscore.
                if (i == 0 && leadingUnderscore && c == '_')
                {
                    continue;
                }

                return false;
            }

            return true;
        }
    }
}
