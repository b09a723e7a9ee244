/*
 * Builds a side-by-side line diff of two Markdown texts as rows that carry line numbers and a
 * kind. Compute normalizes line endings and splits both texts, strips the shared leading and
 * trailing lines, then fills a longest-common-subsequence table over the differing middle and
 * walks it to emit Equal, Removed and Added rows in order. Line numbers are 1-based strings: left
 * for the original text, right for the current one. HasChanges compares the normalized texts
 * directly without building rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace TalkRemind_WPF.Services
{
    /// <summary>
    /// Only LeftActive and RightActive raise change notifications; text, numbers and kind are
    /// init-only and fixed at creation.
    /// </summary>
    public sealed class MdDiffRow : INotifyPropertyChanged
    {
        public string LeftNum { get; init; } = "";
        public string LeftText { get; init; } = "";
        public string RightNum { get; init; } = "";
        public string RightText { get; init; } = "";
        public MdDiffKind Kind { get; init; }
        public event PropertyChangedEventHandler? PropertyChanged;
        private bool _leftActive;
        private bool _rightActive;
        public bool LeftActive { get => _leftActive; set { if (_leftActive != value) { _leftActive = value; PropertyChanged?.Invoke(this, _leftArgs); } } }
        public bool RightActive { get => _rightActive; set { if (_rightActive != value) { _rightActive = value; PropertyChanged?.Invoke(this, _rightArgs); } } }
        /// <summary>
        /// Event args are created once per property and reused for every notification.
        /// </summary>
        private static readonly PropertyChangedEventArgs _leftArgs = new(nameof(LeftActive));
        private static readonly PropertyChangedEventArgs _rightArgs = new(nameof(RightActive));
    }
    public static class MdLineDiff
    {
        /// <summary>
        /// Upper bound on the LCS table size; beyond it, the middle block becomes all removals
        /// followed by all additions, e.g. 2,001 by 2,000 differing lines gives 4,002,000 cells and
        /// skips the table.
        /// </summary>
        private const long LcsCellCap = 4_000_000L;
        public static List<MdDiffRow> Compute(string original, string current)
        {
            var a = Split(original);
            var b = Split(current);
            var prefix = new List<MdDiffRow>();
            int i = 0, j = 0, n = a.Length, m = b.Length;
            while (i < n && j < m && a[i] == b[j])
            {
                prefix.Add(Equal(a[i], i, j));
                i++; j++;
            }
            var suffix = new List<MdDiffRow>();
            // Stopping at i and j keeps the suffix from reclaiming lines already matched as
            // prefix, e.g. "x" against "x\nx" matches one prefix line and leaves one added line.
            while (n > i && m > j && a[n - 1] == b[m - 1])
            {
                n--; m--;
                suffix.Add(Equal(a[n], n, m));
            }
            // Suffix rows are collected from the end backwards, so they are reversed before being
            // appended.
            suffix.Reverse();
            var result = new List<MdDiffRow>();
            result.AddRange(prefix);
            var an = n - i;
            var bm = m - j;
            if ((long)an * bm > LcsCellCap)
            {
                for (var k = i; k < n; k++) result.Add(Removed(a[k], k));
                for (var k = j; k < m; k++) result.Add(Added(b[k], k));
            }
            else if (an > 0 || bm > 0)
            {
                // dp[x,y] holds the LCS length of the middle slices starting at offsets x and y;
                // the extra zero row and column cover empty tails.
                var dp = new int[an + 1, bm + 1];
                for (var x = an - 1; x >= 0; x--)
                    for (var y = bm - 1; y >= 0; y--)
                        dp[x, y] = a[i + x] == b[j + y]
                            ? dp[x + 1, y + 1] + 1
                            : Math.Max(dp[x + 1, y], dp[x, y + 1]);
                var p = 0;
                var q = 0;
                while (p < an && q < bm)
                {
                    if (a[i + p] == b[j + q])
                    {
                        result.Add(Equal(a[i + p], i + p, j + q));
                        p++; q++;
                    }
                    else if (dp[p + 1, q] >= dp[p, q + 1])
                    {
                        result.Add(Removed(a[i + p], i + p));
                        p++;
                    }
                    else
                    {
                        result.Add(Added(b[j + q], j + q));
                        q++;
                    }
                }
                // Once either side is exhausted, the rest of the other side is all removals or all
                // additions.
                while (p < an) { result.Add(Removed(a[i + p], i + p)); p++; }
                while (q < bm) { result.Add(Added(b[j + q], j + q)); q++; }
            }
            result.AddRange(suffix);
            return result;
        }
        /// <summary>
        /// Texts that differ only in CRLF versus LF line endings are not counted as changed.
        /// </summary>
        public static bool HasChanges(string original, string current)
            => !string.Equals(Normalize(original), Normalize(current), StringComparison.Ordinal);
        private static MdDiffRow Equal(string t, int ai, int bi) => new()
        {
            Kind = MdDiffKind.Equal,
            LeftNum = (ai + 1).ToString(),
            LeftText = t,
            RightNum = (bi + 1).ToString(),
            RightText = t,
        };
        private static MdDiffRow Removed(string t, int ai) => new()
        {
            Kind = MdDiffKind.Removed,
            LeftNum = (ai + 1).ToString(),
            LeftText = t,
        };
        private static MdDiffRow Added(string t, int bi) => new()
        {
            Kind = MdDiffKind.Added,
            RightNum = (bi + 1).ToString(),
            RightText = t,
        };
        /// <summary>
        /// CRLF is replaced before a lone CR so that a Windows line break becomes one newline, not
        /// two.
        /// </summary>
        private static string Normalize(string? s) => (s ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
        /// <summary>
        /// An empty text yields one empty line, and a trailing newline adds a final empty line.
        /// </summary>
        private static string[] Split(string? s) => Normalize(s).Split('\n');
    }
}
