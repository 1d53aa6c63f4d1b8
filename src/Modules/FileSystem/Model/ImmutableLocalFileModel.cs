/*
 * Captures a local file's name, id, size, times and sync flag once, at construction, from an
 * IFileInfo. A plain FileInfo is first wrapped in FileInfoImpl. Later changes on disk do not show
 * in the model.
 */
using System;
using System.IO;
using Lorvotia.Client.DesktopSync.Core.Extensions;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model
{
    public class ImmutableLocalFileModel : ILocalFileModel
    {
        public string FullName { get; }
        public string Id { get; }
        public uint LastUpdatedUTC { get; }
        public long Size { get; }
        public DateTime Created { get; }
        public bool SyncValid { get; }

        public ImmutableLocalFileModel(FileInfo fileInfo, string id, bool syncValid)
            : this(new FileInfoImpl(fileInfo), id, syncValid)
        { }

        public ImmutableLocalFileModel(IFileInfo fileInfo, string id, bool syncValid)
        {
            FullName = fileInfo.FullName;
            Id = id;
            // The last write time is converted with the ToUnixTimestamp extension into a uint.
            // Created, by contrast, keeps the DateTime as given.
            LastUpdatedUTC = fileInfo.LastWriteTimeUtc.ToUnixTimestamp();
            Size = fileInfo.Length;
            Created = fileInfo.CreationTimeUtc;
            SyncValid = syncValid;
        }

        /// <summary>
        /// Created is left out of the text.
        /// </summary>
        public override string ToString()
            => $"{nameof(FullName)}: {FullName}, {nameof(Id)}: {Id}, {nameof(LastUpdatedUTC)}: {LastUpdatedUTC}, " +
                $"{nameof(Size)}: {Size}, {nameof(SyncValid)}: {SyncValid}";
    }
}
