/*
 * Performs a single upload described by a queue model, asynchronously and cancellable through the
 * token.
 */
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Transfer
{
    public interface IUploadModule
    {
        Task Upload(UploadQueueModel upload, CancellationToken cancellationToken);
    }
}
