namespace Lotr.Updater.Core.Install
{
    /// <summary>The steps of an install, in order.</summary>
    public enum EnginePhase
    {
        /// <summary>Waiting for the server to free a download slot.</summary>
        Queue,
        /// <summary>Fetching the pieces into the download cache.</summary>
        Downloading,
        /// <summary>Building the new files beside the old ones and checking each one.</summary>
        Preparing,
        /// <summary>Putting the new files in place (the only step that changes the game folder).</summary>
        Swapping,
        /// <summary>Keeping the replaced files as the backup and removing the temporary files.</summary>
        Finishing,
        /// <summary>Installed.</summary>
        Done,
    }

    /// <summary>Where an install or a background download stands.</summary>
    public sealed class EngineProgress
    {
        /// <summary>The current step.</summary>
        public EnginePhase Phase { get; set; }

        /// <summary>How far the step is, 0 to 1.</summary>
        public double Fraction { get; set; }

        /// <summary>Bytes downloaded so far.</summary>
        public long Done { get; set; }

        /// <summary>Bytes to download in all; 0 when unknown.</summary>
        public long Total { get; set; }

        /// <summary>The average download speed so far.</summary>
        public double BytesPerSecond { get; set; }

        /// <summary>What is happening, in words.</summary>
        public string Message { get; set; }
    }
}
