/*
 * Handles deleting documents and directories, emptying a directory, restoring into trash-aware
 * targets, and looking up documents with rights checks. ClearDirectory pages through a directory's
 * documents and passes each batch to DeleteDocument, then removes child directories through the
 * DeleteDirectory overload that takes an id. DeleteDocument either moves each document (into the
 * user's trash, or from the trash into the protocol folder) or deletes it outright, then records
 * user actions and queues size recalculation messages. DeleteDirectory either reparents a
 * directory under a trash directory or tears down its whole subtree through DeleteDirWithDocs and
 * DeleteDirLinked. Rights are checked per item, and items the user cannot change are skipped
 * rather than failing the batch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Favorites;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Services.Impl.Documents;

partial class DocumentService
{
    /// <summary>
    /// Chooses where a restored item goes. The requested directory is replaced by the user's Basket
    /// directory when it is the trash itself, a descendant of the trash, or a directory the user
    /// cannot write to and whose customer the user does not administer.
    /// </summary>
    private long ChangeRestoreDirectory(long toDirectoryId, User user )
    {
        DocumentDirectory trashDocumentDirectory = _directoryService.GetTrashDocumentDirectory( user );
        if( trashDocumentDirectory.Id == toDirectoryId || _directoryService.IsChild( trashDocumentDirectory.Id, toDirectoryId )
             ||
            ( !_directoryService.HasRightsToDirectory( toDirectoryId, user, AccessType.Write )
              && !IsAdmin( user, trashDocumentDirectory.CustomerId ) ) ) {
            toDirectoryId = _directoryService.GetDirectory( DirectoryType.Basket, user ).Id;
        }

        return toDirectoryId;
    }

    /// <summary>
    /// Очищает каталог
    /// </summary>
    /// <param name="id">ИД каталога</param>
    /// <param name="user"></param>
    public void ClearDirectory( long? id, User user )
    {
        // A null id does nothing, and an id that matches no directory leaves the outer loop empty.
        if( id == null ) {
            return;
        }

        foreach( DocumentDirectory directory in _documentDirectoryRepository.Get( ids: new List<long> { id.Value } ) ) {
            if( _logger.IsEnabled( LogLevel.Information ) )
            {
                _logger.LogInformation( "Clear directoryId: {DirectoryId}", directory.Id );
            }
            // Documents are fetched in pages of 100, always with the same options, because the
            // deleted batch no longer matches the query.
            GetDocument opt = new()
            {
                DirectoryId = directory.Id,
                Size = 100,
            };

            List<DocumentInfo> list = _documentRepository.Get( opt );
            while( list.Count > 0 ) {
                long[] idsDocs = list.Select( x => x.Id ).ToArray();
                if( _logger.IsEnabled( LogLevel.Information ) )
                {
                    _logger.LogInformation( "Delete documents in directory {DirectoryId}; {Join}", directory.Id,
                        string.Join( ",", idsDocs ) );
                }
                DeleteDocument( idsDocs, user );

                // A full page means more documents may remain, so the same query is run again; a
                // shorter page is the last one. With 250 documents the pages are 100, 100 and 50,
                // and the loop stops once 50 is not equal to 100.
                if( opt.Size == list.Count ) {
                    list = _documentRepository.Get( opt );
                }
                else {
                    list.Clear();
                }
            }

            // Only direct children are read here, and those with a PatternId are kept. The rest
            // are deleted with moveToTrash set to false.
            foreach( DocumentDirectory dir in _documentDirectoryRepository.Get( new GetDocumentDirectory()
            {
                OnlyChildren = true,
                User = user,
                Ids = new[] { directory.Id }
            } ) ) {
                if( dir.PatternId == null ) {
                    DeleteDirectory( dir.Id, user, false );
                }
            }
        }
    }

    public List<DocumentInfo> GetDocuments( List<long> ids )
    {
        return _documentRepository.GetShort( ids: ids );
    }

    /// <summary>
    /// Despite its name, this checks rights to a document. It returns the document if the user owns
    /// it, has the requested rights on its directory, or has explicit rights on the document
    /// itself, checked in that order. Otherwise it throws AccessDenied, and it throws NotFound when
    /// the id is unknown.
    /// </summary>
    public DocumentInfo CheckRightsToDirectory( long documentId, User user, AccessType accessType )
    {
        ArgumentNullException.ThrowIfNull( user, "user" );
        // When ShouldBypassRightsCache is true for this access type, the user is reloaded from the
        // repository, falling back to the passed user if that lookup returns null.
        if( ShouldBypassRightsCache( accessType ) ) {
            user = _userRepository.Get( user.Id ) ?? user;
        }

        List<long> ids = [ documentId ];
        DocumentInfo? result = GetDocuments( ids: ids ).FirstOrDefault();
        if( result == null ) {
            throw new ApiException( ApiStatusCode.NotFound, $"Document {documentId} not found" );
        }

        if( result.OwnerId == user.Id ) {
            return result;
        }

        if( _directoryService.HasRightsToDirectory( result.DirectoryId, user, accessType ) ) {
            return result;
        }

        if( _accessRightsService.HasRights( new()
            {
                Ids = ids, User = user, EntityType = EntityTypes.Document, Type = accessType,
                DoNotUserCache = ShouldBypassRightsCache( accessType ),
            } ).FastAny() ) {
            return result;
        }

        throw new ApiException( ApiStatusCode.AccessDenied,
            $"User does not has rights to document {documentId}, {accessType}" );
    }
    
    /// <summary>
    /// Any exception from the directory rights check, including a missing directory, is turned into
    /// AccessDeniedException, so callers cannot tell "not found" from "no access".
    /// </summary>
    public long? GetIdByName( long directoryId, string name, User user )
    {
        ArgumentNullException.ThrowIfNull( user, "user" );
        DocumentDirectory? directory = null;
        try {
            directory = _directoryService.CheckRightsToDirectory( directoryId, user, AccessType.Read );
        }
        catch( Exception ) {
            throw new AccessDeniedException( $"user {user.Id} does not have access right to directory {directoryId}" );
        }

        if( directory == null ) {
            throw new AccessDeniedException( $"user {user.Id} does not have access right to directory {directoryId}" );
        }
        
        // For these special directory types the name is matched through the directory tree search
        // with Like. The result is the first document of the first returned node, or null if there
        // is none. All other directories use the repository's name lookup.
        switch (directory.Type)
        {
            case DirectoryType.DirectProjectProtocols:
            case DirectoryType.DeteledByUsers:
            case DirectoryType.DefaultRoot:
            case DirectoryType.Specialties:
            case DirectoryType.InpassDigitalSignatureSpecifications:
                var anotherSearch = _directoryService.GetDirectoryTree(new()
                {
                    Like = name,
                    Id = directoryId,
                }).FirstOrDefault()?
                                 .Documents?.FirstOrDefault();
                return anotherSearch?.Id;
            default:
                return _documentRepository.GetIdByName( directoryId, name );

        }

    }

    /// <summary>
    /// Получает истории просмотров
    /// </summary>
    public List<DocumentInfo> GetUserReads( long userId, IEnumerable<long> ids )
    {
        return _documentRepository.GetUserReads( userId, ids );
    }

    /// <summary>
    /// Удаляет папку
    /// </summary>
    private bool DeleteDirectory( DocumentDirectory directory, User user, DocumentDirectory directoryTrash, bool moveToTrash )
    {
        // The parent is loaded both for the delete-rights check and for the parent name written
        // into the user action.
        DocumentDirectory? parentDirectory = null;
        if( directory.ParentId.HasValue ) {
            parentDirectory = _documentDirectoryRepository.Get( [ directory.ParentId.Value ] ).FirstOrDefault();
        }

        // Without delete rights nothing is changed. The error is logged and false is returned.
        if( !_directoryService.HasRightsToDirectory( directory, user, AccessType.Delete, parentDirectory ) ) {
            _logger.LogError( "User {UserId} doesn't have rights to directory {DirectoryId}", user.Id, directory.Id );
            return false;
        }

        // Captured before the move below overwrites ParentId. It is used for the additional action
        // entry and for size recalculation of the old parent.
        long? currentParentId = directory.ParentId;

        if( moveToTrash ) {
            // Passes false for deleteExternalLinks, so a directory moved to trash keeps its link
            // items and share flag. Rights, favorites, read history, retention settings and hidden
            // marks are still removed.
            DeleteDirLinked( directory, user, false );

            _directoryService.AddHierarchy( directoryTrash.Id, directory.Id );
            directory.ParentId = directoryTrash.Id;
            directory.OwnerId = user.Id;
            // An underscore marks a hash that has already been prefixed, so the ticks prefix is
            // added only once. For example, "abc" becomes "<ticks>_abc", and moving it again
            // leaves it unchanged.
            if( !directory.Hash.Contains( '_' ) ) {
                directory.Hash = $"{DateTime.UtcNow.Ticks}_{directory.Hash}";
            }

            directory.HasRights = false;
            _directoryService.Save( directory );
        }
        else {
            // Hard delete walks all descendants in descending Id order. The directory itself is
            // skipped if it appears in that list and is deleted last.
            var children = _directoryHierarchyRepository.GetChildren( directory.Id );
            foreach( DocumentDirectory currDir in _documentDirectoryRepository.Get( children )
                        .OrderByDescending( x => x.Id )
                        .ToList() ) {
                if( currDir.Id != directory.Id ) {
                    DeleteDirWithDocs( currDir, user );
                }
            }

            DeleteDirWithDocs( directory, user );
        }

        UserActionType userActionType = UserActionType.FolderDeleted;
        if( moveToTrash ) {
            // The trash type decides the action: FileTrash gives FileFolderToTrash and any other
            // trash gives FolderToTrash. A hard delete stays FolderDeleted.
            userActionType = directoryTrash.Type == DirectoryType.FileTrash ? UserActionType.FileFolderToTrash : UserActionType.FolderToTrash;
        }

        // ParentId is read after the reparenting above, so when moving to trash it holds the trash
        // id, while ParentName comes from the parent loaded before the move.
        UserActionData actionData = new UserActionData
        {
            Date = DateTime.UtcNow, EntityType = EntityTypes.Directory, Type = userActionType,
            EntityId = directory.Id, UserId = user.Id, CustomerId = user.CustomerId,
            Obj = new DirectoryUserActionJson
            {
                DirectoryId = directory.Id, Name = directory.Name, ParentId = directory.ParentId ?? 0,
                ParentName = parentDirectory?.Name ?? string.Empty,
                Context = user?.ApiContext,
            },
        };

        List<UserActionData> actions = new( 2 ) { actionData };
        // Default directories get a second, additional action entry whose EntityId is the original
        // parent. The capacity of 2 matches this at-most-two case.
        if( directory.Type == DirectoryType.Default ) {
            var clone = actionData.Clone();
            clone.EntityId = currentParentId;
            clone.IsAdditional = true;
            actions.Add( clone );
        }

        _userActionService.Save( actions );

        // A set, so the old parent and the trash are each recalculated once. A root directory
        // moved to trash recalculates only the trash.
        HashSet<long> idsForRecSize = new HashSet<long>();
        if( currentParentId.HasValue ) {
            idsForRecSize.Add( currentParentId.Value );
        }

        if( moveToTrash ){
            idsForRecSize.Add( directoryTrash.Id );
        }

        // Publishing failures are logged and swallowed. The deletion has already been saved, so
        // true is still returned.
        try {
            foreach( long idForRecSize in idsForRecSize ) {
                _singleRmqBus.Publish( new RecalcDirectorySizeMessage()
                {
                    DirectoryId = idForRecSize,
                } );
            }
        }
        catch( Exception ex ) {
            _logger.LogError( ex,
                "Ошибка публикации пересчета размера директорий при удалении папки. DirectoryId: {DirectoryId}; OriginalParentId: {OriginalParentId}; MoveToTrash: {MoveToTrash}",
                directory.Id, currentParentId, moveToTrash );
        }

        return true;
    }

    /// <summary>
    /// The order matters: linked data first, then documents with remove set to true so they are
    /// deleted rather than moved to trash, and finally the directory row and its hierarchy entries.
    /// </summary>
    private void DeleteDirWithDocs( DocumentDirectory directory, User user )
    {
        //Отнимаем права и избранное у папки
        DeleteDirLinked( directory, user );

        //Полностью удаляем все документы
        long[] directoryDocsIds = _documentRepository.GetShort( directory.Id ).Select( x => x.Id ).ToArray();
        DeleteDocument( directoryDocsIds, user, true );

        //Удаляем таблицы иерархии и документ папки
        _documentDirectoryRepository.Delete( directory.Id, user.Id );
        _directoryHierarchyRepository.Remove( directory.Id );
    }

    /// <summary>
    /// Removes everything attached to one directory. When deleteExternalLinks is false, link items
    /// and the share flag are left in place.
    /// </summary>
    private void DeleteDirLinked( DocumentDirectory directory, User user, bool deleteExternalLinks = true )
    {
        List<long> idsList = [ directory.Id, ];

        //Права
        _accessRightsService.DeleteEntityAccessRights( EntityTypes.Directory, idsList );

        // Удаление папки из избранного пользователя в других папках(не считая той, которую удалили)
        _favoriteRepository.Remove( idsList, EntityTypes.Directory );

        if( deleteExternalLinks == true ) {
            _linkItemRepository.DeleteLink( idsList.ToArray(), EntityTypes.Directory );
        }

        _userReadRepository.Remove( directory.Id, EntityTypes.Directory );

        // Настройки сроков хранения
        _directoriesRetentionPeriodSettingsRepository.DeleteAllRetentionPeriodSettingsByDirectory( directory.Id );

        // Clears the has-rights flag on the directory and all of its descendants, since rights on
        // the directory itself were just removed.
        var directoryChildrenIds = _directoryHierarchyRepository.GetChildren( directory.Id );
        directoryChildrenIds.Add( directory.Id );
        _documentDirectoryRepository.UnMarkAsHasRights( directoryChildrenIds );

        if( deleteExternalLinks == true ) {
            _directoryService.SetHasShare( idsList, false );
        }

        // Only the current user's hidden mark for this directory is removed.
        _userHiddenEntitiesRepository.Remove( EntityTypes.Directory, directory.Id, user.Id );
    }

    /// <summary>
    /// Удаляет документ (перемещает в корзину) <see cref="DocumentType"/>
    /// </summary>
    /// <param name="ids">ИД документа</param>
    /// <param name="user"></param>
    /// <param name="remove">Полное удаление</param>
    public bool DeleteDocument( long[] ids, User user, bool remove = false )
    {
        #region Params

        // Only user is checked for null. An empty ids array returns false before any lookup.
        ArgumentNullException.ThrowIfNull( user, "user" );

        #endregion Params

        if( !ids.FastAny() ) {
            return false;
        }

        var result = false;
        // Distinct ensures a duplicated id is loaded and processed once.
        var list = _documentRepository.GetShort( ids: ids.Distinct().ToList() );
        var idsList = ids.ToList();
        //директория в которую надо перемещать документы
        DocumentDirectory toChange = _directoryService.GetTrashDocumentDirectory(user);
        DocumentDirectory trashDirectory = toChange;
        // May be null when the user has no ProjectProtocols folder. In that case documents already
        // in the trash are deleted rather than moved on.
        DocumentDirectory? protocolDirectory = _directoryService.GetFolderByType( user, DirectoryType.ProjectProtocols );

        var availableDocuments = list.Select( x => x.DirectoryId ).Distinct().ToList();
        // All parent directories are loaded in one call and keyed by id for lookups inside the
        // loop.
        var loadedDocuments = _documentDirectoryRepository.Get( availableDocuments ).ToDictionary( x => x.Id );
        var actions = new List<UserActionData>();
        var isClearProtocols = false;
        // Used as a set of directory ids whose sizes must be recalculated after the loop.
        var directoryIds = new Dictionary<long, long>();

        foreach( var document in list ) {
            // Reset for each document, because the protocol branch below may redirect the target.
            toChange = trashDirectory;
            var entityType = EntityTypes.Document;
            var thirdEntityType = EntityTypes.Document;
            var action = UserActionType.FileDeleted;

            // Labels use their own entity and action types. Since full stays false for them, they
            // are always deleted outright, never moved.
            if( document.Type == DocumentType.Label ) {
                entityType = EntityTypes.Label;
                thirdEntityType = EntityTypes.Label;
                action = UserActionType.LabelDeleted;
            }
            
            // Documents whose directory was not found, or that sit in root, support or
            // deleted-by-users directories, are silently skipped.
            if( !loadedDocuments.ContainsKey( document.DirectoryId ) ) {
                continue;
            }

            var parentDocumentDirectory = loadedDocuments[document.DirectoryId];
            if( parentDocumentDirectory == null || parentDocumentDirectory.Type is DirectoryType.DefaultRoot or DirectoryType.Support
                                                or DirectoryType.DeteledByUsers ) {
                continue;
            }

            var userId = user.Id;
            // Write rights on the parent directory or on the document itself are enough. Otherwise
            // the document is skipped without an error.
            if( !_directoryService.HasRightsToDirectory( parentDocumentDirectory, user, AccessType.Write )
                 && !HasRightsToDocuments( user, AccessType.Write, new()
                     {
                         document.Id,
                     } ).FastAny() ) {
                continue;
            }

            // In this method, full being true means the document is moved and false means it is
            // deleted. For example, with trash 10 and protocols 20: a document in 5 moves to 10, a
            // document in 10 moves to 20, and a document in 20 is deleted. A document in the trash
            // with no protocol folder is also deleted.
            var full = false;
            if( document.Type != DocumentType.Label ) {
                full = document.DirectoryId != toChange.Id;
                if( protocolDirectory?.Id == document.DirectoryId ) {
                    full = false;
                    action = UserActionType.ProtocolFileDeleted;
                }
                
                if( toChange.Id == document.DirectoryId && protocolDirectory != null ) {
                    toChange = protocolDirectory;
                    full = true;
                    action = UserActionType.ProtocolFileToTrash;
                }

                // A hard delete overrides every case above.
                if( remove ) {
                    full = false;
                }
            }

            // Moving a document removes its read history, access rights and favorites first, then
            // reassigns its directory.
            if( full ) {
                //Пользователю больше не нужны его избранные и история просмотров
                long[] markIds = [ document.Id ];
                foreach( long markId in markIds ) {
                    _userReadRepository.Remove( markId, userId, entityType );
                }

                //Удаляем документы
                _accessRightsService.DeleteEntityAccessRights( entityType, markIds );
                _favoriteRepository.Remove( markIds.ToList(), thirdEntityType );
                result = true;
                
                // Both the source and the target directory sizes change when a document moves.
                directoryIds.TryAdd( document.DirectoryId, document.DirectoryId );
                directoryIds.TryAdd( toChange.Id, toChange.Id );

                // Suffixes the hash with ticks only once, using the same underscore marker as
                // directories.
                if( !document.Hash.Contains( '_' ) ) {
                    document.Hash = $"{document.Hash}_{DateTime.UtcNow.Ticks}";
                }

                document.DirectoryId = toChange.Id;
                // Tested after DirectoryId is reassigned, so it is true only when the document
                // landed in the protocol folder.
                isClearProtocols = protocolDirectory != null && protocolDirectory.Id == document.DirectoryId;
                // Saved with fireUpdate set to false, then its share and rights flags are cleared
                // and old versions are dropped.
                _documentRepository.Save( [ document ], fireUpdate: false );
                ChangeAccessFlags( [ document.Id ], false );
                DeleteOldVersions( document.Id );
                _userHiddenEntitiesRepository.Remove( EntityTypes.Document, document.Id, user.Id );
            }
            else {
                result = true;
                
                // On a hard delete, or for labels, the source directory is not queued for size
                // recalculation in this branch.
                if( !remove && document.Type != DocumentType.Label ) {
                    directoryIds.TryAdd( document.DirectoryId, document.DirectoryId );
                }

                if( document.Type == DocumentType.Label ) {
                    DeleteDocumentLabel( document );
                }
                else {
                    DeleteDocumentFull( document );
                }

                _favoriteRepository.Remove( [ document.Id ], thirdEntityType );

                isClearProtocols = true;
            }

            // DirectoryId is read after any move, so for moved documents it is the new directory,
            // while DirectoryName is the original parent's name.
            var actionData = new UserActionData
            {
                Date = DateTime.UtcNow, EntityType = entityType, EntityId = document.Id,
                Type = action, UserId = userId, CustomerId = user.CustomerId,
                Obj = new DeleteDocumentUserActionJson
                {
                    Id = document.Id,
                    Name = document.Name,
                    DirectoryId = document.DirectoryId,
                    DirectoryName = parentDocumentDirectory.Name,
                    Context = user?.ApiContext,
                },
            };

            // Only plain file and label actions get an additional entry on the directory entity.
            // Protocol actions do not.
            if( action == UserActionType.FileDeleted || action == UserActionType.LabelDeleted ) {
                var clone = actionData.Clone();
                clone.EntityType = EntityTypes.Directory;
                clone.EntityId = document.DirectoryId;
                clone.IsAdditional = true;
                actions.Add( clone );
            }

            actions.Add( actionData );
        }


        // Actions for the whole batch are saved in one call.
        _userActionService.Save( actions );

        // Metrics and size messages are sent on a best-effort basis: failures are logged and do
        // not change the returned result.
        try {
            if( isClearProtocols ) {
                RecalcUserMetrics( user.Id );
            }

            if( directoryIds.FastAny() ) {
                foreach( var idDir in directoryIds ) {
                    _singleRmqBus.Publish( new RecalcDirectorySizeMessage()
                    {
                        DirectoryId = idDir.Key,
                    } );
                }
            }
        }
        catch( Exception ex ) {
            _logger.LogError( ex, "Send recalculate sizes error" );
        }

        // True if at least one document was moved or deleted.
        return result;
    }

    /// <summary>
    /// Отмечает документы с установленными правами или доступом по ссылке
    /// </summary>
    private void ChangeAccessFlags( List<long> markIds, bool hasFlags )
    {
        // Both the share flag and the has-rights flag are set to the same value.
        _documentRepository.UpdateShare( markIds, hasFlags );
        _documentRepository.MarkHasRights( markIds, hasFlags );
    }

    /// <summary>
    /// Удаляет версию документа
    /// </summary>
    /// <param name="documentId">ИД документа</param>
    /// <param name="user"></param>
    /// <param name="fileIds"></param>
    /// <returns></returns>
    public bool DeleteVersionDocument( long? documentId, User user, long[] fileIds )
    {
        // A null document id or a null fileIds array returns false without doing anything, as do
        // an unknown document and missing write rights.
        if( documentId == null ) {
            return false;
        }

        if( fileIds == null ) {
            return false;
        }

        var document = _documentRepository.GetShort( new( 1 )
            {
                documentId.Value,
            } )
            .FirstOrDefault();

        if( document == null ) {
            return false;
        }

        if( !HasRightsToDocuments( user, AccessType.Write, new() { document.Id, } ).FastAny() ) {
            return false;
        }

        var allFiles = GetAllFilesFoDocument( document );
        // Only file ids that belong to this document are deleted, and any others are ignored. With
        // document files {1,2,3} and fileIds {2,9}, only 2 is removed.
        var ids = allFiles.Intersect( fileIds ).ToList();

        _fileService.Delete( ids, true );

        // Published directly on the bus rather than through TryEnqueuePostUploadMessage, and
        // without a try block, so a publishing failure propagates to the caller.
        if( document.OwnerId.HasValue ) {
            _singleRmqBus.Publish( new CalcUserMetricsDocumentMessage
            {
                UserId = document.OwnerId.Value,
            } );
        }

        _documentRepository.DeleteVersions( ids );
        _singleRmqBus.Publish( new RecalcDocumentSizeMessage
        {
            DocumentId = document.Id, 
        } );

        return true;
    }

    /// <summary>
    /// Queues an owner metrics recalculation, passing the message type name and the user id to
    /// TryEnqueuePostUploadMessage.
    /// </summary>
    private void RecalcUserMetrics( long userId )
        => TryEnqueuePostUploadMessage( new CalcUserMetricsDocumentMessage
            {
                UserId = userId,
            },
            typeof( CalcUserMetricsDocumentMessage ).Name,
            userId: userId );

    /// <summary>
    /// Полностью удаляем документ и все его файлы
    /// </summary>
    /// <param name="document"></param>
    private List<long> DeleteDocumentFull( DocumentInfo document )
    {
        // Deletes the document's files, rights, owner favorites, links and row. The returned list
        // holds only the document id.
        ArgumentNullException.ThrowIfNull( document, "document" );
        var ids = new List<long> { document.Id };
        var allFiles = GetAllFilesFoDocument( document );


        _fileService.Delete( allFiles.Distinct().ToList(), true );
        var markIds = new long[] { document.Id };
        _accessRightsService.DeleteEntityAccessRights( EntityTypes.Document, markIds );
        // OwnerId must have a value, because .Value throws InvalidOperationException otherwise.
        // Favorites are removed only for the owner.
        _favoriteRepository.Remove( markIds, document.OwnerId!.Value, EntityTypes.Document );
        _linkItemRepository.DeleteLink( (long[])markIds, EntityTypes.Document );
        _documentRepository.Delete( document.Id );

        return ids;
    }

    
    /// <summary>
    /// Полностью удаляем документ и все его файлы
    /// </summary>
    /// <param name="document"></param>
    private List<long> DeleteDocumentLabel( DocumentInfo document )
    {
        // Same teardown as DeleteDocumentFull but under the Label entity type and without deleting
        // any files. OwnerId must have a value here as well.
        var ids = new List<long> { document.Id };
        var markIds = new[] { document.Id };

        _accessRightsService.DeleteEntityAccessRights( EntityTypes.Label, markIds );
        _favoriteRepository.Remove( markIds, document.OwnerId!.Value, EntityTypes.Label );
        _linkItemRepository.DeleteLink( (long[])markIds, EntityTypes.Label );
        _documentRepository.Delete( document.Id );
        
        return ids;
    }
}
