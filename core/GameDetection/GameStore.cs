namespace LotR.GameDetection
{
    /// <summary>Where a Bannerlord install came from.</summary>
    public enum GameStore
    {
        /// <summary>A folder with no store behind it (copied, or chosen by hand).</summary>
        None,
        /// <summary>Steam.</summary>
        Steam,
        /// <summary>The Epic Games Store.</summary>
        Epic,
        /// <summary>The Xbox app (PC Game Pass).</summary>
        Xbox,
    }
}
