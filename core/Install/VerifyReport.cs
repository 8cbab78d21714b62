using System.Collections.Generic;
using Lotr.Updater.Core.Planning;

namespace Lotr.Updater.Core.Install
{
    /// <summary>What a verify found in the installed mod files, and the plan that repairs them.</summary>
    public sealed class VerifyReport
    {
        /// <summary>The files of the installed release that were checked.</summary>
        public int Checked { get; set; }

        /// <summary>Those exactly as the release has them.</summary>
        public int Ok { get; set; }

        /// <summary>Files of the release that are gone ("Module/path").</summary>
        public List<string> Missing { get; } = new List<string>();

        /// <summary>Files whose content differs from the release.</summary>
        public List<string> Modified { get; } = new List<string>();

        /// <summary>Files in our module folders the release does not have; the updater leaves them alone.</summary>
        public List<string> Extra { get; } = new List<string>();

        /// <summary>Files whose "downloaded from the internet" mark was removed.</summary>
        public int MarkOfTheWebCleared { get; set; }

        /// <summary>Other copies of our modules on this PC.</summary>
        public List<DuplicateCopy> Duplicates { get; } = new List<DuplicateCopy>();

        /// <summary>Every file of the release is present and correct (extra files and duplicates aside).</summary>
        public bool Healthy => Missing.Count == 0 && Modified.Count == 0;

        /// <summary>The plan that puts back exactly the missing and different files; it may have no changes.</summary>
        public InstallPlan RepairPlan { get; set; }
    }

    /// <summary>Another copy of one of our modules, which the launcher may load instead of ours.</summary>
    public sealed class DuplicateCopy
    {
        /// <summary>The module id.</summary>
        public string Id { get; set; }

        /// <summary>The other copy's folder.</summary>
        public string Path { get; set; }

        /// <summary>Where it is, in words.</summary>
        public string Where { get; set; }

        /// <summary>The copy is a Steam Workshop subscription.</summary>
        public bool IsWorkshop { get; set; }

        /// <summary>Its Workshop page (<c>steam://url/CommunityFilePage/&lt;id&gt;</c>), or null.</summary>
        public string WorkshopPageUrl { get; set; }

        /// <summary>What the player should do about it.</summary>
        public string Advice { get; set; }
    }
}
