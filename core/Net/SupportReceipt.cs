using Newtonsoft.Json;

namespace Lotr.Updater.Core.Net
{
    /// <summary>The server's answer to a support upload: the code the player gives the team.</summary>
    public sealed class SupportReceipt
    {
        /// <summary>The one-use code that finds the uploaded log.</summary>
        [JsonProperty("code")] public string Code { get; set; }

        /// <summary>When the code stops working, as the server wrote it (a round-trip timestamp).</summary>
        [JsonProperty("expiresAt")] public string ExpiresAt { get; set; }
    }
}
