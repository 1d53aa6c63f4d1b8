/*
 * Factory creating a token source for a given file full name.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem
{
    public interface IFileChangedCancellationTokenSourceFactory
    {
        IFileChangedCancellationTokenSource Create(string fileFullName);
    }
}
