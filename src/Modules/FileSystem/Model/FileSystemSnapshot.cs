/*
 * The snapshot keeps three lookup indexes: files by full name, files by id and folders by full
 * name. It also keeps plain sets of both kinds and an alias-to-name map. A Builder comes from
 * EmptyBuilder or from ToBuilder on an existing snapshot. Its Add and Remove methods keep the
 * indexes consistent with each other, and ToImmutable freezes them into a new snapshot. Lookups by
 * name or id then run against the frozen dictionaries.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model
{
    /// <summary>
    /// An immutable view of every local file and folder below the sync root, keyed by full name
    /// and file id. Edits go through Builder.
    /// </summary>
    public class FileSystemSnapshot
    {
        private readonly ImmutableDictionary<string, ILocalFileModel> _filesByName;
        private readonly ImmutableDictionary<string, ILocalFileModel> _filesById;
        private readonly ImmutableDictionary<string, ImmutableLocalFolderModel> _foldersByName;
        private readonly ImmutableHashSet<ILocalFileModel> _files;
        private readonly ImmutableHashSet<ImmutableLocalFolderModel> _folders;
        /// <summary>
        /// The snapshot only carries this map so that ToBuilder can hand it back. Alias lookups go
        /// through the builder.
        /// </summary>
        private readonly ImmutableDictionary<string, string> _namesByAlias;

        public IEnumerable<ILocalFileModel> Files => _files;
        public IEnumerable<ImmutableLocalFolderModel> Folders => _folders;

        /// <summary>
        /// Each builder collection is frozen with ToImmutable, so later edits through the same
        /// builder do not reach this snapshot.
        /// </summary>
        private FileSystemSnapshot(Builder builder)
        {
            _filesByName = builder.FilesByName.ToImmutable();
            _filesById = builder.FilesById.ToImmutable();
            _foldersByName = builder.FoldersByName.ToImmutable();
            _files = builder.Files.ToImmutable();
            _folders = builder.Folders.ToImmutable();
            _namesByAlias = builder.NamesByAlias.ToImmutable();
        }

        public bool TryGetById(string id, out ILocalFileModel file)
        {
            // A null id is answered false up front, with file left null, instead of being passed
            // to the dictionary.
            file = null;
            return id != null && _filesById.TryGetValue(id, out file);
        }

        public bool TryGetByName(string fullName, out ILocalFileModel file)
            => _filesByName.TryGetValue(fullName, out file);

        /// <summary>
        /// Files and folders live in separate indexes, so the type of the out parameter picks which
        /// one is searched. A file and a folder with the same full name can both be present.
        /// </summary>
        public bool TryGetByName(string fullName, out ImmutableLocalFolderModel folder)
            => _foldersByName.TryGetValue(fullName, out folder);

        /// <summary>
        /// Starts from six empty collections, for building a snapshot from scratch.
        /// </summary>
        public static Builder EmptyBuilder() => new Builder(
            ImmutableDictionary<string, ILocalFileModel>.Empty.ToBuilder(),
            ImmutableDictionary<string, ILocalFileModel>.Empty.ToBuilder(),
            ImmutableDictionary<string, ImmutableLocalFolderModel>.Empty.ToBuilder(),
            ImmutableHashSet<ILocalFileModel>.Empty.ToBuilder(),
            ImmutableHashSet<ImmutableLocalFolderModel>.Empty.ToBuilder(),
            ImmutableDictionary<string, string>.Empty.ToBuilder());

        /// <summary>
        /// Copies into new builders, so edits never reach this snapshot.
        /// </summary>
        public Builder ToBuilder() => new Builder(
            _filesByName.ToBuilder(),
            _filesById.ToBuilder(),
            _foldersByName.ToBuilder(),
            _files.ToBuilder(),
            _folders.ToBuilder(),
            _namesByAlias.ToBuilder());

        /// <summary>
        /// Exposes the six collections as public fields. Add, RemoveFolder and the alias methods
        /// keep them in step with each other; writing to the fields directly does not.
        /// </summary>
        public class Builder
        {
            public readonly ImmutableDictionary<string, ILocalFileModel>.Builder FilesByName;
            public readonly ImmutableDictionary<string, ILocalFileModel>.Builder FilesById;
            public readonly ImmutableDictionary<string, ImmutableLocalFolderModel>.Builder FoldersByName;
            public readonly ImmutableHashSet<ILocalFileModel>.Builder Files;
            public readonly ImmutableHashSet<ImmutableLocalFolderModel>.Builder Folders;
            public readonly ImmutableDictionary<string, string>.Builder NamesByAlias;

            public Builder(ImmutableDictionary<string, ILocalFileModel>.Builder filesByName,
                ImmutableDictionary<string, ILocalFileModel>.Builder filesById,
                ImmutableDictionary<string, ImmutableLocalFolderModel>.Builder foldersByName,
                ImmutableHashSet<ILocalFileModel>.Builder files,
                ImmutableHashSet<ImmutableLocalFolderModel>.Builder folders,
                ImmutableDictionary<string, string>.Builder namesByAlias)
            {
                FilesByName = filesByName;
                FilesById = filesById;
                FoldersByName = foldersByName;
                Files = files;
                Folders = folders;
                NamesByAlias = namesByAlias;
            }

            /// <summary>
            /// An entry with the same name or the same id is replaced in every index.
            /// </summary>
            public void Add(ILocalFileModel file)
            {
                // Worked case: the builder holds A (name n1, id 1). Adding B (name n1, id 2)
                // removes A from Files and drops id 1, then stores B under n1 and 2. Adding C
                // (name n3, id 2) afterwards drops B and the name n1.
                if (FilesByName.TryGetValue(file.FullName, out ILocalFileModel byName))
                {
                    Files.Remove(byName);
                    FilesById.Remove(byName.Id);
                }
                // This runs after the name check. If the entry found by name has the same id as
                // the new file, that id is already gone and this branch is skipped.
                if (FilesById.TryGetValue(file.Id, out ILocalFileModel byId))
                {
                    Files.Remove(byId);
                    FilesByName.Remove(byId.FullName);
                }
                // Indexer assignment overwrites, so after these writes the file sits once under
                // its name and once under its id.
                FilesByName[file.FullName] = file;
                FilesById[file.Id] = file;
                Files.Add(file);
            }

            public void Add(ImmutableLocalFolderModel folder)
            {
                // The set compares folder models as objects. Removing any folder of the same name
                // first keeps Folders from holding both the old and the new model.
                RemoveFolder(folder.FullName, out _);
                FoldersByName[folder.FullName] = folder;
                Folders.Add(folder);
            }

            /// <summary>
            /// When no folder has that name, folder is left null and nothing changes.
            /// </summary>
            public void RemoveFolder(string fullName, out ImmutableLocalFolderModel folder)
            {
                if (FoldersByName.TryGetValue(fullName, out folder))
                {
                    FoldersByName.Remove(fullName);
                    Folders.Remove(folder);
                }
            }

            /// <summary>
            /// Several aliases may map to one name; RemoveAlias drops all of them at once.
            /// </summary>
            public void UpdateAlias(string alias, string name)
            {
                NamesByAlias[alias] = name;
            }

            /// <summary>
            /// An unknown alias comes back unchanged: "x" with no entry gives "x".
            /// </summary>
            public string GetNameFromAlias(string alias)
                => NamesByAlias.TryGetValue(alias, out string name) ? name : alias;

            public void RemoveAlias(string name)
            {
                // Matching keys are copied into an array before removal, so the builder is not
                // changed while it is being enumerated. With no match, nothing changes.
                NamesByAlias.RemoveRange(NamesByAlias.Where(a => a.Value == name).Select(a => a.Key).ToArray());
            }

            /// <summary>
            /// The builder stays usable afterwards, and its later edits do not alter the returned
            /// snapshot.
            /// </summary>
            public FileSystemSnapshot ToImmutable() => new FileSystemSnapshot(this);
        }
    }
}
