using System.Globalization;

namespace Lotr.Updater.Core
{
    /// <summary>The updater needs .NET Framework 4.8: its registry release number is 528040 or more.</summary>
    public static class NetFrameworkRequirement
    {
        /// <summary>The release number of .NET Framework 4.8.</summary>
        public const int Net48Release = 528040;

        /// <summary>Whether start-up may go on.</summary>
        public enum Verdict
        {
            /// <summary>4.8 or later is installed.</summary>
            Ok,
            /// <summary>An older 4.x, or no v4 runtime at all.</summary>
            TooOld,
        }

        // The lowest release number of each version, newest first.
        private static readonly (int Release, string Name)[] Versions =
        {
            (533320, "4.8.1"), (528040, "4.8"), (461808, "4.7.2"), (461308, "4.7.1"), (460798, "4.7"),
            (394802, "4.6.2"), (394254, "4.6.1"), (393295, "4.6"), (379893, "4.5.2"), (378675, "4.5.1"), (378389, "4.5"),
        };

        /// <summary>The verdict for a release number; null means no v4 runtime at all.</summary>
        public static Verdict Check(int? release)
            => release.HasValue && release.Value >= Net48Release ? Verdict.Ok : Verdict.TooOld;

        /// <summary>The installed version in words, for "This PC has version …".</summary>
        public static string Describe(int? release)
        {
            if (!release.HasValue) return "none (no .NET Framework 4 is installed)";
            foreach (var v in Versions)
                if (release.Value >= v.Release) return v.Name + " (release " + release.Value.ToString(CultureInfo.InvariantCulture) + ")";
            return "4.0 (release " + release.Value.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }
}
