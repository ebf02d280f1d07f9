/*
 * Imports users, folders and file versions for one customer from three semicolon-separated CSV
 * files, plus a folder tree that holds the file contents. Execute loads each CSV into plain record
 * objects through LoadData, which takes a per-type mapping callback. ExportUsers then resolves or
 * creates a User for each row and attaches that user's root directories. ExportFolders gives each
 * folder record a directory, and ExportFiles uses those folder records to place every file version
 * through SaveFiles. The records carry the resolved User and DocumentDirectory objects from one
 * step to the next, so the three export calls must run in this order, after all loading is done.
 */
using System.Globalization;

using Bsa.Msa.Common.Helpers;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;

using Microsoft.Extensions.Logging;

using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Commands;

/// <summary>
/// Settings are read once in the constructor. Each Execute works only with the CSV files present at
/// that moment, because LoadData renames every file it reads.
/// </summary>
public sealed class CsvExportDataFromCsToCdCommand : ICommand
{
    private readonly IDirectoryService _directoryService;
    private readonly IFileService _fileService;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentService _documentService;
    private readonly IPasswordService _passwordService;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IUserService _userService;
    private readonly IUserRepository _userRepository;
    private readonly ILogger _logger;
    /// <summary>
    /// The default CSV names are relative, so they resolve against the process's current directory,
    /// as do the other path settings.
    /// </summary>
    private readonly string _userCsv;
    private readonly string _folderCsv;
    private readonly string _fileCsv;
    /// <summary>
    /// Root that SaveFiles searches recursively for the file_&lt;id&gt; folders holding the version
    /// subfolders.
    /// </summary>
    private readonly string _fileFolder;
    /// <summary>
    /// Set as the CustomerId of new users and new directories, and passed to the directory copy for
    /// new users; it is 1 when the setting is absent.
    /// </summary>
    private int _customerId;

    public CsvExportDataFromCsToCdCommand(ISettings settings, ILoggerFactory loggerFactory,
        IDirectoryService directoryService, IFileService fileService, IDocumentRepository documentRepository,
        IDocumentService documentService,
        IPasswordService passwordService, IDocumentDirectoryRepository documentDirectoryRepository,
        IUserService userService, IUserRepository userRepository)
    {
        // Only settings is checked for null; the other dependencies are stored as given.
        ArgumentNullException.ThrowIfNull(settings);
        _directoryService = directoryService;
        _fileService = fileService;
        _documentRepository = documentRepository;
        _documentService = documentService;
        _passwordService = passwordService;
        _documentDirectoryRepository = documentDirectoryRepository;
        _userService = userService;
        _userRepository = userRepository;
        _logger = loggerFactory.CreateLogger<CsvExportDataFromCsToCdCommand>();
        _userCsv = settings.GetAttStrValue("usercsv", "users.csv");
        _folderCsv = settings.GetAttStrValue("foldercsv", "folders.csv");
        _fileCsv = settings.GetAttStrValue("filecsv", "files.csv");
        _fileFolder = settings.GetAttStrValue("folder", "Files");
        _customerId = settings.GetAttIntValue("customer", 1);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Loads CSV files first, then exports users, folders and files in that order, since folders
    /// need users and files need folders.
    /// </summary>
    public void Execute()
    {
        // These lists stay empty when the matching CSV file is missing, and the related export
        // step then does nothing.
        var users = new List<EtdUserExportData>();
        var files = new List<FileExportData>();
        var folders = new List<FolderExportData>();
        //load data from csv
        LoadData(_userCsv, users, MapUsers);
        // The three loads are independent of each other, so their order here does not matter; only
        // the export calls below depend on order.
        LoadData(_fileCsv, files, MapFile);
        LoadData(_folderCsv, folders, MapFolder);
        //start export to cd
        ExportUsers(users);
        // ToDictionary throws on duplicate ids, so a CSV with a repeated user or folder id stops
        // the import.
        var userDict = users.ToDictionary(x => x.id);
        // A user row with an empty or NULL id leaves id null, and ToDictionary throws on a null
        // key; folder rows with no id all get 0 and collide in the same way.
        var folderDict = folders.ToDictionary(x => x.id);
        // The dictionary values are the same objects as in the list, so the Folder values set here
        // are what ExportFiles reads through folderDict.
        ExportFolders(folders, userDict, folderDict);
        ExportFiles(files, folderDict, userDict);
    }

    /// <summary>
    /// Existing users are matched by the esia_identifier value; new users get a random password and
    /// a copy of the customer's directories.
    /// </summary>
    private void ExportUsers(List<EtdUserExportData> users)
    {
        foreach (var user in users)
        {
            // When the esia_identifier cell is empty or NULL the field stays 0, so all such rows
            // use the external id "0".
            var guid = user.esia_identifier.ToString(CultureInfo.InvariantCulture);
            // The contact is built for every row but is only stored when a new user is created; an
            // existing user keeps its stored data.
            var contact = new Contact
            {
                Email = user.email,
                ExternalId = guid,
                FirstName = user.firstname,
                Surname = user.lastname,
                Login = user.username
            };
            var item = _userRepository.GetExternalId(guid);
            if (item == null)
            {
                // The password is hashed from a fresh GUID, with the external id as the second
                // argument, and the plain value is discarded here.
                item = new User
                {
                    Contact = contact,
                    Email = user.email,
                    Login = user.username,
                    Name = contact.GetFullName(),
                    Type = UserType.User,
                    PasswordHash = _passwordService.GetHash(Guid.NewGuid().ToString(), guid),
                    CustomerId = _customerId,
                    Status = UserStatus.Active
                };
                _userService.SaveUsers(item);
                // Copy receives item.Id after SaveUsers, so it relies on the save having given the
                // new user its id.
                _documentDirectoryRepository.Copy(item.Id, _customerId);
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("user Exported {UserLogin}", item.Login);
                }
            }
            else
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Already exists {UserLogin}", item.Login);
                }
            }

