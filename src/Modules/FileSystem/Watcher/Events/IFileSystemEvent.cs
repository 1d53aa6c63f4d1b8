/*
 * Watcher event holding a full path and a change type, both as settable strings.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher.Events
{
    public interface IFileSystemEvent
    {
        string FullName { get; set; }
        string ChangeType { get; set; }
    }
}
