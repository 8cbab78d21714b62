using System;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core.Logging;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Core.Security;
using LotR.Releases.Hashing;

namespace Lotr.Updater.Core.SelfUpdate
{
    /// <summary>The updater's own update was refused: a signature or a hash did not check.</summary>
    public sealed class SelfUpdateException : Exception
    {
        /// <summary>A refusal with the reason shown in the log.</summary>
        public SelfUpdateException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>A newer updater build the server offers on a channel; pass it to <see cref="SelfUpdater.DownloadAsync"/>.</summary>
    public sealed class SelfUpdateOffer
    {
        internal SelfUpdateOffer(UpdaterRelease release, byte[] document, string signature)
        {
            Release = release;
            Document = document;
            Signature = signature;
        }

        /// <summary>What the release document says (not yet checked against its signature).</summary>
        public UpdaterRelease Release { get; }

        /// <summary>The offered version.</summary>
        public string Version => Release.Version;

        // The exact bytes fetched and their signature: the download checks these, so what was
        // offered is what gets verified.
        internal byte[] Document { get; }
        internal string Signature { get; }
    }

    /// <summary>
    /// The updater's own update: asks the release server for a newer build of the channel, downloads
    /// it, checks it against the signed release document and stages it in
    /// <see cref="UpdaterPaths.UpdateDir"/> for <see cref="SelfUpdateSwap.ApplyPending"/> at the next start.
    /// </summary>
    public sealed class SelfUpdater
    {
        private readonly UpdaterConfig _config;
        private readonly UpdaterPaths _paths;
        private readonly ServerEndpoints _endpoints;
        private readonly ReleaseVerifier _verifier;
        private readonly HttpFetch _http;
        private readonly UpdaterLog _log;

        internal SelfUpdater(UpdaterConfig config, UpdaterPaths paths, ServerEndpoints endpoints,
            ReleaseVerifier verifier, HttpFetch http, UpdaterLog log)
        {
            _config = config;
            _paths = paths;
            _endpoints = endpoints;
            _verifier = verifier;
            _http = http;
            _log = log;
        }

        /// <summary>
        /// The update already downloaded and checked, waiting for the next start; null when there
        /// is none, or when it is not newer than this updater (it was installed some other way).
        /// </summary>
        public PendingSelfUpdate Pending
        {
            get
            {
                var p = PendingSelfUpdate.Load(_paths);
                return p != null && AppVersions.Compare(p.Version, _config.AppVersion) > 0 ? p : null;
            }
        }

        /// <summary>
        /// The channel's current updater build when it is newer than this one and is not
        /// <paramref name="skippedUpdaterVersion"/> (a build seen not to start); otherwise null.
        /// </summary>
        public async Task<SelfUpdateOffer> CheckAsync(string channel, string skippedUpdaterVersion, CancellationToken ct)
        {
            byte[] doc;
            try { doc = await _http.GetBytesAsync(_endpoints.UpdaterRelease(channel), ct).ConfigureAwait(false); }
            catch (HttpFetchException e) when (e.StatusCode == 404) { return null; }   // no updater release on this channel
            var release = UpdaterRelease.Parse(doc);
            if (AppVersions.Compare(release.Version, _config.AppVersion) <= 0) return null;
            if (skippedUpdaterVersion != null && AppVersions.Compare(release.Version, skippedUpdaterVersion) == 0)
            {
                _log?.Info("Updater " + release.Version + " is offered but was seen not to start here; waiting for a later one.");
                return null;
            }
            // A missing signature is not an error here: the download refuses it, with the reason.
            var sig = await _http.GetStringOrNullAsync(_endpoints.UpdaterReleaseSignature(channel), ct).ConfigureAwait(false);
            return new SelfUpdateOffer(release, doc, sig);
        }

        /// <summary>
        /// Downloads the offered exe, holds it to the signed release document (signature, size,
        /// SHA-256) and stages it. Throws <see cref="SelfUpdateException"/> when anything does not check.
        /// </summary>
        public async Task<PendingSelfUpdate> DownloadAsync(SelfUpdateOffer offer, IProgress<string> progress, CancellationToken ct)
        {
            if (offer == null) throw new ArgumentNullException(nameof(offer));
            if (offer.Signature == null)
                throw new SelfUpdateException("Updater " + offer.Version + " refused: the server gave no signature for it.");
            var check = _verifier.Verify(offer.Document, offer.Signature);
            if (!check.Valid)
                throw new SelfUpdateException("Updater " + offer.Version + " refused: " + check.Message);

            progress?.Report("Downloading updater " + offer.Version + "…");
            var exe = await _http.GetBytesAsync(_endpoints.UpdaterExe(offer.Version), ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            var r = offer.Release;
            if (r.Size >= 0 && exe.LongLength != r.Size)
                throw new SelfUpdateException("Updater " + r.Version + " refused: the download is " + exe.LongLength + " bytes, the signed release says " + r.Size + ".");
            var sha = Sha256Util.Of(exe);
            if (sha != r.Sha256)
                throw new SelfUpdateException("Updater " + r.Version + " refused: the download does not match the signed release (SHA-256 " + sha + ").");

            progress?.Report("Staging updater " + r.Version + "…");
            var pending = PendingSelfUpdate.Stage(_paths, r, exe);
            _log?.Info("Updater " + r.Version + " downloaded and checked (" + check.Message + "); it is used at the next start.");
            return pending;
        }
    }
}