            // Root directories are attached for every user, new or existing, so folder mapping can
            // find them.
            var rootDict = _directoryService.GetRootDirectories(item, false);
            // Kept on the record so ExportFolders can map folder types onto these roots without
            // fetching them again.
            user.RootDictionary = rootDict;
            // The folder and file steps read the owner id from this User for every row that
            // mentions this user.
            user.User = item;
        }
    }

    /// <summary>
    /// Sets Folder on each folder record. A record keeps Folder null when its creator is not in
    /// userDict, its type has no mapping, or its parent was not resolved, and ExportFiles then
    /// skips every file in it.
    /// </summary>
    private void ExportFolders(List<FolderExportData> folders, Dictionary<string, EtdUserExportData> userDict,
        Dictionary<long, FolderExportData> folderDict)
    {
        // First pass maps top-level folders onto the owner's root directories by folder_type;
        // types 13 and unlisted types get no folder.
        foreach (var folderExportData in folders.Where(x => x.parent_id == 0))
        {
            // create_by is matched against the users CSV id column, not against username or the
            // esia identifier.
            if (!userDict.TryGetValue(folderExportData.create_by, out var userExportData))
            {
                continue;
            }

            if (folderExportData.parent_id != 0)
            {
                continue;
            }

            userExportData.RootDictionary ??= _directoryService.GetRootDirectories(userExportData.User, false);
            var rootDict = userExportData.RootDictionary;
            switch (folderExportData.folder_type)
            {
                // Type 13 is skipped and gets no folder.
                case 13:
                {
                    continue;
                }

                case 5:
                {
                    var type = DirectoryType.Profile;
                    // The dictionary indexer throws KeyNotFoundException if the user has no root
                    // of this type, and since nothing here catches it, the whole import stops;
                    // only type 12 is checked first.
                    folderExportData.Folder = rootDict[type];
                    continue;
                }

                case 6:
                {
                    folderExportData.Folder = rootDict[DirectoryType.Shared];
                    continue;
                }

                case 10:
                {
                    folderExportData.Folder = rootDict[DirectoryType.RecentCreated];
                    continue;
                }

                case 11:
                {
                    folderExportData.Folder = rootDict[DirectoryType.Recent];
                    continue;
                }

                case 1:
                {
                    folderExportData.Folder = rootDict[DirectoryType.Users];
                    continue;
                }
                case 3:
                {
                    folderExportData.Folder = rootDict[DirectoryType.MySigns];
                    continue;
                }
                // Type 12 is the only type whose root might be missing, so it uses ContainsKey
                // instead of the throwing indexer.
                case 12:
                {
                    // Content root may be absent, so this type is only mapped when present.
                    if (rootDict.ContainsKey(DirectoryType.Content))
                    {
                        folderExportData.Folder = rootDict[DirectoryType.Content];
                    }

                    break;
                }
            }
        }

        // Second pass handles nested folders in CSV order; a child listed before its parent is
        // skipped because the parent has no folder yet.
        foreach (var folderExportData in folders.Where(x => x.parent_id != 0))
        {
            if (folderExportData.Folder != null)
            {
                continue;
            }

            if (!userDict.TryGetValue(folderExportData.create_by, out var userExportData))
            {
                continue;
            }

            // A parent id that does not appear in the folders CSV leaves the child, and so its
            // whole subtree, without a folder.
            if (!folderDict.TryGetValue(folderExportData.parent_id, out var parent))
            {
                continue;
            }

            var parentFolder = parent.Folder;
            // Children of a top-level folder of type 13, or of any unmapped type, stop here, so
            // that entire branch is skipped.
            if (parentFolder == null)
            {
                continue;
            }

            // An existing folder with the same name under the parent is reused, so rerunning does
            // not duplicate folders.
            var documentDirectory =
                _documentDirectoryRepository.GetExists(parentFolder.Id, folderExportData.title);
            // A new directory is owned by the child row's creator, not by the parent's owner, and
            // has type None.
            documentDirectory ??= _directoryService.AddDirectory(new DocumentDirectoryDto
            {
                CustomerId = _customerId,
                Description = folderExportData.title,
                Name = folderExportData.title,
                OwnerId = userExportData.User.Id,
                ParentId = parentFolder.Id,
                Type = DirectoryType.None
            });
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Folder exported: {FId}", folderExportData.id);
            }

            // Setting this lets children that come later in the list, and ExportFiles, use this
            // directory.
            folderExportData.Folder = documentDirectory;
        }
    }

    private void ExportFiles(List<FileExportData> files, Dictionary<long, FolderExportData> folderDict,
        Dictionary<string, EtdUserExportData> userDict)
    {
        // Versions of one file are saved oldest first, so later versions update the document
        // created by the first.
        foreach (var fileExportDatas in files.GroupBy(x => x.id))
        {
            // A missing version cell leaves 0, so such rows sort first and look for a v0 folder.
            foreach (var fileExportData in fileExportDatas.OrderBy(x => x.version))
            {
                // folder_id is matched against the folder ids; a file whose folder row is absent
                // is skipped without logging.
                if (!folderDict.TryGetValue(fileExportData.folder_id, out var folder))
                {
                    continue;
                }

                var documentDirectory = folder.Folder;
                if (documentDirectory != null && userDict.ContainsKey(fileExportData.create_by))
                {
                    try
                    {
                        // Any exception from SaveFiles is caught below, including the ones caused
                        // by a missing file folder or a null title.
                        SaveFiles(userDict, fileExportData, documentDirectory);
                    }
                    catch (Exception e)
                    {
                        // One failing file is logged and the rest of the import continues.
                        _logger.LogError(e, "{EMessage}", e.Message);
                    }
                }
            }
        }
    }

    private void SaveFiles(Dictionary<string, EtdUserExportData> userDict, FileExportData fileExportData,
        DocumentDirectory documentDirectory)
    {
        // The file is looked up as a file_<id> folder anywhere under the files folder, then
        // v<version>/content.<ext>; e.g. id 42, version 2, title a.pdf gives
        // file_42/v2/content.pdf.
        var path = Directory
            .GetDirectories(_fileFolder, $"file_{fileExportData.id}", SearchOption.AllDirectories)
            .FirstOrDefault();
        // The CSV title becomes the document name and drives the lookup for an existing document;
        // a null title makes Split throw.
        var fileName = fileExportData.title;
        // For a title without a dot the whole title becomes the extension.
        var ext = fileName.Split('.').LastOrDefault();
        var title = $"content.{ext}";

        var fullFileName = Path.Combine(path!, $"v{fileExportData.version}", title);

        // Versions with no file on disk are skipped silently.
        if (!File.Exists(fullFileName))
        {
            return;
        }

        // Every imported file, whether it is new or an update, is given public access.
        var fileAccessModifier = FileAccessModifier.Public;
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("File found {FileName}", fullFileName);
        }

        // The stream is used by both save paths and is disposed only when this method returns,
        // after the save calls have finished.
        using var f1 = new FileStream(fullFileName, FileMode.Open, FileAccess.Read);
        var user = userDict[fileExportData.create_by];
        // A document with the same name in the folder is updated as a new version instead of
        // added.
        var fileId = _documentRepository.GetIdByName(documentDirectory.Id, fileName);
        // The MIME type comes from the title's extension, not from the content.* file actually
        // read from disk.
        var mimeType = Storage.Server.Common.Extensions.FileMimeType.GetMimeType(fileName);
        //save info
        var fileEntity = new Dal.Files.Entities.FileEntity
        {
            AccessModifier = (int)fileAccessModifier,
            Description = fileExportData.comment,
            DirectoryId = documentDirectory.Id,
            Name = fileName,
            OwnerId = user.User.Id,
            Status = FileStatus.Stored,
            MimeType = mimeType,
            Size = f1.Length
        };

        // A name match in the same directory sends the file down the update path; the entity built
        // above is then unused.
        if (fileId.HasValue)
        {
            // If an id is found but GetShort returns no entry, nothing is saved and the method
            // still returns.
            var documentInfo = _documentRepository.GetShort([fileId.Value]).FirstOrDefault();
            if (documentInfo != null)
            {
                var fileResult = new FileResult
                {
                    File = new FileDataModel
                    {
                        AccessModifier = fileAccessModifier,
                        Description = fileExportData.comment,
                        Name = fileName,
                        OwnerId = user.User.Id,
                        Status = FileStatus.Stored,
                        MimeType = mimeType,
                        Size = f1.Length
                    },
                    Stream = f1
                };
                _documentService.SaveExists(fileResult,
                    user.User, null, documentInfo, 0);
            }

            return;
        }

        // The file record is saved first so its id can be set on the document info.
        _fileService.Save(new SaveFileServiceRequest
        {
            SkipSaveLocalStorage = true,
            Item = fileEntity,
            Stream = f1
        });

        // Size is the length of the file on disk; the content_length from the CSV is not used.
        var document = new DocumentInfo
        {
            Description = fileExportData.comment,
            DirectoryId = documentDirectory.Id,
            FileId = fileEntity.Id,
            MimeType = fileEntity.MimeType,
            OwnerId = user.User.Id,
            Size = f1.Length,
            Name = fileEntity.Name
        };

        // The directory is mapped with the owner passed in, and the document list holds just this
        // one entry.
        _documentService.Save(new SaveDocumentInfoRequest
        {
            User = user.User,
            Directory = documentDirectory.Map(user.User),
            Documents = [document]
        });
    }

    /// <summary>
    /// The first line is the header; cells that are empty, NULL in any case, or under an empty
    /// header are skipped.
    /// </summary>
    private static void LoadData<TValue>(string fileName, List<TValue> users, Action<string, TValue, string> func)
        where TValue : class, new()
    {
        if (!File.Exists(fileName))
        {
            return;
        }

        // The whole file is read into memory before the rename, so moving it cannot affect the
        // lines being parsed.
        var lines = File.ReadAllLines(fileName);
        var fileInfo = new FileInfo(fileName);
        var path = Path.Combine(fileInfo.Directory.FullName, "_" + fileInfo.Name);
        // The CSV is renamed with a leading underscore after reading, so a rerun finds no file and
        // loads nothing from it.
        fileInfo.MoveTo(path);
        var dict = new Dictionary<int, string>();
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Split on semicolons has no quoting, so a value containing a semicolon shifts later
            // columns.
            var items = line.Split(';');
            if (i == 0)
            {
                FillHeaders(items, dict);
            }
            else
            {
                var response = new TValue();
                for (var j = 0; j < items.Length; j++)
                {
                    var item = items[j];
                    // For example, "null" upper-cases to NULL and is skipped, and a cell beyond
                    // the last named header column has no dict entry and is dropped.
                    if (string.IsNullOrEmpty(item) || item.ToUpperInvariant() == "NULL" || !dict.ContainsKey(j))
                    {
                        continue;
                    }

                    var field = dict[j];
                    // Header names that the mapping switch does not list are ignored, so unknown
                    // columns are harmless.
                    func(field, response, item);
                }

                users.Add(response);
            }
        }
    }

    /// <summary>
    /// Numeric columns use plain Parse, so a malformed number throws and stops the whole load.
    /// </summary>
    private static void MapUsers(string field, EtdUserExportData obj, string item)
    {
        // Header names must match these cases exactly, including case; headers are not trimmed, so
        // "id " would not match "id".
        switch (field)
        {
            case "tenant":
            {
                obj.tenant = long.Parse(item);
                break;
            }
            case "id":
            {
                obj.id = item;
                break;
            }
            case "etd_id":
            {
                obj.etd_id = long.Parse(item);
                break;
            }
            case "esia_identifier":
            {
                obj.esia_identifier = long.Parse(item);
                break;
            }
            case "username":
            {
                obj.username = item;
                break;
            }
            case "firstname":
            {
                obj.firstname = item;
                break;
            }
            case "lastname":
            {
                obj.lastname = item;
                break;
            }
            case "email":
            {
                obj.email = item;
                break;
            }
            case "create_on":
            {
                obj.create_on = item;
                break;
            }
            case "last_modified":
            {
                obj.last_modified = item;
                break;
            }
        }
    }

    /// <summary>
    /// A row with no parent_id cell keeps 0 and is handled as a top-level folder in the first pass
    /// of ExportFolders.
    /// </summary>
    private static void MapFolder(string field, FolderExportData obj, string item)
    {
        switch (field)
        {
            case "id":
            {
                obj.id = long.Parse(item);
                break;
            }
            case "parent_id":
            {
                obj.parent_id = long.Parse(item);
                break;
            }
            case "folder_type":
            {
                // A missing folder_type leaves 0, which matches no case in ExportFolders, so such
                // a top-level folder gets no directory.
                obj.folder_type = int.Parse(item);
                break;
            }
            case "title":
            {
                obj.title = item;
                break;
            }
            case "create_by":
            {
                obj.create_by = item;
                break;
            }
            case "create_on":
            {
                obj.create_on = item;
                break;
            }
            case "modified_by":
            {
                obj.modified_by = item;
                break;
            }
            case "modified_on":
            {
                obj.modified_on = item;
                break;
            }
            case "foldersCount":
            {
                obj.foldersCount = int.Parse(item);
                break;
            }
            case "filesCount":
            {
                obj.filesCount = int.Parse(item);
                break;
            }
        }
    }

    /// <summary>
    /// folder_id, version_group, current_version and content_length are parsed as int, so a value
    /// above int range throws OverflowException, even where the field is a long.
    /// </summary>
    private static void MapFile(string field, FileExportData obj, string item)
    {
        switch (field)
        {
            case "id":
            {
                obj.id = long.Parse(item);
                break;
            }
            case "version":
            {
                obj.version = long.Parse(item);
                break;
            }
            case "version_group":
            {
                obj.version_group = int.Parse(item);
                break;
            }
            case "current_version":
            {
                obj.current_version = int.Parse(item);
                break;
            }
            case "folder_id":
            {
                obj.folder_id = int.Parse(item);
                break;
            }
            case "title":
            {
                obj.title = item;
                break;
            }
            case "create_by":
            {
                obj.create_by = item;
                break;
            }
            case "create_on":
            {
                obj.create_on = item;
                break;
            }
            case "modified_by":
            {
                obj.modified_by = item;
                break;
            }
            case "modified_on":
            {
                obj.modified_on = item;
                break;
            }
            case "content_length":
            {
                obj.content_length = int.Parse(item);
                break;
            }

            case "comment":
            {
                // The comment becomes the description of both the stored file and the document.
                obj.comment = item;
                break;
            }
        }
    }

    /// <summary>
    /// Header positions map column index to name; duplicate names are all kept, and each one sets
    /// the same field.
    /// </summary>
    private static void FillHeaders(string[] items, Dictionary<int, string> dict)
    {
        // Header cells are taken as they are, with no trimming and no case folding.
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            if (string.IsNullOrEmpty(item))
            {
                continue;
            }

            // Empty header cells get no entry, so data in those columns is never mapped.
            dict[i] = item;
        }
    }
}

