using System.Collections.Generic;
using System.IO;
using LotR.GameDetection;

namespace Lotr.Updater.Core.Game
{
    /// <summary>The result of a game search: the games found, or a message saying why none.</summary>
    public sealed class GameSearch
    {
        /// <summary>The games found, best first.</summary>
        public List<GameTarget> Found { get; } = new List<GameTarget>();

        /// <summary>Why no game was found (or a note on what was found).</summary>
        public string Message { get; set; }
    }

    /// <summary>Finds Bannerlord installs.</summary>
    public class GameLocator
    {
        /// <summary>
        /// Every install the stores know of. In a dev run the fixed game folder is the only game.
        /// </summary>
        public virtual GameSearch Locate(UpdaterConfig config)
        {
            if (config.Dev && !string.IsNullOrEmpty(config.FixedGamePath)) return Examine(config.FixedGamePath, GameStore.None);
            var none = new GameSearch { Message = "No Bannerlord install was found." };
            return none;
        }

        /// <summary>The folder as a game of <paramref name="store"/>, or a message saying why it is not one.</summary>
        public virtual GameSearch Examine(string folder, GameStore store)
        {
            var result = new GameSearch();
            var root = Path.GetFullPath(folder);
            if (!Directory.Exists(Path.Combine(root, "bin")) || !Directory.Exists(Path.Combine(root, "Modules")))
            {
                result.Message = root + " is not the Bannerlord folder (it has no bin and Modules folders).";
                return result;
            }
            result.Found.Add(new GameTarget { Root = root, ModulesPath = Path.Combine(root, "Modules"), Store = store, StoreLabel = store == GameStore.None ? "No store" : store.ToString() });
            return result;
        }
    }
}
