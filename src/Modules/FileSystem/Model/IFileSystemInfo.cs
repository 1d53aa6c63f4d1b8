/*
 * Common base of the file and directory abstractions, exposing only the full path.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model
{
    public interface IFileSystemInfo
    {
        string FullName { get; }
    }
}
