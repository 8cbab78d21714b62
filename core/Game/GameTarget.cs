using LotR.GameDetection;

namespace Lotr.Updater.Core.Game
{
    /// <summary>One Bannerlord install the updater works on.</summary>
    public sealed class GameTarget
    {
        /// <summary>The game folder (it holds bin\ and Modules\).</summary>
        public string Root { get; set; }

        /// <summary>Its Modules folder.</summary>
        public string ModulesPath { get; set; }

        /// <summary>The store it came from.</summary>
        public GameStore Store { get; set; }

        /// <summary>The store's name as the player knows it.</summary>
        public string StoreLabel => GameLocator.LabelOf(Store);

        /// <summary>The folder under bin\ with the game's exe, or null when unknown.</summary>
        public string BinFolderName { get; set; }

        /// <summary>The game's version, or null when it cannot be read.</summary>
        public string GameVersion { get; set; }

        /// <summary>Whether the updater may write in Modules; null when not known.</summary>
        public bool? Writable { get; set; }

        /// <summary>
        /// The Steam Workshop content folder of Bannerlord (<c>steamapps\workshop\content\261550</c>)
        /// in the same library, or null: copies of our modules there are read, never changed.
        /// </summary>
        public string WorkshopPath { get; set; }
    }
}