/// <summary>
/// Filled from the users CSV by MapUsers; RootDictionary and User are set later by ExportUsers.
/// </summary>
internal sealed class EtdUserExportData
{
    public long tenant;
    public string id;
    public long etd_id;
    public long esia_identifier;
    public string username;
    public string firstname;
    public string lastname;
    public string email;
    public string create_on;
    public string last_modified;
    public Dictionary<DirectoryType, DocumentDirectory> RootDictionary;
    public User User;
}

/// <summary>
/// One row per file version; rows that share an id are grouped in ExportFiles and saved in version
/// order.
/// </summary>
internal sealed class FileExportData
{
    public long id;
    public long version;
    public long version_group;
    public long current_version;
    public long folder_id;
    public string title;
    public int content_length;
    public string category;
    public string create_by;
    public string create_on;
    public string modified_on;
    public string modified_by;
    public string comment;
}

/// <summary>
/// Filled from the folders CSV by MapFolder; Folder is set by ExportFolders and stays null for
/// folders that could not be placed.
/// </summary>
internal sealed class FolderExportData
{
    public long id;
    public long parent_id;
    public string title;
    public int folder_type;
    public string create_by;
    public string create_on;
    public string modified_by;
    public string modified_on;
    public int foldersCount;
    public int filesCount;
    public DocumentDirectory Folder;
}
