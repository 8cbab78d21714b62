/*
 * Page names, from Home (value 0, the enum's default) to News.
 */
namespace Lotr.Updater.ViewModels;

public enum Page
{
    Home,
    Plan,
    Progress,
    Verify,
    Support,
    Settings,
    About,
    News,
}
