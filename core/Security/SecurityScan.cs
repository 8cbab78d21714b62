using Newtonsoft.Json;

namespace Lotr.Updater.Core.Security
{
    /// <summary>One virus scan the team ran on a release, as About lists it.</summary>
    public sealed class SecurityScan
    {
        /// <summary>What scanned it, e.g. "VirusTotal" or "Windows Defender".</summary>
        [JsonProperty("kind")] public string Kind { get; set; }

        /// <summary>What it found, e.g. "clean" or "0/72 engines flagged it".</summary>
        [JsonProperty("verdict")] public string Verdict { get; set; }

        /// <summary>When it ran, as the server wrote it; null when not given.</summary>
        [JsonProperty("scannedAt")] public string ScannedAt { get; set; }

        /// <summary>The scan's public report, or null.</summary>
        [JsonProperty("url")] public string Url { get; set; }
    }
}
