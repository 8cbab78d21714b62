using System.Globalization;

namespace Lotr.Updater.Core
{
    /// <summary>Sizes as a player reads them.</summary>
    public static class Units
    {
        /// <summary>"512 B", "1.5 KB", "12 MB", "1.25 GB" (1 KB = 1024 bytes).</summary>
        public static string Bytes(long n)
        {
            var c = CultureInfo.InvariantCulture;
            if (n < 1024) return n.ToString(c) + " B";
            double v = n / 1024.0;
            if (v < 1024) return v.ToString(v < 10 ? "0.0" : "0", c) + " KB";
            v /= 1024;
            if (v < 1024) return v.ToString(v < 10 ? "0.0" : "0", c) + " MB";
            v /= 1024;
            return v.ToString("0.00", c) + " GB";
        }
    }
}
