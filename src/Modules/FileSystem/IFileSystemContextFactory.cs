/*
 * Factory interface whose single method returns a file system context.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem
{
    public interface IFileSystemContextFactory
    {
        IFileSystemContext Create();
    }
}
