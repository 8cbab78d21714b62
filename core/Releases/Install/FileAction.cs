namespace LotR.Releases.Install
{
    /// <summary>Where the bytes of a file to install come from.</summary>
    public enum FileAction
    {
        /// <summary>Every piece is downloaded.</summary>
        Download,
        /// <summary>A file with the same hash is already on this PC (or in the Steam Workshop copy) and is copied.</summary>
        CopyLocal,
        /// <summary>The file is rebuilt: pieces found in the current files are reused, the rest downloaded.</summary>
        Rebuild,
    }
}
