/*
 * Imports users from an external community-server source into local storage: accounts and
 * contacts, roles and memberships, folder trees, file versions read from disk, access rights and
 * favorites. ExportUser(request) runs the full path in order: find or create the user, load its
 * root directories, save the folder tree and folder rights, then save files and their rights.
 * Files depend on folder targets bound during the folder step. Source-to-target id links kept in
 * the exported directory and document repositories let a rerun reuse earlier targets. Links whose
 * target has vanished are deleted and rebuilt. Per-run state travels on the passed UserExportData
 * and FolderExportData objects, whose User, RootDictionary and Folder members these methods fill
 * in and read back.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Import;
using Storage.Server.Dal.Import.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Mappings;
using FileAccessModifier = Storage.Server.Dal.Files.Entities.FileAccessModifier;
using FileEntity = Storage.Server.Dal.Files.Entities.FileEntity;
using FileShare = Storage.Server.Dal.Import.Entities.FileShare;
using IUserService = Storage.Server.Services.Users.IUserService;

namespace Storage.Server.Services.Impl.ExportUsers;

/// <summary>
/// Holds only injected services and no fields tied to one export; everything specific to a run is
/// carried on the request and data objects passed into its methods.
/// </summary>
public sealed class ExportUsersService : IExportUsersService
{
    private readonly IDirectoryService _directoryService;
    private readonly IAccessRightsService _accessRightsService;
    private readonly IRoleService _roleService;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IUserService _userService;
    private readonly IRoleRepository _roleRepository;
    private readonly IUserRepository _userRepository;
    private readonly ILogger _logger;
    private readonly IUserEmailRepository _emailRepository;
    private readonly IExportedDirectoryRepository _exportedDirectoryRepository;
    private readonly IRoleAccessRightsRepository _roleAccessRightsRepository;
    private readonly IUserAccessRightsRepository _userAccessRightsRepository;
    /// <summary>
    /// Source of the external roles, role memberships, favorites, folders and access rights; this
    /// class only reads from it.
    /// </summary>
    private readonly ICommunityServerRepository _communityServerRepository;
    /// <summary>
    /// Used only to hash the password of a newly created user.
    /// </summary>
    private readonly IPasswordService _passwordService;
    private readonly IUserFavoriteRepository _userFavoriteRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IEmailServerRepository _emailServerRepository;
    private readonly IExportedDocumentRepository _exportedDocumentRepository;
    private readonly IDocumentService _documentService;
    private readonly IFileService _fileService;
    /// <summary>
    /// Used only to encrypt a mailbox password before it is stored.
    /// </summary>
    private readonly ICsCryptoStorageService _cryptoStorageService;

    public ExportUsersService(
        IAccessRightsService accessRightsService,
        IRoleService roleService,
        IUserService userService,
        IRoleRepository roleRepository,
        IUserRepository userRepository,
        IUserEmailRepository emailRepository,
        IExportedDirectoryRepository exportedDirectoryRepository,
        ILoggerFactory loggerFactory,
        IRoleAccessRightsRepository roleAccessRightsRepository,
        IUserAccessRightsRepository userAccessRightsRepository,
        ICommunityServerRepository communityServerRepository,
        IPasswordService passwordService,
        IUserFavoriteRepository userFavoriteRepository,
        IDocumentDirectoryRepository documentDirectoryRepository,
        IDirectoryService directoryService,
        IDocumentRepository documentRepository,
        IEmailServerRepository emailServerRepository,
        IExportedDocumentRepository exportedDocumentRepository,
        IDocumentService documentService,
        IFileService fileService,
        ICsCryptoStorageService cryptoStorageService)
    {
        _accessRightsService = accessRightsService;
        _roleService = roleService;
        _documentDirectoryRepository = documentDirectoryRepository;
        _directoryService = directoryService;
        _logger = loggerFactory.CreateLogger<ExportUsersService>();
        _userService = userService;
        _roleRepository = roleRepository;
        _userRepository = userRepository;
        _emailRepository = emailRepository;
        _exportedDirectoryRepository = exportedDirectoryRepository;
        _roleAccessRightsRepository = roleAccessRightsRepository;
        _userAccessRightsRepository = userAccessRightsRepository;
        _communityServerRepository = communityServerRepository;
        _passwordService = passwordService;
        _userFavoriteRepository = userFavoriteRepository;
        _documentRepository = documentRepository;
        _emailServerRepository = emailServerRepository;
        _exportedDocumentRepository = exportedDocumentRepository;
        _documentService = documentService;
        _fileService = fileService;
        _cryptoStorageService = cryptoStorageService;
    }

    /// <summary>
    /// Builds an id-keyed index of the given folders and links each one to its parent when the
    /// parent is also in the list. A folder whose ParentId is 0, or points outside the list, stays
    /// unattached and acts as a top of the tree. Example: ids 1 (parent 0), 2 (parent 1) and 3
    /// (parent 9) give one child under 1, while 1 and 3 remain tops.
    /// </summary>
    public Dictionary<long, FolderExportData> GetFolderTree(List<ExportFolderInfo> all)
    {
        ArgumentNullException.ThrowIfNull(all);
        var folderIds = new Dictionary<long, FolderExportData>(all.Count);
        foreach (var folder in all)
        {
            // A repeated Id overwrites the earlier entry, so the last folder with that Id wins.
            folderIds[folder.Id] = FolderExportData.MapFolder(folder);
        }

        // Linking runs only after every folder is indexed, so a child listed before its parent is
        // still attached.
        foreach (var item in folderIds.Values)
        {
            if (folderIds.TryGetValue(item.ParentId, out var i))
            {
                i.AddChild(item);
            }
        }

        return folderIds;
    }

    /// <summary>
    /// Finds or creates the user and imports only its folder tree, without folder rights or files.
    /// Distinct uses the folder type's own equality, and ToDictionary then throws if two remaining
    /// folders share an Id.
    /// </summary>
    public User ExportOnlyFoldersUser(UserExportData userExportData, List<FolderExportData> folders, int customerId = 1)
    {
        ArgumentNullException.ThrowIfNull(userExportData);
        var dictionary = folders.Distinct().ToDictionary(x => x.Id);
        return ExportInternalFolder(userExportData, dictionary, customerId);
    }

    /// <summary>
    /// Creates or finds the user, binds top-level source folders to the user's local root
    /// directories, then saves every other folder level by level. Top-level folders (ParentId 0)
    /// are never created; their children are saved under the root they were bound to. Folders whose
    /// parent is missing from the dictionary are saved in a second pass. Their parent is looked up
    /// through earlier links, or defaults to MyDocument. Without a MyDocument root nothing below
    /// the roots is saved.
    /// </summary>
    private User ExportInternalFolder(UserExportData userExportData, Dictionary<long, FolderExportData> dictionary,
        int customerId = 1)
    {
        var user = ExportUser(userExportData, customerId);

        FillRoot(dictionary, userExportData);

        var localFolders = _directoryService.GetRootDirectories(user, false);
        // Fewer than five root directories makes CopyPattern run for the user.
        if (localFolders.Count < 5)
        {
            _directoryService.CopyPattern(user);
        }

        // Stored on the export data so later steps read the same user and root set instead of
        // querying again.
        userExportData.RootDictionary = localFolders;
        userExportData.User = user;
        // MyDocument is the fallback parent for every folder whose parent cannot be resolved, so
        // the tree export stops here without it.
        if (!localFolders.TryGetValue(DirectoryType.MyDocument, out var myDoc))
        {
            _logger.LogError("Not found root dir:MyDocument for user {UserId};{UserEmail}", user.Id,
                user.Email);
            return user;
        }

        // Each top-level folder's children are saved beneath the root directory FillRoot bound to
        // it.
        foreach (var f in dictionary.Values.Where(x => x.ParentId == 0))
        {
            if (f.ParentId == 0)
            {
                SaveRecTree(userExportData, f.Children, dictionary, customerId, user, myDoc);
            }
        }

        // Folders with a nonzero ParentId and no Parent set are not attached to any folder in the
        // dictionary; they form the second pass.
        var myFolders = dictionary.Values.Where(x => x.ParentId != 0 && x.Parent == null).ToList();
        SaveRecTree(userExportData, myFolders, dictionary, customerId, user, myDoc);
        return user;
    }

    /// <summary>
    /// Saves one level of folders, then recurses into each folder's children, so a parent always
    /// has a target before its children look for it. The parent target comes from the parent's
    /// bound Folder, then from an earlier export link, and finally from MyDocument. The folder's
    /// own target is its earlier link if that still exists. Failing that, it is a same-named
    /// directory under the parent, owned by the user first and then by anyone. Otherwise a new
    /// directory is created. New links and favorites are saved in one batch per level.
    /// </summary>
    private void SaveRecTree(UserExportData userExportData, List<FolderExportData> folders,
        Dictionary<long, FolderExportData> dictionary,
        int customerId,
        User user,
        DocumentDirectory? myDoc)
    {
        if (!folders.FastAny())
        {
            return;
        }

        var documentOrDirectories = new List<ExportedDocumentOrDirectory>();
        var favorites = new List<long>();
        // Declared outside the loop and only ever cleared. Once one folder in this call falls back
        // to MyDocument, every later folder in the same call is treated as having no found parent:
        // nothing is reparented, and new directories get a random Hash.
        var allParentIsFound = true;
        foreach (var f in folders)
        {
            DocumentDirectory? parentDirectory = null;
            // The dictionary lookup gives the parent's target, bound earlier in this run.
            if (dictionary.TryGetValue(f.ParentId, out var v))
            {
                parentDirectory = v.Folder;
            }

            if (parentDirectory == null)
            {
                // A parent outside this request is reached through its earlier export link.
                parentDirectory = GetDestDocumentDirectory(f.ParentId);
            }

            if (parentDirectory == null)
            {
                allParentIsFound = false;
                // Every caller passes the MyDocument root checked in ExportInternalFolder, so
                // parentDirectory is never null past this point.
                parentDirectory = myDoc;
            }

            var destDocumentDirectory = GetDestDocumentDirectory(f.Id);
            // A Folder already bound, such as a root bound by FillRoot, is kept; only unbound
            // folders take the linked target.
            if (f.Folder == null)
            {
                f.Folder = destDocumentDirectory;
            }

            if (destDocumentDirectory == null)
            {
                var usarId = userExportData.User.Id;
                // The user's own same-named directory under the parent is preferred. A same-named
                // directory of any owner is reused before a new one is created.
                destDocumentDirectory = _documentDirectoryRepository.GetExists(parentDirectory.Id, f.Title, usarId) ??
                                        _documentDirectoryRepository.GetExists(parentDirectory.Id, f.Title);
                if (destDocumentDirectory == null)
                {
                    destDocumentDirectory = _directoryService.AddDirectory(new DocumentDirectoryDto
                    {
                        CustomerId = customerId,
                        Description = f.Title,
                        Name = f.Title,
                        OwnerId = usarId,
                        AuthorId = userExportData.User.Id,
                        ParentId = parentDirectory.Id,
                        Type = DirectoryType.None
                    });
                    if (!allParentIsFound)
                    {
                        // The random Hash is set only on directories created while a parent was
                        // unresolved.
                        destDocumentDirectory.Hash = Guid.NewGuid().ToString();
                    }

                    _directoryService.Save(destDocumentDirectory);
                }
                else if (allParentIsFound)
                {
                    // A directory found by name is moved under the resolved parent only while
                    // every parent so far was found.
                    if (destDocumentDirectory.ParentId != parentDirectory.Id)
                    {
                        _directoryService.ChangeParent(destDocumentDirectory, parentDirectory.Id);
                    }
                }

                // A link is recorded only for folders without a usable earlier link, so reruns do
                // not add a second link for the same source folder.
                documentOrDirectories.Add(new ExportedDocumentOrDirectory
                {
                    FromId = f.Id,
                    ToId = destDocumentDirectory.Id
                });
            }
            else if (allParentIsFound)
            {
                // An already linked target is likewise moved under the resolved parent when it
                // sits elsewhere.
                if (destDocumentDirectory.ParentId != parentDirectory.Id)
                {
                    _directoryService.ChangeParent(destDocumentDirectory, parentDirectory.Id);
                }
            }

            if (f.Folder == null)
            {
                f.Folder = destDocumentDirectory;
            }

            // Favorites point at the target directory id, not the source id.
            if (f.IsFavorite)
            {
                favorites.Add(destDocumentDirectory.Id);
            }

            _logger.LogError("Directory processed {UserEmail}; From {FromDirId} to {DestDirId}", user.Email, f.Id,
                destDocumentDirectory?.Id);
        }

        // Favorites of this level are added in one call.
        if (favorites.FastAny())
        {
            _userFavoriteRepository.Add(favorites.ToArray(), user.Id, EntityTypes.Folder);
        }

        // Links are saved before descending, so the next level and later runs can resolve these
        // folders through GetDestDocumentDirectory.
        _exportedDirectoryRepository.Save(documentOrDirectories);
        foreach (var f in folders)
        {
            if (f.Children.FastAny())
            {
                // Children are deduplicated by their own equality before the recursive call.
                SaveRecTree(userExportData, f.Children.Distinct().ToList(), dictionary, customerId, user, myDoc);
            }
        }
    }

    /// <summary>
    /// Resolves a source folder id to its target directory through the export link. A link whose
    /// target directory no longer exists is deleted and null is returned, so callers fall back to a
    /// name lookup or create the directory again. Example: a link from 42 to 900, with directory
    /// 900 gone, deletes the link for 42 and returns null.
    /// </summary>
    private DocumentDirectory? GetDestDocumentDirectory(long id)
    {
        DocumentDirectory? documentDirectory = null;
        var directory = _exportedDirectoryRepository.GetByFromId(id);
        if (directory != null)
        {
            documentDirectory = _documentDirectoryRepository.GetByIds(new List<long>
                { directory.ToId }).FirstOrDefault();
            if (documentDirectory == null)
            {
                _exportedDirectoryRepository.DeleteByFrom(id);
            }
        }

        return documentDirectory;
    }

    /// <summary>
    /// Runs the full import for one request: user, root directories, folders with their rights,
    /// then files. ExportFiles relies on FolderDictionary and on the Folder bindings that
    /// ExportFolders leaves behind, so the two calls must keep this order.
    /// </summary>
    public User ExportUser(CsExportUserRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var userExportData = request.User;

        var user = ExportUser(userExportData, request.customerId);
        // RootDictionary is filled here so FillRoot reuses it through its ??= instead of querying
        // again.
        var rootDictionary = _directoryService.GetRootDirectories(user, false);
        userExportData.RootDictionary = rootDictionary;
        userExportData.User = user;
        ExportFolders(request);

        ExportFiles(request);

        return user;
    }

    /// <summary>
    /// Turns a user's source favorites into local favorites, with duplicate source ids removed
    /// first. Entries fetched with 1 are resolved through folder links, and entries fetched with 2
    /// through document links. Ids without a link are dropped. userExportData.User must already be
    /// set, as ExportUser does.
    /// </summary>
    public void ExportFavorites(UserExportData userExportData)
    {
        ArgumentNullException.ThrowIfNull(userExportData);
        var folderIds = _communityServerRepository.GetFavorites(userExportData.ExternalId, 1).Distinct().ToList();
        var fileIds = _communityServerRepository.GetFavorites(userExportData.ExternalId, 2).Distinct().ToList();
        var documentIds = new List<long>();
        var directoryIds = new List<long>();
        foreach (var directoryId in folderIds)
        {
            var documentOrDirectory = _exportedDirectoryRepository.GetByFromId(directoryId);
            if (documentOrDirectory != null)
            {
                directoryIds.Add(documentOrDirectory.ToId);
            }
        }

        foreach (var documentId in fileIds)
        {
            var documentOrDirectory = _exportedDocumentRepository.GetByFromId(documentId);
            if (documentOrDirectory != null)
            {
                documentIds.Add(documentOrDirectory.ToId);
            }
        }

        if (directoryIds.FastAny())
        {
            _userFavoriteRepository.Add(directoryIds.ToArray(), userExportData.User.Id, EntityTypes.Folder);
        }

        if (documentIds.FastAny())
        {
            _userFavoriteRepository.Add(documentIds.ToArray(), userExportData.User.Id, EntityTypes.File);
        }
    }

    /// <summary>
    /// Finds the local user for the export data or creates one, and makes sure it has its root
    /// directories. Lookup tries the external id first, then email and phone when an email is
    /// present. A new user's password hash is taken from the data, else computed from the given
    /// password, else from a random GUID. For an existing user only its stored contact is saved
    /// again; the contact built here is used just for new users. Either way userExportData.User is
    /// set to the result.
    /// </summary>
    public User ExportUser(UserExportData userExportData, int customerId)
    {
        ArgumentNullException.ThrowIfNull(userExportData);

        var externalId = userExportData.ExternalId;
        var email = userExportData.Email;
        // Login falls back from Login to Email to Phone, while the contact's Login is always the
        // email.
        var login = userExportData.Login ?? userExportData.Email ?? userExportData.Phone;

        var contact = new Contact
        {
            Email = email,
            ExternalId = externalId,
            FirstName = userExportData.Firstname,
            Surname = userExportData.Lastname,
            Login = email,
            BirthDate = userExportData.BirthDate,
            Address = userExportData.Location,
            State = ContactState.Active
        };
        // Must run before serialization, since parsing also appends emails and phone numbers to
        // the contact, and Position is set on its result.
        var contactAdditional = ExportAdditionalContacts(userExportData.Contacts, contact);
        contactAdditional.Position = userExportData.Position;

        // Contact.Json carries the serialized ContactAdditional, social accounts included.
        contact.Json = JsonConvert.SerializeObject(contactAdditional);

        var user = _userRepository.GetExternalId(externalId);
        // Without an email the second lookup is skipped, so a user with no matching external id is
        // created anew even when a phone is given.
        if (user == null && !string.IsNullOrEmpty(userExportData.Email))
        {
            user = _userRepository.TryFound(null, userExportData.Email, userExportData.Phone).FirstOrDefault();
        }

        if (user == null)
        {
            var passwordHash = userExportData.PasswordHash;
            // The random GUID password applies when none was exported; with a given PasswordHash
            // neither value is used.
            var password = Guid.NewGuid().ToString();
            if (!string.IsNullOrEmpty(userExportData.Password))
            {
                password = userExportData.Password;
            }

            if (string.IsNullOrEmpty(passwordHash))
            {
                // The external id is passed along with the password to GetHash.
                passwordHash = _passwordService.GetHash(password, externalId);
            }

            user = new User
            {
                DateOfCreate = userExportData.CreatedOn ?? DateTime.UtcNow,
                Contact = contact,
                Email = userExportData.Email,
                Login = login,
                Name = contact.GetFullName(),
                Type = UserType.User,
                PasswordHash = passwordHash,
                CustomerId = customerId,
                Status = userExportData.Status,
                Gender = userExportData.Gender
            };
            // The user is saved first; CopyPattern and the external-id link then use it.
            _userService.SaveUsers(user);
            _directoryService.CopyPattern(user);
            // Records the external id, the new user id and the tenant through the
            // exported-document repository.
            _exportedDocumentRepository.Save(externalId, user.Id, userExportData.Tenant);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("user Exported {UserLogin}", user.Login);
            }
        }
        else
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Already exists {UserLogin}", user.Login);
            }

            _userService.Save(new List<Contact> { user.Contact });
        }

        // Checked for both branches, so an existing user lacking root directories also receives
        // the pattern.
        var directories = _directoryService.GetRootDirectories(user, false);
        if (directories.Count < 5)
        {
            _directoryService.CopyPattern(user);
        }

        userExportData.User = user;
        return user;
    }

    /// <summary>
    /// Parses contact pairs of the form type|value|type|value. Empty segments are dropped before
    /// pairing, and a trailing type without a value is ignored. Example: "phone|123|skype|bob|x"
    /// sets PhoneNumber to 123, adds a skype account named bob and ignores x. Unknown types are
    /// skipped. Any exception is logged, and the entries parsed so far are still returned.
    /// </summary>
    private ContactAdditional ExportAdditionalContacts(string? values, Contact contact)
    {
        var additions = new ContactAdditional
        {
            SocialNetworkAccounts = new List<SocialNetworkAccount>()
        };
        try
        {
            if (!string.IsNullOrWhiteSpace(values))
            {
                var contacts = values.Split("|", StringSplitOptions.RemoveEmptyEntries);
                var count = contacts.Length;
                // Stepping by two while i is below count - 1 keeps i + 1 in range when the count
                // is odd.
                for (var i = 0; i < count - 1; i += 2)
                {
                    var type = contacts[i];
                    var value = contacts[i + 1];

                    switch (type)
                    {
                        // Every mail entry is added to Emails, while AdditionalEmail keeps only
                        // the last one.
                        case "mail" or "gmail":
                            contact.Emails ??= new List<string>();
                            additions.AdditionalEmail = value;
                            contact.Emails.Add(value);
                            break;
                        case "phone":
                            // A later phone entry overwrites an earlier one.
                            contact.PhoneNumber = value;
                            break;
                        // Mobile numbers are appended, while AdditionalPhoneNumber keeps only the
                        // last.
                        case "mobphone":
                            contact.PhoneNumbers ??= new List<ContactPhoneEntity>();
                            additions.AdditionalPhoneNumber = value;
                            contact.PhoneNumbers.Add(new ContactPhoneEntity
                            {
                                PhoneType = ContactPhoneTypeEnum.MobilePhone,
                                PhoneNumber = value
                            });
                            break;
                        // Each listed messenger or social type is stored as a SocialNetworkAccount
                        // that keeps the raw type string.
                        case "telegram":
                            additions.SocialNetworkAccounts.Add(new SocialNetworkAccount
                                { Type = type, Name = value });
                            break;
                        case "jabber":
                            additions.SocialNetworkAccounts.Add(new SocialNetworkAccount
                                { Type = type, Name = value });
                            break;
                        case "aim":
                            additions.SocialNetworkAccounts.Add(new SocialNetworkAccount
                                { Type = type, Name = value });
                            break;
                        case "skype":
                            additions.SocialNetworkAccounts.Add(new SocialNetworkAccount
                                { Type = type, Name = value });
                            break;
                        case "msn":
                            additions.SocialNetworkAccounts.Add(new SocialNetworkAccount
                                { Type = type, Name = value });
                            break;
                        case "facebook":
                            additions.SocialNetworkAccounts.Add(new SocialNetworkAccount
                                { Type = type, Name = value });
                            break;
                        case "myspace":
                            additions.SocialNetworkAccounts.Add(new SocialNetworkAccount
                                { Type = type, Name = value });
                            break;
                        case "livejournal":
                            additions.SocialNetworkAccounts.Add(new SocialNetworkAccount
                                { Type = type, Name = value });
                            break;
                        case "twitter":
                            additions.SocialNetworkAccounts.Add(new SocialNetworkAccount
                                { Type = type, Name = value });
                            break;
                        case "blogger":
                            additions.SocialNetworkAccounts.Add(new SocialNetworkAccount
                                { Type = type, Name = value });
                            break;
                        case "yahoo":
                            additions.SocialNetworkAccounts.Add(new SocialNetworkAccount
                                { Type = type, Name = value });
                            break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Split contacts:{Values}", values);
        }

        return additions;
    }

    /// <summary>
    /// Attaches a mailbox to the user, using the first mail server of the user's customer whose
    /// Domains text occurs in the address. Only the user's first stored email record is considered.
    /// When none exists, one is created with the encrypted password. When one exists with a server
    /// Id of 0, it gets this server. Otherwise nothing changes, so the stored address and password
    /// are not updated.
    /// </summary>
    public void ExportUserMails(User user, ExportEmail mail)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(mail);
        var emailServer = _emailServerRepository.GetServer(user.CustomerId);
        var emailServer2 = emailServer.FirstOrDefault(x => mail.Address.Contains(x.Domains));
        // Without a matching server the mailbox is skipped and the customer's servers are logged.
        if (emailServer2 == null)
        {
            _logger.LogError("Not found email server for:{MailAddress}; servers:{Join}", mail.Address,
                string.Join(";", emailServer));
            return;
        }

        var userEmail = _emailRepository.GetByUserId(user.Id).FirstOrDefault();

        if (userEmail == null)
        {
            userEmail = new UserEmail()
            {
                Email = mail.Address,
                UserId = user.Id,
                Password = _cryptoStorageService.Encrypt(mail.Password),
                EmailServer = emailServer2
            };
            _emailRepository.Save(userEmail);
        }
        else if (userEmail.EmailServer?.Id == 0)
        {
            // Reached only when the record's EmailServer is set with Id 0; a null EmailServer
            // makes the check false, and the record is left as it is.
            userEmail.EmailServer = emailServer2;
            _emailRepository.Save(userEmail);
        }
    }

    /// <summary>
    /// Syncs the user's role memberships with the source. Each source entry is mapped to a local
    /// role by external id, and unmapped groups are ignored. A removed entry deletes an existing
    /// membership, and a live entry adds a missing one, so reruns add nothing twice. A user without
    /// a contact external id is logged and skipped. If user.Roles is null, every live entry is
    /// added.
    /// </summary>
    public void ExportUserRoles(User user)
    {
        if (string.IsNullOrWhiteSpace(user?.Contact?.ExternalId))
        {
            _logger.LogWarning("Can not export user roles {UserLogin}", user?.Login);
            return;
        }

        var exportedUserRoles = _communityServerRepository.GetUserRoles(user.Contact.ExternalId);
        foreach (var exportedUserRole in exportedUserRoles)
        {
            var foundRole = _roleRepository.GetByExternalId(exportedUserRole.GroupId);
            if (foundRole != null)
            {
                var role = user.Roles?.FirstOrDefault(x => x.Id == foundRole.Id);
                if (exportedUserRole.Removed && role != null)
                {
                    _roleRepository.DeleteUserRole(user.Id, (int)foundRole.Id);
                }

                if (role == null && !exportedUserRole.Removed)
                {
                    _roleRepository.AddUserRole(user.Id, (int)foundRole.Id);
                }
            }
        }
    }

    /// <summary>
    /// Imports every source role for the customer, creating only roles not yet present locally
    /// under that external id.
    /// </summary>
    public void ExportRoles(int customerId = 1)
    {
        var exportedRoles = _communityServerRepository.GetAllRoles();

        ExportRoles(exportedRoles, customerId);
    }

    /// <summary>
    /// Indexes local roles by ExternalId, leaving out roles without one, and source roles by Id,
    /// where a repeated Id keeps the last. The shared roles dictionary lets SaveRole reuse roles
    /// already created in this run, parents included.
    /// </summary>
    private void ExportRoles(List<ExportedRole> exportedRoles, int customerId)
    {
        var allRoles = _roleRepository.GetAll();
        var roles = new Dictionary<string, Role>(allRoles.Count);
        var dExportedRoles = new Dictionary<string, ExportedRole>(exportedRoles.Count);
        foreach (var role in allRoles)
        {
            if (!string.IsNullOrEmpty(role.ExternalId))
            {
                roles[role.ExternalId] = role;
            }
        }

        foreach (var exportedRole in exportedRoles)
        {
            dExportedRoles[exportedRole.Id] = exportedRole;
        }

        foreach (var exportedRole in exportedRoles)
        {
            SaveRole(dExportedRoles, customerId, exportedRole, roles);
        }
    }

    /// <summary>
    /// Returns the local role for a source role, creating it when no role carries its external id.
    /// If the role's parent is in the source set, the role is saved, its parent is saved
    /// recursively, and the role is saved again with ParentId set. Registering the new role before
    /// recursing stops a parent cycle: with A parent of B and B parent of A, saving B finds A
    /// already registered and returns it. A parent missing from the source set leaves the role
    /// without a parent.
    /// </summary>
    private Role SaveRole(Dictionary<string, ExportedRole> exportedRoles, int customerId,
        ExportedRole exportedRole, Dictionary<string, Role> roles)
    {
        if (roles.TryGetValue(exportedRole.Id, out var foundRole))
        {
            return foundRole;
        }

        var roleType = RoleType.Custom;
        // Admin and Visitor map to their role types. Everyone and all other roles get
        // RoleType.Custom.
        if (exportedRole == ExportedRoleConstants.Admin)
        {
            roleType = RoleType.Admin;
        }
        else if (exportedRole == ExportedRoleConstants.Everyone)
        {
            roleType = RoleType.Custom;
        }
        else if (exportedRole == ExportedRoleConstants.Visitor)
        {
            roleType = RoleType.Guest;
        }

        var role = new Role
        {
            CustomerId = customerId,
            ExternalId = exportedRole.Id,
            Name = exportedRole.Name,
            Type = roleType
        };
        roles[exportedRole.Id] = role;
        if (!string.IsNullOrEmpty(exportedRole.ParentId) &&
            exportedRole.ParentId != "00000000-0000-0000-0000-000000000000" &&
            exportedRoles.TryGetValue(exportedRole.ParentId, out var eRole))
        {
            _roleRepository.Save(role);
            var parentRole = SaveRole(exportedRoles, customerId, eRole, roles);
            role.ParentId = parentRole.Id;
        }

        _roleRepository.Save(role);

        return role;
    }

    /// <summary>
    /// Builds FolderDictionary, where ToDictionary throws on a repeated folder Id. It then imports
    /// the folder tree and copies source rights onto every folder in the request, unless OnlyFiles
    /// is set.
    /// </summary>
    private void ExportFolders(CsExportUserRequest request)
    {
        request.FolderDictionary = request.Folders.ToDictionary(x => x.Id);

        var userExportData = request.User;
        var user = ExportInternalFolder(userExportData, request.FolderDictionary, request.customerId);

        // OnlyFiles stops after the tree, so folder rights are not copied.
        if (request.OnlyFiles)
        {
            return;
        }

        var fileRights = _communityServerRepository.GetFileRights(userExportData.ExternalId, 1);
        foreach (var exportedUserRole in _communityServerRepository.GetUserRoles(userExportData.ExternalId))
        {
            fileRights.AddRange(_communityServerRepository.GetFileRights(exportedUserRole.GroupId, 1));
        }

        var folderIds = fileRights.Select(x => x.EntityId).Distinct().ToList();
        foreach (var folderExportedData in _communityServerRepository.GetFolderByIds(folderIds)
                     .Select(FolderExportData.MapFolder).ToList())
        {
        }

        // Each folder needs its Folder bound by the tree export; unbound ones are logged and
        // skipped inside ExportFolderRights.
        foreach (var folder in request.FolderDictionary.Values)
        {
            ExportFolderRights(userExportData, folder);
        }
    }

    /// <summary>
    /// Links folders to their parents, then binds each top-level folder to the user's local root
    /// directory of the matching type. A top-level folder with an unmapped type stays unbound, so
    /// its children fall back to links or MyDocument in SaveRecTree. When the user lacks the root
    /// of a mapped type, CopyPattern runs and the roots are reloaded by type. ToDictionary throws
    /// if two roots share a type, and the indexer throws if the type is still missing.
    /// </summary>
    private void FillRoot(Dictionary<long, FolderExportData> folders, UserExportData user)
    {
        foreach (var item in folders.Values)
        {
            if (folders.ContainsKey(item.ParentId))
            {
                folders[item.ParentId].AddChild(item);
            }
        }

        foreach (var f in folders.Values.Where(x => x.ParentId == 0).ToList())
        {
            if (f.ParentId == 0)
            {
                // Loaded at most once; later folders reuse the stored roots.
                user.RootDictionary ??= _directoryService.GetRootDirectories(user.User, false);
                var localFolders = user.RootDictionary;
                var dType = MapDirectoryType(f, localFolders);

                // The -1 value from MapDirectoryType marks a folder type with no local root.
                if (dType == (DirectoryType)(-1))
                {
                    continue;
                }

                if (!localFolders.ContainsKey(dType))
                {
                    _directoryService.CopyPattern(user.User);
                    user.RootDictionary = _documentDirectoryRepository.GetDirectories(
                        new GetDocumentDirectory { User = user.User, IsRecursive = false }).ToDictionary(
                        x => x.Type, x => x);
                    localFolders = user.RootDictionary;
                }

                f.Folder = localFolders[dType];
            }
            else
            {
                var existsRoot = _exportedDirectoryRepository.GetByFromId(f.Id);
                if (existsRoot != null)
                {
                    var documentDirectory = _documentDirectoryRepository
                        .GetByIds(new List<long> { existsRoot.ToId })
                        .FirstOrDefault();
                    if (documentDirectory == null)
                    {
                        _exportedDirectoryRepository.DeleteByFrom(f.Id);
                    }

                    f.Folder = documentDirectory;
                }
            }
        }
    }

    /// <summary>
    /// Maps a source folder type to a local root type: 5 gives MyDocument, 6 SharedAccess, 10
    /// Favorites, 11 Public, 1 Common and 3 Trash. Any other value returns (DirectoryType)(-1).
    /// Type 10 also binds the folder to the Favorites root directly, which throws
    /// KeyNotFoundException when that root is missing.
    /// </summary>
    private static DirectoryType MapDirectoryType(FolderExportData f, Dictionary<DirectoryType, DocumentDirectory> localFolders)
    {
        var dType = (DirectoryType)(-1);
        switch (f.FolderType)
        {
            case 5:
                dType = DirectoryType.MyDocument;
                break;
            case 6:
                dType = DirectoryType.SharedAccess;
                break;
            case 10:
                dType = DirectoryType.Favorites;
                f.Folder = localFolders[DirectoryType.Favorites];
                break;
            case 11:
                dType = DirectoryType.Public;
                break;
            case 1:
                dType = DirectoryType.Common;
                break;
            case 3:
                dType = DirectoryType.Trash;
                break;
        }

        return dType;
    }

    private void SaveDirectory(UserExportData user, int customerId, DocumentDirectory? parentDirectory,
        FolderExportData f,
        List<ExportedDocumentOrDirectory> links)
    {
        if (parentDirectory == null)
        {
            return;
        }

        try
        {
            var v = _documentDirectoryRepository.GetExists(parentDirectory.Id, f.Title);
            if (v == null)
            {
                v = _directoryService.AddDirectory(new DocumentDirectoryDto
                {
                    CustomerId = customerId,
                    Description = f.Title,
                    Name = f.Title,
                    OwnerId = user.User.Id,
                    ParentId = parentDirectory.Id,
                    Type = DirectoryType.None
                });
            }
            else if (v.ParentId != parentDirectory.Id)
            {
                if (v.OwnerId != parentDirectory.OwnerId)
                {
                    _userAccessRightsRepository.Save(new List<UserAccessRight>
                    {
                        new()
                        {
                            EntityId = v.Id,
                            EntityType = (int)EntityTypes.Folder,
                            OwnerId = user.User.Id,
                            PrincipalId = user.User.Id,
                            Type = AccessType.Full
                        }
                    });
                }

                _directoryService.ChangeParent(v, parentDirectory.Id);
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Changed parent To:{ParentDirectoryId}; FromId:{FId}=>ToId:{NewFolderId}",
                        parentDirectory.Id, f.Id, v.Id);
                }
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("UserEmail:{UserEmail};Folder exported: FromId:{FId}=>ToId:{NewFolderId}",
                    user.Email, f.Id, v.Id);
            }

            f.Folder = v;
            if (_exportedDirectoryRepository.GetByFromId(f.Id) == null)
            {
                links.Add(new ExportedDocumentOrDirectory
                {
                    FromId = f.Id,
                    ToId = f.Folder.Id
                });
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "{ParentDirectoryId}; {FTitle}", parentDirectory.Id, f.Title);
        }
    }

    private void GetAllChildren(List<FolderExportData> folders, List<FolderExportData> folderExportDatas)
    {
        foreach (var child in folderExportDatas)
        {
            var children = _communityServerRepository.GetChildrenFolders(child.Id).Select(FolderExportData.MapFolder)
                .ToList();
            if (children.FastAny())
            {
                folders.AddRange(children);
                GetAllChildren(folders, children);
            }
        }
    }

    /// <summary>
    /// Copies the source rights of one folder onto its target. Subjects are resolved as a role
    /// first and a user second. A user who is the exported user is skipped. MyDocument targets get
    /// no direct entry. None and Common targets also pass role rights to their None entries
    /// in the hierarchy. None targets pass user rights to every entry in the hierarchy.
    /// </summary>
    public void ExportFolderRights(UserExportData user, FolderExportData folderExportData)
    {
        // A null folder returns silently, before the user is checked.
        if (folderExportData == null)
        {
            return;
        }

        ArgumentNullException.ThrowIfNull(user);
        var directoryFolder = folderExportData.Folder;
        // Folder is bound only by the folder tree export, so this method must run after it.
        if (directoryFolder == null)
        {
            _logger.LogWarning("Folder not found {Title}; user:{UserExternalId}", folderExportData.Title,
                user.ExternalId);
            return;
        }

        // Source rights of this folder, fetched by its source id.
        var fileRights = _communityServerRepository.GetFileRights(folderExportData.Id, 1);

        var id = directoryFolder.Id;
        // The dictionaries are keyed by directory and principal, such as "900_7", so each pair
        // holds one right across all subjects of this folder.
        var ids = _directoryService.GetHierarchy(id);

        var userAccessRights = new Dictionary<string, UserAccessRight>(fileRights.Count);
        var roleAccessRights = new Dictionary<string, RoleAccessRight>(fileRights.Count);
        foreach (var exportedFileRight in fileRights)
        {
            // Both lookups run for every subject; a role match wins over a user match.
            var role = _roleRepository.GetByExternalId(exportedFileRight.Subject);
            var userRight = _userRepository.GetExternalId(exportedFileRight.Subject);
            if (role != null)
            {
                role = GetCommonRole(exportedFileRight, role);
                var accessType = GetAccessType(exportedFileRight.Security);
                if (directoryFolder.Type != DirectoryType.MyDocument)
                {
                    AddRoleForDir(user, id, role, roleAccessRights, accessType);
                }

                if (directoryFolder.Type is DirectoryType.None or DirectoryType.Common)
                {
                    foreach (var directory in ids)
                    {
                        if (directory.Type == DirectoryType.None)
                        {
                            // The flag marks these directories for MarkAsHasRights at the end.
                            directory.HasRights = true;
                            AddRoleForDir(user, directory.Id, role, roleAccessRights, accessType);
                        }
                    }
                }
            }
            else if (userRight != null && user.User.Id != userRight.Id)
            {
                // The same share translation applies to user subjects.
                var accessType = GetAccessType(exportedFileRight.Security);
                if (directoryFolder.Type != DirectoryType.MyDocument)
                {
                    AddUserToDir(user, id, userRight, userAccessRights, accessType);
                }

                if (directoryFolder.Type == DirectoryType.None)
                {
                    foreach (var directory in ids)
                    {
                        directory.HasRights = true;
                        AddUserToDir(user, directory.Id, userRight, userAccessRights, accessType);
                    }
                }
            }
        }

        // Rights are saved in one batch per kind, after all subjects are processed.
        if (roleAccessRights.FastAny())
        {
            _roleAccessRightsRepository.Save(roleAccessRights.Values.ToList());
        }

        if (userAccessRights.FastAny())
        {
            _userAccessRightsRepository.Save(userAccessRights.Values.ToList());
        }

        // The target is marked when its in-memory flag is set or it already has stored rights.
        // Hierarchy entries flagged above are added, and the whole list is marked in one call.
        var idsHasRights = new List<long>();
        if (directoryFolder.HasRights)
        {
            idsHasRights.Add(directoryFolder.Id);
            directoryFolder.HasRights = true;
        }
        else if (_accessRightsService.GetRights(directoryFolder.Id, EntityTypes.Folder).FastAny())
        {
            idsHasRights.Add(directoryFolder.Id);
        }

        var hasRightsIds = ids.Where(x => x.HasRights).Select(x => x.Id).ToList();

        idsHasRights.AddRange(hasRightsIds);
        if (idsHasRights.FastAny())
        {
            _documentDirectoryRepository.MarkAsHasRights(idsHasRights);
        }
    }

    /// <summary>
    /// Queues a user right for a directory unless one for the same directory and user is already
    /// queued, so the first access type seen wins. Example: Read and then Full for directory 900
    /// and user 7 keeps Read.
    /// </summary>
    private static void AddUserToDir(UserExportData user, long directoryId, User userRight,
        Dictionary<string, UserAccessRight> userRights,
        AccessType accessType)
    {
        var key = $"{directoryId}_{userRight.Id}";
        if (!userRights.ContainsKey(key))
        {
            userRights[key] = new UserAccessRight
            {
                EntityId = directoryId,
                EntityType = (int)EntityTypes.Folder,
                Type = accessType,
                OwnerId = user.User.Id,
                PrincipalId = userRight.Id
            };
        }
    }

    /// <summary>
    /// Queues a role right for a directory. A later right for the same directory and role replaces
    /// the access type, so the last one wins. Example: Read and then Full for directory 900 and
    /// role 7 ends as Full.
    /// </summary>
    private static void AddRoleForDir(UserExportData user, long directoryId, Role role,
        Dictionary<string, RoleAccessRight> roleAccessRights, AccessType accessType)
    {
        var key = $"{directoryId}_{role.Id}";
        if (!roleAccessRights.TryGetValue(key, out var roleAccessRight))
        {
            roleAccessRights[key] = new RoleAccessRight
            {
                EntityId = directoryId,
                EntityType = (int)EntityTypes.Folder,
                Type = accessType,
                OwnerId = user.User.Id,
                PrincipalId = role.Id
            };
        }
        else
        {
            roleAccessRight.Type = accessType;
        }
    }

    /// <summary>
    /// For the Everyone and Visitor subjects, replaces the imported role with the customer's first
    /// role of type All or Guest. The given role is kept when it has no CustomerId or the customer
    /// has no such role.
    /// </summary>
    private Role GetCommonRole(ExportedFileRight exportedFileRight, Role role)
    {
        if (exportedFileRight.Subject == ExportedRoleConstants.Everyone.Id)
        {
            if (role.CustomerId != null)
            {
                var roledb = _roleService.GetByCustomerId(role.CustomerId.Value, RoleType.All)
                    .FirstOrDefault();
                if (roledb != null)
                {
                    role = roledb;
                }
            }
        }

        if (exportedFileRight.Subject == ExportedRoleConstants.Visitor.Id)
        {
            if (role.CustomerId != null)
            {
                var roledb = _roleService.GetByCustomerId(role.CustomerId.Value, RoleType.Guest)
                    .FirstOrDefault();
                if (roledb != null)
                {
                    role = roledb;
                }
            }
        }

        return role;
    }

    /// <summary>
    /// Copies a file's source rights onto its document. When any source rights exist, all role and
    /// user rights already on the document are deleted first, so a rerun replaces them. A right is
    /// skipped when the document's folder already holds the same principal with the same access
    /// type. Role rights are collected per document and role, the last one winning, and saved in
    /// one batch. User rights are saved one at a time. A failure for one subject is logged and the
    /// rest continue.
    /// </summary>
    public void ExportFileRights(UserExportData user, FileExportData fileExportData, DocumentInfo doc)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(fileExportData);
        // Fetched with 2 for the source file id.
        var rights = _communityServerRepository.GetFileRights(fileExportData.Id, 2);
        if (rights.FastAny())
        {
            _roleAccessRightsRepository.Delete(EntityTypes.Document, new[] { doc.Id });
            _userAccessRightsRepository.Delete(EntityTypes.Document, new[] { doc.Id });
        }

        var roleAccessRights = new Dictionary<string, RoleAccessRight>(rights.Count);
        foreach (var exportedFileRight in rights)
        {
            var role = _roleRepository.GetByExternalId(exportedFileRight.Subject);
            var userRight = _userRepository.GetExternalId(exportedFileRight.Subject);
            try
            {
                if (role != null)
                {
                    // Folder role rights are read for each role subject, so a right the folder
                    // already grants is not repeated on the document.
                    var existsRoles = _roleAccessRightsRepository.GetByEntityId(EntityTypes.Folder, doc.DirectoryId);
                    role = GetCommonRole(exportedFileRight, role);

                    var fileShare = exportedFileRight.Security;
                    var accessType = GetAccessType(fileShare);

                    if (existsRoles.Any(x => x.PrincipalId == role.Id && x.Type == accessType))
                    {
                        continue;
                    }

                    var roleAccessRight = new RoleAccessRight
                    {
                        EntityId = doc.Id,
                        EntityType = (int)EntityTypes.Document,
                        Type = accessType,
                        OwnerId = user.User.Id,
                        PrincipalId = role.Id
                    };

                    var key = $"{doc.Id}_{role.Id}";
                    roleAccessRights[key] = roleAccessRight;
                }
                else if (userRight != null && user.User.Id != userRight.Id)
                {
                    // The exported user's own entry never reaches here; other users are checked
                    // against the folder's user rights.
                    var fileShare = exportedFileRight.Security;
                    var accessType = GetAccessType(fileShare);
                    var existsRoles = _userAccessRightsRepository.Get(EntityTypes.Folder, doc.DirectoryId);
                    if (existsRoles.Any(x => x.PrincipalId == userRight.Id && x.Type == accessType))
                    {
                        continue;
                    }

                    var userAccessRight = new UserAccessRight
                    {
                        EntityId = doc.Id,
                        EntityType = (int)EntityTypes.Document,
                        Type = accessType,
                        OwnerId = user.User.Id,
                        PrincipalId = userRight.Id
                    };


                    _userAccessRightsRepository.Save(new List<UserAccessRight> { userAccessRight });
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{EMessage}", exception.Message);
            }
        }

        // Role rights are saved after the loop; a failure here is logged and not rethrown.
        try
        {
            if (roleAccessRights.FastAny())
            {
                _roleAccessRightsRepository.Save(roleAccessRights.Values.ToList());
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "{EMessage}", exception.Message);
        }
    }

    private static bool CanExportRole(Role role, ExportedFileRight exportedFileRight)
    {
        return role.Type != RoleType.All;
    }

    /// <summary>
    /// Translates a source share level to an access type: Restrict gives Full, Read gives Read,
    /// ReviewVersion gives Write and Deny gives Deny. ReadWrite and any unlisted value give None.
    /// </summary>
    private static AccessType GetAccessType(FileShare fileShare)
    {
        var accessType = AccessType.None;
        switch (fileShare)
        {
            case FileShare.ReadWrite:
                accessType = AccessType.None;
                break;
            case FileShare.Restrict:
                accessType = AccessType.Full;
                break;
            case FileShare.Read:
                accessType = AccessType.Read;
                break;
            case FileShare.ReviewVersion:
                accessType = AccessType.Write;
                break;
            case FileShare.Deny:
                accessType = AccessType.Deny;
                break;
        }

        return accessType;
    }

    /// <summary>
    /// Imports file versions grouped by source file id. Versions are handled in ascending Version
    /// order and all take the title of the highest version, so they land under one document name.
    /// item keeps the latest document produced, or else the document linked from an earlier run.
    /// After the group, one link from the source id to item is saved. Unless OnlyFiles is set,
    /// favorites and rights are copied per version. A failing group is logged and the next group
    /// continues.
    /// </summary>
    private void ExportFiles(CsExportUserRequest request)
    {
        var userExportData = request.User;
        // Versions whose Length exceeds this size are logged and skipped.
        const long size = 4294967296L;
        var favorites = new List<long>();
        foreach (var groups in request.Files.GroupBy(x => x.Id))
        {
            try
            {
                var key = groups.Key;
                DocumentInfo? item = null;
                var files = groups.OrderBy(x => x.Version).ToList();
                // A null or empty newest title leaves each version's own title in place.
                var lastTitle = files.LastOrDefault()?.Title;
                foreach (var fileExportData in files)
                {
                    if (!string.IsNullOrEmpty(lastTitle))
                    {
                        fileExportData.Title = lastTitle;
                    }

                    if (fileExportData.Length > size)
                    {
                        _logger.LogWarning(
                            "File size to large {Length}. ID:{Id} file:{Title}, {RequestFilePath}",
                            fileExportData.Length,
                            fileExportData.Id, fileExportData.Title, request.FilePath);
                        continue;
                    }

                    _logger.LogInformation(
                        "Try to export from FileId: {Id} fileTitle:{Title}, {RequestFilePath};FolderId:{FolderId}",
                        fileExportData.Id, fileExportData.Title, request.FilePath, fileExportData.FolderId);
                    // FolderDictionary is set by ExportFolders, so this method must run after it.
                    // Folders in the request use their bound target, or else their link.
                    if (request.FolderDictionary.ContainsKey(fileExportData.FolderId))
                    {
                        var folderData = request.FolderDictionary[fileExportData.FolderId];
                        var documentDirectory = folderData.Folder;
                        documentDirectory ??= GetDestDocumentDirectory(folderData.Id);

                        if (documentDirectory != null)
                        {
                            // A failing version is logged here and the loop moves to the next
                            // version.
                            try
                            {
                                var documentInfo = SaveFiles(userExportData, fileExportData, documentDirectory,
                                    request.FilePath);
                                if (documentInfo != null)
                                {
                                    item = documentInfo;
                                }
                            }
                            catch (Exception exception)
                            {
                                _logger.LogError(exception,
                                    "Email:{UserEmail};ExternalId:{UserExternalId};fileId:{Id};{EMessage}",
                                    userExportData.Email, userExportData.ExternalId, fileExportData.Id,
                                    exception.Message);
                            }
                        }
                    }
                    else
                    {
                        // A folder outside this request is reached only through an earlier export
                        // link. With no link, or a vanished directory, the version is not saved.
                        var existsDir = _exportedDirectoryRepository.GetByFromId(fileExportData.FolderId);
                        if (existsDir != null)
                        {
                            var documentDirectory = _documentDirectoryRepository
                                .GetByIds(new List<long> { existsDir.ToId }).FirstOrDefault();
                            if (documentDirectory != null)
                            {
                                var documentInfo = SaveFiles(userExportData, fileExportData, documentDirectory,
                                    request.FilePath);
                                if (documentInfo != null)
                                {
                                    item = documentInfo;
                                }
                            }
                        }
                    }

                    // SaveFiles returns null when the document was already exported and its file
                    // is in place, so the earlier link supplies the document.
                    if (item == null)
                    {
                        var d = _exportedDocumentRepository.GetByFromId(fileExportData.Id);
                        if (d != null)
                        {
                            item = _documentService.GetDocuments(new List<long> { d.ToId }).FirstOrDefault();
                        }
                    }

                    if (!request.OnlyFiles)
                    {
                        if (fileExportData.IsFavorite && item != null)
                        {
                            favorites.Add(item.Id);
                        }

                        if (item != null)
                        {
                            ExportFileRights(userExportData, fileExportData, item);
                        }
                    }
                }

                // The link is saved only when some version produced or found a document.
                if (item != null)
                {
                    _exportedDocumentRepository.Save(new List<ExportedDocumentOrDirectory>
                    {
                        new()
                        {
                            FromId = key,
                            ToId = item.Id
                        }
                    });
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{GroupsKey}, {RequestFilePath}", groups.Key, request.FilePath);
            }
        }

        // Favorites are deduplicated and added once for all groups.
        if (favorites.FastAny())
        {
            _userFavoriteRepository.Add(favorites.Distinct().ToArray(), userExportData.User.Id, EntityTypes.File);
        }
    }

    /// <summary>
    /// Stores one file version from disk as a document in the target directory and returns it.
    /// Returns null when the version was already exported and its file still exists, or when the
    /// version file is missing on disk. An existing document, taken from the link or found by title
    /// in the directory, gets the new content through SaveExists. Otherwise the file is stored and
    /// a new document record is created.
    /// </summary>
    private DocumentInfo? SaveFiles(UserExportData user, FileExportData fileExportData,
        DocumentDirectory documentDirectory,
        string filePath)
    {
        var exported = GetDocumentInfo(fileExportData);
        if (exported != null)
        {
            if (_fileService.IsExists(exported.FileId))
            {
                return null;
            }
        }

        // Files are bucketed by thousands with integer division. Id 1234 gives (1 + 1) * 1000, so
        // folder_2000; Id 999 gives folder_1000 and Id 1000 gives folder_2000.
        var dir = (1 + fileExportData.Id / 1000) * 1000;
        var dirName = Path.Combine(filePath, $"folder_{dir}", $"file_{fileExportData.Id}");
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Combined path:{Dir} file:{Id}", dirName, fileExportData.Id);
        }

        var title = fileExportData.Title;
        // The extension is the text after the last dot. A title without a dot uses the whole
        // title, so "readme" reads content.readme.
        var types = title.Split('.');
        var fileType = types.LastOrDefault();
        var newFile = $"content.{fileType}";
        // Example: version 3 of "a.pdf" with Id 1234 reads
        // FilePath/folder_2000/file_1234/v3/content.pdf.
        var fileName = Path.Combine(dirName, $"v{fileExportData.Version}", newFile);
        if (File.Exists(fileName))
        {
            var access = FileAccessModifier.Private;
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("File found {FileName}", fileName);
            }

            // A linked document reaching this point has lost its file and is refilled. Without a
            // link, a document with the same title in the directory is reused.
            var id = exported?.Id ?? _documentRepository.GetIdByName(documentDirectory.Id, title);
            var mimeType = title.GetMimeType();
            // The stream is disposed when this block ends, so the save calls must read it before
            // returning.
            using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                var fileOwner = user.User;
                // The source UserId, when present, overrides the exported user as owner.
                var ownerId = fileExportData.UserId ?? fileOwner.Id;
                var item = new FileEntity
                {
                    AccessModifier = (int)access,
                    Description = fileExportData.Comment,
                    DirectoryId = documentDirectory.Id,
                    Name = title,
                    OwnerId = ownerId,
                    Status = FileStatus.Stored,
                    MimeType = mimeType,
                    Size = fileStream.Length
                };

                if (id != null)
                {
                    exported = _documentRepository.GetShort(new List<long> { id.Value })
                        .FirstOrDefault();
                    if (exported != null)
                    {
                        // The Hash is cleared before the content is replaced.
                        exported.Hash = null;
                        _documentService.SaveExists(new FileResult
                        {
                            File = new FileDataModel
                            {
                                AccessModifier = access,
                                Description = fileExportData.Comment,
                                Name = title,
                                OwnerId = ownerId,
                                Status = FileStatus.Stored,
                                MimeType = mimeType,
                                Size = fileStream.Length
                            },
                            Stream = fileStream
                        }, null, null, exported);
                    }

                    // Returns exported even when GetShort finds nothing, in which case the result
                    // is null.
                    return exported;
                }

                // The file entity is stored without a local storage copy; the document built next
                // refers to item.Id.
                _fileService.Save(new SaveFileServiceRequest
                {
                    SkipSaveLocalStorage = true,
                    Item = item,
                    Stream = fileStream
                });

                var documentInfo = new DocumentInfo
                {
                    Description = fileExportData.Comment,
                    DirectoryId = documentDirectory.Id,
                    FileId = item.Id,
                    MimeType = item.MimeType,
                    OwnerId = ownerId,
                    Size = fileStream.Length,
                    Name = item.Name
                };

                var saveDocumentInfoRequest = new SaveDocumentInfoRequest
                {
                    User = fileOwner,
                    Directory = documentDirectory.Map(fileOwner),
                    Documents = new List<DocumentInfo> { documentInfo }
                };
                // The first document returned by the save is the result.
                return _documentService.Save(saveDocumentInfoRequest).FirstOrDefault();
            }
        }

        _logger.LogWarning("File not found {FileName}", fileName);

        return null;
    }

    /// <summary>
    /// Resolves a source file id to the document created by an earlier run. A link whose document
    /// no longer exists is deleted and null is returned, so the file is imported again.
    /// </summary>
    private DocumentInfo? GetDocumentInfo(FileExportData fileExportData)
    {
        DocumentInfo? exported = null;
        var documentOrDirectory = _exportedDocumentRepository.GetByFromId(fileExportData.Id);
        if (documentOrDirectory != null)
        {
            exported = _documentService.GetDocuments(new List<long> { documentOrDirectory.ToId })
                .FirstOrDefault();
            if (exported == null)
            {
                _exportedDocumentRepository.DeleteByFromId(documentOrDirectory.FromId);
            }
            else if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("File already exported from:{AlreadyExportedFromId} to:{AlreadyExportedToId}",
                    documentOrDirectory.FromId, documentOrDirectory.ToId);
            }
        }

        return exported;
    }
}
