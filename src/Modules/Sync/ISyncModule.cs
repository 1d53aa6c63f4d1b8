/*
 * Runs sync against a remote drive context and a file-system context, taking a frequency interval
 * and a cancellation token to stop it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync
{
    public interface ISyncModule
    {
        Task Sync(IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, TimeSpan frequency, CancellationToken cancellationToken);
    }
}
