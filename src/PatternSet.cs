using System;
using System.Collections.Generic;

namespace Dismemberment
{
    /// <summary>
    /// Name patterns for NoDismemberingPrefabs. Comma separated. A leading '*' means any
    /// text before, a trailing '*' any text after; patterns mixing several are treated as
    /// '*'-separated segments in order. Matching is exact on the whole prefab name unless a
    /// '*' says otherwise.
    /// </summary>
    internal sealed class PatternSet
    {
        /// <summary>
        /// Exact names sit in a set for direct lookup; the other kinds are scanned in order. All
        /// comparisons ignore case.
        /// </summary>
        private readonly HashSet<string> exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> prefixes = new List<string>();
        private readonly List<string> suffixes = new List<string>();
        private readonly List<string> contains = new List<string>();
        private readonly List<string> globs = new List<string>();

        internal int Count
        {
            // Duplicate exact names count once, while duplicates in the lists count each time.
            get { return exact.Count + prefixes.Count + suffixes.Count + contains.Count + globs.Count; }
        }

        internal static PatternSet Parse(string text)
        {
            PatternSet set = new PatternSet();
            if (string.IsNullOrEmpty(text)) { return set; }

            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string raw = parts[i].Trim();
                if (raw.Length == 0) { continue; }

                // Read before the stars are trimmed, because the outer '*' on each side decides
                // the pattern kind.
                bool leading = raw[0] == '*';
                bool trailing = raw[raw.Length - 1] == '*';
                // All outer stars go, so "**Troll**" becomes the contains pattern "Troll". A
                // pattern of stars alone is dropped, so "*" matches nothing rather than
                // everything.
                string body = raw.Trim('*');
                if (body.Length == 0) { continue; }

                if (body.IndexOf('*') >= 0)
                {
                    // Stored raw so that GlobMatch still sees which ends are open.
                    set.globs.Add(raw);
                }
                else if (leading && trailing)
                {
                    set.contains.Add(body);
                }
                else if (trailing)
                {
                    set.prefixes.Add(body);
                }
                else if (leading)
                {
                    set.suffixes.Add(body);
                }
                else
                {
                    set.exact.Add(body);
                }
            }
            return set;
        }

        internal bool Matches(string name)
        {
            // Null or empty names never match.
            if (string.IsNullOrEmpty(name)) { return false; }
            if (exact.Contains(name)) { return true; }

            for (int i = 0; i < prefixes.Count; i++)
            {
                if (name.StartsWith(prefixes[i], StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            for (int i = 0; i < suffixes.Count; i++)
            {
                if (name.EndsWith(suffixes[i], StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            for (int i = 0; i < contains.Count; i++)
            {
                if (name.IndexOf(contains[i], StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }
            for (int i = 0; i < globs.Count; i++)
            {
                if (GlobMatch(globs[i], name)) { return true; }
            }
            return false;
        }

        // Segment walk: 'Abc*Xyz' needs prefix Abc then suffix Xyz, in that order, without
        // overlap; a leading or trailing '*' leaves that end open.
        private static bool GlobMatch(string pattern, string name)
        {
            // "Draugr*sleeping" splits into "Draugr" and "sleeping" and matches
            // "Draugr_Elite_sleeping". "ab*ba" does not match "aba", because the suffix would
            // reuse the 'a' the prefix already took.
            string[] parts = pattern.Split('*');
            int position = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (part.Length == 0) { continue; }

                // A non-empty first part means there was no leading '*', so it anchors the start.
                if (i == 0)
                {
                    if (!name.StartsWith(part, StringComparison.OrdinalIgnoreCase)) { return false; }
                    position = part.Length;
                }
                else if (i == parts.Length - 1)
                {
                    // Non-empty last part came after a '*', so it is a suffix test.
                    return name.Length - part.Length >= position &&
                           name.EndsWith(part, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // Each middle part is searched from where the previous one ended, so parts
                    // must appear in pattern order.
                    int found = name.IndexOf(part, position, StringComparison.OrdinalIgnoreCase);
                    if (found < 0) { return false; }
                    position = found + part.Length;
                }
            }
            // Reached only when the last part is empty, or with no '*' at all.
            return parts.Length > 1 || position == name.Length;
        }
    }
}
