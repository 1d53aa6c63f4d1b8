/*
 * Decides which actions pair, create, delete or reset one folder, given its local copy, remote
 * copy and stored sync record. Callers set Local, Remote and SyncState and then call
 * GetSyncActions, whose checks run in order with the first match returning. With a record and both
 * sides present, no action results unless both have SyncValid false. A side that vanished only
 * leads to deleting the other side when that side has an EntityCount of 0.
 */
using System;
using System.Collections.Generic;

using NLog;

using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.ActionSource
{
    public class FolderSyncActionSource : IFolderSyncActionSource
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly ISyncActionFactory _syncActionFactory;

        public ILocalFolderModel Local { get; set; }
        public IRemoteFolderModel Remote { get; set; }
        public FolderSyncStateModel SyncState { get; set; }

        public FolderSyncActionSource(ISyncActionFactory syncActionFactory)
        {
            _syncActionFactory = syncActionFactory;
        }

        public IEnumerable<ISyncAction> GetSyncActions()
        {
            if(SyncState == null && Local == null && Remote == null)
                throw new ArgumentException();
            
            // see documentation/folder_sync_cases.xlsx
            if(SyncState == null)
            {
                // A first pairing is skipped if either present side has SyncValid false; a null
                // side does not count as false.
                if(Remote?.SyncValid == false || Local?.SyncValid == false)
                    return new ISyncAction[0];

                // Both exist without a record, so only the pairing action is chosen and nothing is
                // created on either side.
                if(Remote != null && Local != null)
                {
                    return new[]
                    {
                        _syncActionFactory.UpdateSyncStateFolderSyncAction(Local, Remote)
                    };
                }

                if(Remote != null)
                {
                    return new[]
                    {
                        _syncActionFactory.CreateLocalFolderSyncAction(Remote)
                    };
                }

                if(Local != null)
                {
                    return new[]
                    {
                        _syncActionFactory.CreateRemoteFolderSyncAction(Local)
                    };
                }
                return new ISyncAction[0];
            }

            // Both sides present and both with SyncValid false: the record is reset.
            if(Remote?.SyncValid == false)
            {
                if(Local?.SyncValid == false)
                {
                    return new ISyncAction[]
                    {
                        _syncActionFactory.ResetSyncStateFolderSyncAction(SyncState)
                    };
                }
            }

            // Both sides gone, so only the record is acted on.
            if(Remote == null && Local == null)
            {
                return new[]
                {
                    _syncActionFactory.ResetSyncStateFolderSyncAction(SyncState)
                };
            }

            // Remote vanished, and Local is non-null after the check above. The local folder is
            // deleted only if it is empty: a folder holding 3 entities falls through to the empty
            // result.
            if(Remote == null && Local.EntityCount == 0)
            {
                return new[]
                {
                    _syncActionFactory.DeleteLocalFolderSyncAction(Local, SyncState)
                };
            }

            // Mirror case: Local vanished and the remote folder is deleted only when its
            // EntityCount is 0.
            if(Local == null && Remote.EntityCount == 0)
            {
                return new[]
                {
                    _syncActionFactory.DeleteRemoteFolderSyncAction(Remote, SyncState)
                };
            }
            // Reached when both sides exist, or when the surviving side still has entities.
            return new ISyncAction[0];
        }

        public override string ToString()
        {
            return $"{nameof(FolderSyncActionSource)}\n    {nameof(Local)}: {Local},"+
                $"\n    {nameof(Remote)}: {Remote},\n    {nameof(SyncState)}: {SyncState}";
        }
    }
}
