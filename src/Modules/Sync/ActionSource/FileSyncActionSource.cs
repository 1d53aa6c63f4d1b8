/*
 * Decides, for one file, which sync actions bring its local copy, remote copy and stored sync
 * record back in line. A caller sets Local, Remote and SyncState, any of which may be null but not
 * all three, and then calls GetSyncActions. That method walks a fixed sequence of checks and
 * returns zero, one or two actions built by the injected ISyncActionFactory. Modification times
 * are compared with each other or with the times saved in the record, and paths are compared with
 * the recorded Name through the path sanitizer to detect moves. The method only builds actions and
 * changes no file or record itself.
 */
using System;
using System.Collections.Generic;

using NLog;

using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.ActionSource
{
    public class FileSyncActionSource : IFileSyncActionSource
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly ISyncActionFactory _syncActionFactory;
        private readonly IPathSanitizerModule _pathSanitizerModule;

        /// <summary>
        /// These inputs are filled by object initializer in SyncActionSourceFactory and are read on
        /// every call, so they must be assigned before GetSyncActions runs.
        /// </summary>
        public ILocalFileModel Local { get; set; }
        public IRemoteFileModel Remote { get; set; }
        public FileSyncStateModel SyncState { get; set; }

        public FileSyncActionSource(ISyncActionFactory syncActionFactory, IPathSanitizerModule pathSanitizerModule)
        {
            _syncActionFactory = syncActionFactory;
            _pathSanitizerModule = pathSanitizerModule;
        }

        /// <summary>
        /// Checks run top to bottom and the first match returns, so reordering them changes which
        /// case wins; with a record present, a missing side or a rename is handled before any
        /// content stamps are compared.
        /// </summary>
        public IEnumerable<ISyncAction> GetSyncActions()
        {
            // With nothing to compare there is no decision to make, so an empty source is rejected
            // instead of yielding an empty list.
            if(SyncState == null && Local == null && Remote == null)
                throw new ArgumentException();

            // Both copies are gone but a record remains, since SyncState cannot be null here once
            // the check above has passed, so only the record is acted on.
            if(Remote == null && Local == null)
            {
                return new[]
                {
                    _syncActionFactory.ResetSyncStateFileSyncAction(SyncState)
                };
            }

            // Without a record the file has never been paired, so only presence and the two
            // modification times decide.
            if(SyncState == null)
            {
                // A side whose SyncValid is false blocks any first pairing; a null side does not
                // count, because ?. yields null, which is not equal to false.
                if(Remote?.SyncValid == false || Local?.SyncValid == false)
                    return new ISyncAction[0];

                // first table row
                if(Remote == null && Local != null)
                {
                    // Only the local copy exists; SyncState is null on this branch and is passed
                    // through as null.
                    return new[]
                    {
                        _syncActionFactory.UpdateRemoteFileSyncAction(Local, SyncState)
                    };
                }

                // second table row
                if(Remote != null && Local == null)
                {
                    return new[]
                    {
                        _syncActionFactory.CreateLocalFileSyncAction(Remote)
                    };
                }

                // fourth table row
                if(Remote.LastUpdatedUTC > Local.LastUpdatedUTC)
                {
                    return new[]
                    {
                        _syncActionFactory.UpdateLocalFileSyncAction(Local, Remote, SyncState)
                    };
                }

                // fifth table row
                if(Remote.LastUpdatedUTC < Local.LastUpdatedUTC)
                {
                    return new[]
                    {
                        _syncActionFactory.UpdateRemoteFileSyncAction(Local, SyncState)
                    };
                }

                // sixth table row
                return new[]
                {
                    _syncActionFactory.UpdateSyncStateFileSyncAction(Local, Remote)
                };
            }

            // From here a record exists. Only when both sides are present and both have SyncValid
            // false is the record reset; a missing side makes its ?. test false and skips this
            // branch.
            if(Remote?.SyncValid == false)
            {
                if(Local?.SyncValid == false)
                {
                    return new[]
                    {
                        _syncActionFactory.ResetSyncStateFileSyncAction(SyncState)
                    };
                }
            }

            // 7th table row and beyond
            if(Local == null)
            {
                // Local is gone, and Remote is non-null because the both-null case returned above.
                // If the remote stamp differs from the recorded remote sync time and it is
                // SyncValid, the remote copy wins: the record reset comes first in the array, then
                // the local recreate.
                if(Remote.LastUpdatedUTC != SyncState.Remote_SyncTimeUtc && Remote.SyncValid)
                {
                    return new[]
                    {
                        _syncActionFactory.ResetSyncStateFileSyncAction(SyncState),
                        _syncActionFactory.CreateLocalFileSyncAction(Remote),
                    };
                }

                // Reached when the remote stamp matches the record, or when it differs but
                // SyncValid is false; a SyncValid remote here is unchanged, so the local deletion
                // carries over to it.
                if(Remote.SyncValid)
                {
                    return new[]
                    {
                        _syncActionFactory.DeleteRemoteFileSyncAction(Remote, SyncState)
                    };
                }
                // A remote copy with SyncValid false is not deleted; only the record is reset.
                return new[]
                {
                        _syncActionFactory.ResetSyncStateFileSyncAction(SyncState)
                    };
            }

            // 9th table row and beyond
            if(Remote == null)
            {
                // Mirror of the branch above with the sides swapped, and Local is non-null here. A
                // changed, SyncValid local file gets the reset first and then UpdateRemote with a
                // null state, matching the reset that precedes it.
                if(Local.LastUpdatedUTC != SyncState.Local_SyncTimeUtc && Local.SyncValid)
                {
                    return new[]
                    {
                        _syncActionFactory.ResetSyncStateFileSyncAction(SyncState),
                        _syncActionFactory.UpdateRemoteFileSyncAction(Local, null)
                    };
                }

                // An unchanged local copy follows the remote deletion.
                if(Local.SyncValid)
                {
                    return new[]
                    {
                        _syncActionFactory.DeleteLocalFileSyncAction(Local, SyncState)
                    };
                }
                // With SyncValid false the local file is kept and only the record is reset.
                return new[]
                {
                        _syncActionFactory.ResetSyncStateFileSyncAction(SyncState)
                    };
            }

            // Both copies and the record exist. A side whose path no longer matches the recorded
            // Name was moved or renamed since the last sync, and these flags are checked before
            // any content comparison.
            bool nameNotEqualLocal = !_pathSanitizerModule.IsEqual(Local, SyncState.Name);
            bool nameNotEqualRemote = !_pathSanitizerModule.IsEqual(Remote, SyncState.Name);

            // Both sides renamed: Remote with SyncValid false picks MoveRemote, Local with
            // SyncValid false picks MoveLocal, otherwise a later remote stamp picks MoveLocal and
            // a later or equal local stamp picks MoveRemote.
            if(nameNotEqualLocal && nameNotEqualRemote)
            {
                if(!Remote.SyncValid)
                {
                    return new[]
                    {
                        _syncActionFactory.MoveRemoteFileSyncAction(Local, Remote, SyncState)
                    };
                }

                if(!Local.SyncValid)
                {
                    return new[]
                    {
                        _syncActionFactory.MoveLocalFileSyncAction(Local, Remote, SyncState)
                    };
                }

                if(Remote.LastUpdatedUTC > Local.LastUpdatedUTC)
                {
                    return new[]
                    {
                        _syncActionFactory.MoveLocalFileSyncAction(Local, Remote, SyncState)
                    };
                }

                return new[]
                {
                    _syncActionFactory.MoveRemoteFileSyncAction(Local, Remote, SyncState)
                };
            }

            // Only the remote path changed: a SyncValid remote gets MoveLocal, otherwise the local
            // copy is deleted.
            if(nameNotEqualRemote)
            {
                if(Remote.SyncValid)
                {
                    return new []
                    {
                        _syncActionFactory.MoveLocalFileSyncAction(Local, Remote, SyncState)
                    };
                }

                return new[]
                {
                    _syncActionFactory.DeleteLocalFileSyncAction(Local, SyncState)
                };
            }

            // Only the local path changed; mirror of the remote case.
            if(nameNotEqualLocal)
            {
                if(Local.SyncValid)
                {
                    return new[]
                    {
                        _syncActionFactory.MoveRemoteFileSyncAction(Local, Remote, SyncState)
                    };
                }
                else
                {
                    return new[]
                    {
                        _syncActionFactory.DeleteRemoteFileSyncAction(Remote, SyncState)
                    };
                }
            }

            // Names match, so content stamps are compared with the recorded sync times. When both
            // changed, the update goes to the side whose SyncValid is false; otherwise the newer
            // stamp wins and a tie goes to UpdateRemote.
            if(Remote.LastUpdatedUTC != SyncState.Remote_SyncTimeUtc &&
                Local.LastUpdatedUTC != SyncState.Local_SyncTimeUtc)
            {
                if(!Local.SyncValid)
                {
                    return new[]
                    {
                        _syncActionFactory.UpdateLocalFileSyncAction(Local, Remote, SyncState)
                    };
                }

                if(!Remote.SyncValid)
                {
                    return new[]
                    {
                        _syncActionFactory.UpdateRemoteFileSyncAction(Local, SyncState)
                    };
                }

                if(Remote.LastUpdatedUTC > Local.LastUpdatedUTC)
                {
                    return new[]
                    {
                        _syncActionFactory.UpdateLocalFileSyncAction(Local, Remote, SyncState)
                    };
                }

                return new[]
                {
                    _syncActionFactory.UpdateRemoteFileSyncAction(Local, SyncState)
                };
            }

            // Only the remote stamp changed: a SyncValid remote gets UpdateLocal, otherwise the
            // local copy is deleted.
            if(Remote.LastUpdatedUTC != SyncState.Remote_SyncTimeUtc)
            {
                if(Remote.SyncValid)
                {
                    return new[]
                    {
                        _syncActionFactory.UpdateLocalFileSyncAction(Local, Remote, SyncState)
                    };
                }

                return new[]
                {
                    _syncActionFactory.DeleteLocalFileSyncAction(Local, SyncState)
                };
            }

            // Only the local stamp changed; mirror of the case above.
            if(Local.LastUpdatedUTC != SyncState.Local_SyncTimeUtc)
            {
                if(Local.SyncValid)
                {
                    return new[]
                    {
                        _syncActionFactory.UpdateRemoteFileSyncAction(Local, SyncState)
                    };
                }

                return new[]
                {
                    _syncActionFactory.DeleteRemoteFileSyncAction(Remote, SyncState)
                };
            }

            // Names and both stamps match the record, so the file needs no action.
            return new ISyncAction[0];
        }

        /// <summary>
        /// One line per input under the class name.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(FileSyncActionSource)}\n    {nameof(Local)}: {Local},"+
                $"\n    {nameof(Remote)}: {Remote},\n    {nameof(SyncState)}: {SyncState}";
        }
    }
}
