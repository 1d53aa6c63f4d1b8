/*
 * Defines the unit of sync work: an action with a priority and a target depth, processed
 * asynchronously against the sync-state, remote drive and file-system contexts, with a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions
{
    public interface ISyncAction
    {
        SyncActionPriority Priority { get; }
        int TargetDepth { get; }

        Task ProcessAsync(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Values rise from 0 to 6 in declaration order, so any ordering by priority follows these
    /// numbers.
    /// </summary>
    public enum SyncActionPriority
    {
        Unknown = 0,

        Maintenance = 1,

        DeleteFile = 2,
        MoveFile = 3,
        DeleteFolder = 4,
        CreateFolder = 5,

        Transfer = 6
    }
}
