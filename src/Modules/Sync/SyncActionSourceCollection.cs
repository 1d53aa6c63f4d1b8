/*
 * Collects the action sources of a sync round. Alongside the list, it remembers the sync state
 * ids, local file paths and local folder paths that the added sources cover. Contains answers from
 * those sets alone. GetSyncActions asks every source for its actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.ActionSource;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync
{
    /// <summary>
    /// The action sources of one sync round, with the items they already claim.
    /// </summary>
    public class SyncActionSourceCollection
    {
        private readonly List<ISyncActionSource> _sources = new List<ISyncActionSource>();
        /// <summary>
        /// File and folder states share this set, so a folder state whose Guid matches a file
        /// state's counts as contained.
        /// </summary>
        private readonly HashSet<Guid> _syncStateIds = new HashSet<Guid>();
        /// <summary>
        /// Paths of files and folders are kept apart: a folder source never makes a file path count
        /// as contained, and the reverse.
        /// </summary>
        private readonly HashSet<string> _localFileNames = new HashSet<string>();
        private readonly HashSet<string> _localFolderNames = new HashSet<string>();

        public int Count => _sources.Count;

        public void Add(IFileSyncActionSource source)
        {
            _sources.Add(source);
            // A source without a sync state or a local side still joins the list; it just claims
            // nothing in that set.
            if (source.SyncState != null)
                _syncStateIds.Add(source.SyncState.Id);
            if (source.Local != null)
                _localFileNames.Add(source.Local.FullName);
        }

        public void Add(IFolderSyncActionSource source)
        {
            _sources.Add(source);
            if (source.SyncState != null)
                _syncStateIds.Add(source.SyncState.Id);
            if (source.Local != null)
                _localFolderNames.Add(source.Local.FullName);
        }

        /// <summary>
        /// Matches by Id alone, whatever the other fields hold.
        /// </summary>
        public bool Contains(FileSyncStateModel syncState) => _syncStateIds.Contains(syncState.Id);

        public bool Contains(FolderSyncStateModel syncState) => _syncStateIds.Contains(syncState.Id);

        public bool Contains(ILocalFileModel localFile) => _localFileNames.Contains(localFile.FullName);

        public bool Contains(ILocalFolderModel localFolder) => _localFolderNames.Contains(localFolder.FullName);

        /// <summary>
        /// Every action of every source, grouped by priority; a priority without actions gives an
        /// empty sequence.
        /// </summary>
        public ILookup<SyncActionPriority, ISyncAction> GetSyncActions()
            => _sources.SelectMany(s => s.GetSyncActions()).ToLookup(a => a.Priority);
    }
}
