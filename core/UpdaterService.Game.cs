using System;
using System.IO;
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

        /// <summary>Searches for the game and uses the first one found; a folder the player picked earlier comes first.</summary>
        public GameSearch LocateGame()
        {
            // In a dev run the fixed game folder stays the only game.
            var search = !Config.Dev && !string.IsNullOrEmpty(State.GameFolder) ? _games.Examine(State.GameFolder, GameStore.None) : null;
            if (search == null || search.Found.Count == 0) search = _games.Locate(Config);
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
            if (search.Found.Count > 0)
            {
                // Remembered, so the next start (and the uninstall dialog) uses the same game.
                State.GameFolder = Game.Root;
                try { SaveState(); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Log.Warn("Could not save the game folder: " + e.Message); }
            }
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
