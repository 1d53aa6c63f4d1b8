/*
 * Factory interface whose single method returns a local file system watcher.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher
{
    public interface ILocalFileSystemWatcherFactory
    {
        ILocalFileSystemWatcher Create();
    }
}
