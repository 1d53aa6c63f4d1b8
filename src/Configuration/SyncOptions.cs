/*
 * Derives sync file locations from the drive ID and root folder: a per-drive database path and a
 * temp directory, both placed inside the root.
 */
using System;
using System.IO;

namespace Lorvotia.Client.DesktopSync.Core.Configuration
{
    public class SyncOptions
    {
        private string _dbPath;
        private string _tempPath;

        public Guid DriveId { get; set; }

        public string RootFolder { get; set; }

        /// <summary>
        /// Computed on first read and cached, so later changes to RootFolder or DriveId do not
        /// change it. Example: root /data and drive ID G give /data/.G_db.
        /// </summary>
        public string DbPath =>
            _dbPath ?? (_dbPath = Path.Combine(RootFolder, $".{DriveId}_db"));

        public string TempPath =>
            _tempPath ?? (_tempPath = Path.Combine(RootFolder, ".temp"));

        public override string ToString()
            => $"{nameof(DriveId)}:{DriveId}, {nameof(RootFolder)}:{RootFolder}";
    }
}
