using System.Collections.Generic;
using Lotr.Updater.Core.Net;

namespace Lotr.Updater.Core
{
    /// <summary>How this start of the updater is set up: the release build's defaults, or a dev run's overrides.</summary>
    public sealed class UpdaterConfig
    {
        private string _baseUrl;

        /// <summary>The updater's own version, major.minor.build.</summary>
        public string AppVersion { get; set; }

        /// <summary>A dev run: a local test server, a fake game folder and extra trusted keys.</summary>
        public bool Dev { get; set; }

        /// <summary>The release server; unset means <see cref="ServerEndpoints.ProductionBase"/>.</summary>
        public string BaseUrl
        {
            get { return string.IsNullOrEmpty(_baseUrl) ? ServerEndpoints.ProductionBase : _baseUrl; }
            set { _baseUrl = value; }
        }

        /// <summary>The dev fake game folder; in a dev run it is the only game.</summary>
        public string FixedGamePath { get; set; }

        /// <summary>The running exe.</summary>
        public string CurrentExe { get; set; }

        /// <summary>Extra release keys (PEM) from <c>--trust</c>; honoured only in a dev run.</summary>
        public List<string> TrustedKeysPem { get; } = new List<string>();
    }
}
