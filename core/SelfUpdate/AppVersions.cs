using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lotr.Updater.Core.SelfUpdate
{
    /// <summary>Orders updater versions ("1.4.2", "v1.10.0").</summary>
    public static class AppVersions
    {
        /// <summary>
        /// Below zero when <paramref name="a"/> is older, zero when equal, above zero when newer.
        /// Numbers compare as numbers (1.10 is after 1.9) and missing parts count as 0. A null or
        /// unreadable version is older than any readable one.
        /// </summary>
        public static int Compare(string a, string b)
        {
            var pa = Parse(a);
            var pb = Parse(b);
            if (pa == null || pb == null)
                return pa == null && pb == null ? 0 : pa == null ? -1 : 1;
            for (int i = 0; i < Math.Max(pa.Count, pb.Count); i++)
            {
                long x = i < pa.Count ? pa[i] : 0, y = i < pb.Count ? pb[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        /// <summary>The numeric parts, or null when the text is not a version.</summary>
        private static List<long> Parse(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            v = v.Trim();
            if (v[0] == 'v' || v[0] == 'V') v = v.Substring(1);
            // A pre-release or build suffix ("1.2.0-beta", "1.2.0+abc") does not move the order.
            int cut = v.IndexOfAny(new[] { '-', '+', ' ' });
            if (cut >= 0) v = v.Substring(0, cut);
            var parts = new List<long>();
            foreach (var p in v.Split('.'))
            {
                if (!long.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n)) return null;
                parts.Add(n);
            }
            return parts;
        }
    }
}
