namespace LotR.Releases.Model
{
    /// <summary>Orders release ids ("2026.12.13-2" before "2026.12.13-10").</summary>
    public static class ReleaseIds
    {
        /// <summary>
        /// Below zero when <paramref name="a"/> is the older release. Runs of digits compare as numbers,
        /// everything else ordinally; a null id is older than any other.
        /// </summary>
        public static int Compare(string a, string b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros do not count; a longer run of digits is the bigger number.
                    var x = a.Substring(si, i - si).TrimStart('0');
                    var y = b.Substring(sj, j - sj).TrimStart('0');
                    int c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                    if (c != 0) return c;
                }
                else
                {
                    if (a[i] != b[j]) return a[i].CompareTo(b[j]);
                    i++; j++;
                }
            }
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
