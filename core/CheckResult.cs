using Lotr.Updater.Core.Planning;
using Lotr.Updater.Core.Security;
using LotR.Releases.Model;

namespace Lotr.Updater.Core
{
    /// <summary>What a check for updates found: the release and the plan to install it, or why there is none.</summary>
    public sealed class CheckResult
    {
        /// <summary>What installing the release would do; null when the check failed or an older release is offered.</summary>
        public InstallPlan Plan { get; set; }

        /// <summary>The server's release, once its signature checked out.</summary>
        public ReleaseManifest Manifest { get; set; }

        /// <summary>Why the check failed, in the player's words (also the older-release offer); null on success.</summary>
        public string Error { get; set; }

        /// <summary>The technical reason behind <see cref="Error"/>.</summary>
        public string ErrorDetail { get; set; }

        /// <summary>The server offers a release older than the installed one and the player has not accepted it.</summary>
        public bool RollbackOffered { get; set; }

        /// <summary>The release signature's verdict, when the manifest was fetched.</summary>
        public SignatureCheck Signature { get; set; }
    }
}
