/*
 * String helpers for comparisons that ignore whitespace and case, for file-name and slash
 * normalisation, for numbered name suffixes, for key-value parsing and for writing Unix newlines.
 * RemoveWhiteSpace and NormalizeForFileName return a null or empty input unchanged, while the
 * comparison methods return false for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Solsarel.Core
{
    public static class StringExtensions
    {
        public static string RemoveWhiteSpace(this string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // Removes every whitespace character, including those inside the text, so "a b\tc"
            // becomes "abc".
            return new string(input.ToCharArray().Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        public static string NormalizeForFileName(this string input, char normalizeCharacter)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            var list = input.ToCharArray();
            // Replaces each character that is not a letter or digit one for one, so the length
            // stays the same; "a b.c" with '_' gives "a_b_c".
            for (int i = 0; i < input.Length; i++)
            {
                if (!char.IsLetterOrDigit(input[i]))
                {
                    list[i] = normalizeCharacter;
                }
            }

            return new string(list);
        }

        /// <summary>
        /// Two nulls count as unequal, as does a null paired with a string; " Global" equals
        /// "global".
        /// </summary>
        public static bool CompareLowerNoWhitespace(this string str, string other)
        {
            if (str == null && other == null)
            {
                return false;
            }

            if (str == null || other == null)
            {
                return false;
            }

            var strClean = str.RemoveWhiteSpace().ToLowerInvariant();
            var otherClean = other.RemoveWhiteSpace().ToLowerInvariant();

            return strClean == otherClean;
        }

        /// <summary>
        /// Both strings must be non-null. An empty string, after whitespace is removed, is
        /// contained in any other string, so it always gives true.
        /// </summary>
        public static bool EitherContainsLowerInvariant(this string str, string other)
        {
            var lstr = str.RemoveWhiteSpace().ToLowerInvariant();
            var lother = other.RemoveWhiteSpace().ToLowerInvariant();

            return (lstr.Contains(lother)) || (lother.Contains(lstr));
        }

        /// <summary>
        /// Replaces everything from the first '(' with "(index)" and otherwise appends " (index)":
        /// "Part" with 2 gives "Part (2)", and "Part (2)" with 3 gives "Part (3)".
        /// </summary>
        public static string CreateOrUpdateStringWithIndex(this string str, int index)
        {
            var splits = str.Split('(');
            if (splits.Length > 1)
            {
                str = splits[0] + "(" + index.ToString() + ")";
            }
            else
            {
                str = str + " (" + index.ToString() + ")";
            }

            return str;
        }

        /// <summary>
        /// Only the platform's Environment.NewLine sequence is replaced, so a lone "\r" is kept.
        /// </summary>
        public static string ConvertNewlinesToUnix(this string str)
        {
            return str.Replace(Environment.NewLine, "\n");
        }

        public static string CleanupEndOfFileNewLines(this string str, char newlinechar)
        {
            // Trims every trailing copy of the character and adds exactly one back: "a\n\n\n"
            // gives "a\n", and "a" gives "a\n".
            return str.TrimEnd(newlinechar) + newlinechar.ToString();
        }

        public static string NormalizeDirectory(this string dir)
        {
            // Converts backslashes, collapses doubled slashes and adds a trailing slash when
            // missing: "C:\dir" becomes "C:/dir/".
            string dirRet = dir.Replace("\\", "/").Replace("//", "/");
            if (!dirRet.EndsWith("/"))
            {
                dirRet += "/";
            }

            return dirRet;
        }

        public static string NormalizeFileSlashes(this string filename)
        {
            return filename.Replace("\\", "/").Replace("//", "/");
        }

        public static KeyValuePair<string, string>? ParseForKvp(this string input, params char[] assignmentOperators)
        {
            // Returns a trimmed pair only when the operators split the text into exactly two
            // parts. "a = b" with '=' gives ("a", "b"), while "a=b=c" or text with no operator
            // gives null.
            var split = input.Split(assignmentOperators);
            if(split.Length == 2)
            {
                return new KeyValuePair<string, string>(split[0].Trim(), split[1].Trim());
            }

            return null;
        }

        public static void AppendUnixNewLine(this StringBuilder sb)
        {
            // Always writes "\n" whatever the platform, unlike StringBuilder.AppendLine.
            sb.Append("\n");
        }

        public static void AppendUnixLine(this StringBuilder sb, string data)
        {
            sb.Append(data);
            sb.AppendUnixNewLine();
        }
    }
}

namespace Solsarel.Core.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Upper-case twin of CompareLowerNoWhitespace: whitespace is ignored, and two null strings
        /// count as unequal.
        /// </summary>
        public static bool CompareUpperNoWhitespace(this string str, string other)
        {
            if (str == null || other == null)
            {
                return false;
            }

            return str.RemoveWhiteSpace().ToUpperInvariant() == other.RemoveWhiteSpace().ToUpperInvariant();
        }
    }
}
