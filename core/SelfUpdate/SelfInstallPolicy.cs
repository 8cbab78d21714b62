using System.Collections.Generic;
using System.Globalization;

namespace Lotr.Updater.Core.SelfUpdate
{
    /// <summary>What a copy started from somewhere else does about the installed copy.</summary>
    public enum SelfInstallAction
    {
        /// <summary>This is the installed copy: run.</summary>
        None,
        /// <summary>Copy this exe over the missing or older installed copy, then start that.</summary>
        CopyThenRelaunch,
        /// <summary>The installed copy is as new or newer: start it as it is.</summary>
        RelaunchInstalled,
    }

    /// <summary>
    /// One installed copy of the updater, in its own folder: a copy started from a download or a
    /// USB stick installs itself there, or hands over to the one already there.
    /// </summary>
    public static class SelfInstallPolicy
    {
        /// <summary>
        /// A file version as major.minor.build ("1.2.3.0" and "1, 2, 3, 0" give "1.2.3"), so it
        /// compares with the running version; null when none can be read.
        /// </summary>
        public static string NormalizeFileVersion(string fileVersion)
        {
            if (fileVersion == null) return null;
            var s = fileVersion.Trim();
            int i = 0;
            if (i < s.Length && (s[i] == 'v' || s[i] == 'V')) i++;
            var parts = new List<long>();
            while (parts.Count < 4)
            {
                int start = i;
                while (i < s.Length && char.IsDigit(s[i]) && s[i] < 128) i++;
                if (i == start || !long.TryParse(s.Substring(start, i - start), NumberStyles.None, CultureInfo.InvariantCulture, out var n)) break;
                parts.Add(n);
                // Parts are separated by dots, or by ", " in versions written by old resource compilers;
                // anything else ends the version (" (built by …)", "-beta").
                int sep = i;
                while (sep < s.Length && s[sep] == ' ') sep++;
                if (sep < s.Length && (s[sep] == '.' || s[sep] == ','))
                {
                    sep++;
                    while (sep < s.Length && s[sep] == ' ') sep++;
                    i = sep;
                }
                else break;
            }
            if (parts.Count == 0) return null;
            while (parts.Count < 3) parts.Add(0);
            return parts[0].ToString(CultureInfo.InvariantCulture) + "." + parts[1].ToString(CultureInfo.InvariantCulture) + "." + parts[2].ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// None for the installed copy; otherwise copy in when the installed copy is missing or
        /// older (an unreadable version counts as older), else start the installed one.
        /// </summary>
        public static SelfInstallAction Decide(bool runningIsInstalledCopy, string runningVersion, bool installedCopyExists, string installedVersion)
        {
            if (runningIsInstalledCopy) return SelfInstallAction.None;
            if (!installedCopyExists) return SelfInstallAction.CopyThenRelaunch;
            return AppVersions.Compare(installedVersion, runningVersion) < 0
                ? SelfInstallAction.CopyThenRelaunch
                : SelfInstallAction.RelaunchInstalled;
        }
    }
}
