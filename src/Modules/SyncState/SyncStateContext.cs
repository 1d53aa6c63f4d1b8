/*
 * Keeps file and folder sync states in a SQLite file through Entity Framework Core. The database
 * path is fixed at construction and applied in OnConfiguring. SaveChanges and the typed Add and
 * Remove overloads take the same lock before calling the base context. The factory creates a
 * hidden per-drive folder, builds the context there and ensures the schema exists before returning
 * it.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.SyncState
{
    /// <summary>
    /// The sync state of one drive in a SQLite database. Sync actions run concurrently, so every
    /// change goes through one lock.
    /// </summary>
    public class SyncStateContext : DbContext, ISyncStateContext
    {
        private readonly string _databaseFile;
        /// <summary>
        /// Taken by SaveChanges and the four typed Add and Remove overloads, so none of them runs
        /// while another holds it. Base members called in other ways do not take it.
        /// </summary>
        private readonly object _lock = new object();

        public DbSet<FileSyncStateModel> Files { get; set; }
        public DbSet<FolderSyncStateModel> Folders { get; set; }

        public SyncStateContext(string databaseFile)
        {
            _databaseFile = databaseFile;
        }

        /// <summary>
        /// Entity Framework Core calls this when the context first needs its options; the stored
        /// path becomes the SQLite data source.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($"Data Source={_databaseFile}");
        }

        public override int SaveChanges()
        {
            lock (_lock)
            {
                return base.SaveChanges();
            }
        }

        /// <summary>
        /// Each of these overloads only wraps the matching base call in the lock.
        /// </summary>
        public EntityEntry<FolderSyncStateModel> Add(FolderSyncStateModel folder)
        {
            lock (_lock)
            {
                return base.Add(folder);
            }
        }

        public EntityEntry<FileSyncStateModel> Add(FileSyncStateModel file)
        {
            lock (_lock)
            {
                return base.Add(file);
            }
        }

        public EntityEntry<FolderSyncStateModel> Remove(FolderSyncStateModel folder)
        {
            lock (_lock)
            {
                return base.Remove(folder);
            }
        }

        public EntityEntry<FileSyncStateModel> Remove(FileSyncStateModel file)
        {
            lock (_lock)
            {
                return base.Remove(file);
            }
        }
    }

    public class SyncStateContextFactory : ISyncStateContextFactory
    {
        /// <summary>
        /// The database lives in the hidden folder ".{driveId}_db" of the given directory, the
        /// same folder as <see cref="Configuration.SyncOptions.DbPath"/>.
        /// </summary>
        public ISyncStateContext Create(string directory, Guid driveId)
        {
            // CreateDirectory returns the existing folder when it is already there, so repeated
            // calls reuse it. For example, directory D:\sync gives
            // D:\sync\.<driveId>_db\syncstate.db.
            var dbFolder = Directory.CreateDirectory(Path.Combine(directory, $".{driveId}_db"));
            // Hidden is added to the folder's existing attributes rather than replacing them.
            dbFolder.Attributes |= FileAttributes.Hidden;
            var context = new SyncStateContext(Path.Combine(dbFolder.FullName, "syncstate.db"));
            // EnsureCreated builds the schema only when the database does not exist; an existing
            // database is left as it is.
            context.Database.EnsureCreated();
            return context;
        }
    }
}
