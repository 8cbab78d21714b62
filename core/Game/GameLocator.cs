namespace Lotr.Updater.Core.Game
{
    // Issue 3 fills this: the stores' game search.
    public sealed class GameLocator
    {
    }
}
