/*
 * Parses model or project codes into a prefix and a discipline letter, and formats revision codes
 * from them. A code is stripped of a .rvt or .json extension, uppercased and split on '-' and '_',
 * and rules tried in a fixed order look for a known discipline at position 1 or 2. The prefix and
 * the discipline resolvers share the same rules, and FormatRevisionCode appends a zero-padded
 * revision number to the prefix.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RevitMcpAddin.Belnelin
{
    public static class BelnelinVersion
    {
        public const string AppVersion = "v2.6.1";
        public const int RevisionDigits = 6;

        /// <summary>
        /// Rules apply in order. "ABC-XY-S-001.rvt" splits into ABC, XY, S, 001 and gives
        /// "ABC-XY-S". "ABC-S-01" gives "ABC-S". "ABC-XY-S" gives "ABC-XY-S". "ABC" gives "ABC-G".
        /// </summary>
        public static string ResolveModelPrefix(string modelOrProjectCode, string fallback = "TES-G")
        {
            if (string.IsNullOrWhiteSpace(modelOrProjectCode))
                return fallback;

            var u = Regex.Replace(modelOrProjectCode.Trim(), @"\.(rvt|json)$", "", RegexOptions.IgnoreCase).ToUpperInvariant();
            var parts = u.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length >= 4 && KnownDisciplines.Contains(parts[2]) && Regex.IsMatch(parts[3], @"^\d+$"))
                return $"{parts[0]}-{parts[1]}-{parts[2]}";
            if (parts.Length >= 3 && KnownDisciplines.Contains(parts[1]))
                return parts[0] + "-" + parts[1];
            if (parts.Length >= 3 && KnownDisciplines.Contains(parts[2]))
                return $"{parts[0]}-{parts[1]}-{parts[2]}";
            if (parts.Length == 2 && KnownDisciplines.Contains(parts[1]))
                return parts[0] + "-" + parts[1];
            if (parts.Length >= 1)
                return parts[0] + "-G";

            // Reached only when the input is nothing but separators, such as "--", which leaves no
            // parts.
            return fallback;
        }

        /// <summary>
        /// Follows the same rules but has no "-G" step, so "ABC" returns the fallback "G".
        /// </summary>
        public static string ResolveDisciplineCode(string modelOrProjectCode, string fallback = "G")
        {
            if (string.IsNullOrWhiteSpace(modelOrProjectCode))
                return fallback;

            var u = Regex.Replace(modelOrProjectCode.Trim(), @"\.(rvt|json)$", "", RegexOptions.IgnoreCase).ToUpperInvariant();
            var parts = u.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length >= 4 && KnownDisciplines.Contains(parts[2]) && Regex.IsMatch(parts[3], @"^\d+$"))
                return parts[2];
            if (parts.Length >= 3 && KnownDisciplines.Contains(parts[1]))
                return parts[1];
            if (parts.Length >= 3 && KnownDisciplines.Contains(parts[2]))
                return parts[2];
            if (parts.Length == 2 && KnownDisciplines.Contains(parts[1]))
                return parts[1];

            return fallback;
        }

        /// <summary>
        /// Negative revisions become 0. Example: "ABC-S-01" with rev 42 gives "ABC-S-000042".
        /// PadLeft never truncates, so longer numbers keep all their digits.
        /// </summary>
        public static string FormatRevisionCode(string modelOrProjectCode, long rev, int digits = RevisionDigits)
        {
            long safe = Math.Max(0, rev);
            var prefix = ResolveModelPrefix(modelOrProjectCode);
            return prefix + "-" + safe.ToString().PadLeft(digits, '0');
        }

        /// <summary>
        /// Matched ignoring case, although both resolvers uppercase their parts anyway.
        /// </summary>
        private static readonly HashSet<string> KnownDisciplines = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "A", "S", "I", "C", "E", "P", "M", "T", "F", "L"
        };
    }
}
