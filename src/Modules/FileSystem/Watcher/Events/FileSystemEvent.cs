/*
 * Pairs a path with a change type as plain strings. Both can be reassigned after construction, and
 * ToString prints the change type before the path.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher.Events
{
    public class FileSystemEvent : IFileSystemEvent
    {
        public string FullName { get; set; }
        public string ChangeType { get; set; }

        public FileSystemEvent(string fullName, string changeType)
        {
            FullName = fullName;
            ChangeType = changeType;
        }

        public override string ToString() => $"{ChangeType} {FullName}";
    }
}
