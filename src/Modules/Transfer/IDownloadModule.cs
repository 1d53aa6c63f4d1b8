/*
 * Performs a single download described by a queue model, asynchronously and cancellable through
 * the token.
 */
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Transfer
{
    public interface IDownloadModule
    {
        Task Download(DownloadQueueModel download, CancellationToken cancellationToken);
    }

}
