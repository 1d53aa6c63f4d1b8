/*
 * Exposes the Entity Framework Core store of file and folder sync state, with a factory that opens
 * one store per directory and drive identifier.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.SyncState
{
    public interface ISyncStateContext : IDisposable
    {
        DbSet<FileSyncStateModel> Files { get; set; }
        DbSet<FolderSyncStateModel> Folders { get; set; }

        /// <summary>
        /// Under EF Core semantics, Add and Remove only change tracking; SaveChanges writes those
        /// changes and returns the number of entries affected.
        /// </summary>
        int SaveChanges();

        EntityEntry<FolderSyncStateModel> Add(FolderSyncStateModel folder);
        EntityEntry<FileSyncStateModel> Add(FileSyncStateModel file);

        EntityEntry<FolderSyncStateModel> Remove(FolderSyncStateModel folder);
        EntityEntry<FileSyncStateModel> Remove(FileSyncStateModel file);
    }

    public interface ISyncStateContextFactory
    {
        ISyncStateContext Create(string directory, Guid driveId);
    }
}
