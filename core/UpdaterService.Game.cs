using LotR.GameDetection;
using Lotr.Updater.Core.Game;

namespace Lotr.Updater.Core
{
    public sealed partial class UpdaterService
    {
        /// <summary>The game the updater works on; null until <see cref="LocateGame"/> or <see cref="ChooseGame"/> finds one.</summary>
        public GameTarget Game { get; private set; }

        /// <summary>The last search, whose message says why no game was found.</summary>
        public GameSearch LastSearch { get; private set; }

        /// <summary>Searches for the game and uses the first one found.</summary>
        public GameSearch LocateGame()
        {
            var search = _games.Locate(Config);
            Use(search);
            return search;
        }

        /// <summary>
        /// Uses the folder the player picked, when it is the game (its store read from the folder's layout);
        /// otherwise the search's message says why, and the game already in use stays.
        /// </summary>
        public GameSearch ChooseGame(string folder)
        {
            var search = _games.Examine(folder, GameStore.None);
            Use(search);
            return search;
        }

        private void Use(GameSearch search)
        {
            LastSearch = search;
            // Only the first game found is used; a failed choice keeps the game already in use.
            if (search.Found.Count > 0) Game = search.Found[0];
            Log.Info(Game != null ? "Game: " + Game.Root + " (" + Game.StoreLabel + ")" : "Game not found: " + search.Message);
        }
    }
}
