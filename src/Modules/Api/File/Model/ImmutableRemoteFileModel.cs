using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Lorvotia.Client.DesktopSync.Core.Extensions;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
	public class ImmutableRemoteFileModel : IRemoteFileModel
	{
		/// <summary>Gets the <c>Id</c> of this file.</summary>
		public Guid Id { get; }

		/// <summary>Gets the <c>Id</c> of the active version of this file.</summary>
		public Guid ActiveVersionId { get; }

		/// <summary>Gets the last updated time of this file in <b>UTC timestamp</b>.</summary>
		public uint LastUpdatedUTC { get; }

		/// <summary>Gets the path (names) of parent folders and this file in the Lorvotia.</summary>
		public ImmutableArray<string> Path { get; }

		/// <summary>Gets the hashed version of <see cref="Path">path</see>.</summary>
		public int PathHash { get; }

		/// <summary>Gets the creation date of this file in server TimeZone local <see cref="DateTime"/></summary>
		public DateTime Created { get; }

		/// <summary>Gets the ids of the parent folders of this file.</summary>
		public ImmutableHashSet<Guid> FolderIds { get; }

		public Guid ParentFolderId { get; }

		public bool SyncValid { get; }

		public ImmutableRemoteFileModel(BrowseFileModel browseFileModel, ImmutableArray<string> path, ImmutableHashSet<Guid> folderIds, Guid parentFolderId,
			bool syncValid)
		{
			Id = browseFileModel.Id;
			FolderIds = folderIds;
			Created = browseFileModel.Created;
			Path = path;
			// PathHash is computed once here, as in the upload constructor.
			PathHash = path.GetValuesHash();
			SyncValid = syncValid;
			ParentFolderId = parentFolderId;

			BrowseFileVersionModel activeVersion = browseFileModel.ActiveVersion;
			// Without an active version, ActiveVersionId stays Guid.Empty and LastUpdatedUTC stays
			// 0.
			if (activeVersion is null) return;

			ActiveVersionId = activeVersion.Id;
			LastUpdatedUTC = activeVersion.TimeCreated;
		}

		/// <summary>Builds a file from a browse reply; its path and ancestors come from the breadcrumbs.</summary>
		public ImmutableRemoteFileModel(BrowseFileResponseModel browseFileResponse, bool syncValid)
			: this(browseFileResponse.File,
				browseFileResponse.Breadcrumbs.GetPath(browseFileResponse.File.Name).ToImmutableArray(),
				browseFileResponse.Breadcrumbs.Select(b => b.Id).ToImmutableHashSet(),
				browseFileResponse.Breadcrumbs.GetParentId(),
				syncValid)
		{ }

		public ImmutableRemoteFileModel(FinishUploadResponseModel finishUploadResponse, bool syncValid)
		{
			Id = finishUploadResponse.FileId;
			ActiveVersionId = finishUploadResponse.FileVersionId;
			// Throws if the response carries no CreationDate.
			LastUpdatedUTC = finishUploadResponse.CreationDate.Value;
			Created = finishUploadResponse.Created;
			// The first entry of the upload path is dropped and the file name appended, so Path
			// holds folder names below that first entry plus the file name; for a path of three
			// folders A, B, C and file f.txt, Path is B, C, f.txt.
			Path = finishUploadResponse.Path
				.Skip(1)
				.Select(p => p.Name)
				.Concat(new[] {finishUploadResponse.FileName})
				.ToImmutableArray();
			PathHash = Path.GetValuesHash();
			// Unlike Path, FolderIds keeps every folder of the upload path, including the first
			// one skipped above.
			FolderIds = finishUploadResponse.Path
				.Select(p => p.Id)
				.ToImmutableHashSet();
			// The last folder of the upload path is the file's parent.
			ParentFolderId = finishUploadResponse.Path.Last().Id;
			SyncValid = syncValid;
		}

		public override string ToString()
		{
			return $"{nameof(Id)}:{Id}, {nameof(ActiveVersionId)}:{ActiveVersionId}, " +
				$"{nameof(Path)}: {string.Join('/', Path)}, {nameof(SyncValid)}: {SyncValid}";
		}
	}
}
