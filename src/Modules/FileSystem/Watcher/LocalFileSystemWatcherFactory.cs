/*
 * Each Create call returns a new LocalFileSystemWatcher, so no two callers share one.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher
{
    public class LocalFileSystemWatcherFactory : ILocalFileSystemWatcherFactory
    {
        public ILocalFileSystemWatcher Create()
        {
            return new LocalFileSystemWatcher();
        }
    }
}
