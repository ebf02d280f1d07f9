/*
 * Builds one page of documents for a directory request and returns it as a PagingResult. When the
 * request is not a processing action and names a directory, it first resolves that directory and
 * starts saving a user action in the background. Recycle directories yield an empty page. Trash
 * folders are read straight from the file repository. All other directory types are counted,
 * fetched, mapped, sorted and given external link settings, and then previews are requested. Most
 * exits await the pending user-action save before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Attributes;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Rest;
using Storage.Server.Contracts.Rest.Drive;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.User.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Impl.Modules;
using Storage.Server.Services.Impl.Services;
using Storage.Server.Services.Impl.Services.Documents;
using Storage.Server.Services.Interfaces;
using Storage.Server.Services.Interfaces.Files;
using Storage.Server.Services.Interfaces.UserManagement;
using Storage.Server.Services.Modules.Security;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.Users;
using Storage.Server.Services.Users.Entities;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Drive;
using Storage.Server.Contracts.Helpers.Rest.Drive.Entities;
using Storage.Server.Contracts.IAM;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Drive;
using Storage.Server.Dal.Drive.Entities;
using Storage.Server.Dal.Files.Entities.Filters;
using Storage.Server.Dal.IAM.Entities;
using Storage.Server.Dal.Notifications.Entities;
using Storage.Server.Dal.Repositories.Interface;
using Storage.Server.Dal.UserActions;
using Storage.Server.Services.Documents.Entities.Result;
using Storage.Server.Services.Impl.Attributes;
using Storage.Server.Services.Impl.Modules.Sse;
using Storage.Server.Services.Impl.Services.Comment;
using Storage.Server.Services.Impl.Services.Drive;
using Storage.Server.Services.Impl.Services.Sse;
using Storage.Server.Services.Impl.Services.Sse.Entities;
using Storage.Server.Services.Modules;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Users.Entities.Sse;
using Microsoft.Extensions.DependencyInjection;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DirectoryService : IDirectoryService, IDisposable
 {
    #region IDirectoryService members

    public async Task<PagingResult<DocumentDataModel>> GetDocuments(DocumentDirectoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        // Every early return hands back this empty page. Offset echoes request.Offset, so a null
        // offset gives Offset 0 with TotalCount 0 and no items.
        var result = new PagingResult<DocumentDataModel>
        {
            TotalCount = 0,
            Items = new List<DocumentDataModel>(),
            Offset = request.Offset ?? 0
        };
        // Holds the pending user-action save. It stays null for processing actions or requests
        // without an Id, so each later await checks it first.
        Task? task = null;
        
        if (!request.IsProcessingAction && request.Id is not null)
        {
            DocumentDirectoryDataModel? dir = null;

            // A directory the caller already supplied is mapped with the user, which spares the
            // GetDirectory lookup below.
            if (request.Current is not null)
                dir = request.Current.Map(request.User);
            

            // Recycle-type directories end here with the empty page, before any user action is
            // saved.
            if (request.Current is not null && request.Current.Type == DirectoryType.Recycle)
                return result;
            
            // Without a supplied directory it is looked up by Id. A failed lookup becomes a
            // NotFound ApiException.
            dir ??= GetDirectory(request.Id.Value);
            
            if (dir is null)
                throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {request.Id.Value}");

            // This repeats the recycle check for a directory found by lookup, since the earlier
            // check only covered request.Current.
            if (dir.Type == DirectoryType.Recycle)
                return result;
            
            // The save starts without being awaited, so it runs while the documents are queried.
            task = _userActionService.SaveAsync(
            new List<UserActionData>
            {
                new UserActionData
                {
                    // A request with no user is recorded under user id -1.
                    UserId = request.User?.Id ?? -1,
                    Type = UserActionType.GetDocumentsFromDirectory,
                    EntityType = EntityTypes.Doc,
                    Date = DateTime.UtcNow,
                    Obj = new GetDocumentsUserActionJson
                    {
                        Context = request?.ApiContext,
                        Directory = dir
                    },
                    Description = "Получение массива документов постранично"
                }
            });
        }

        // req is the repository-level request. Its DirectoryType picks the branch below.
        var req = GetDocumentRequest(request);

        switch (req.DirectoryType)
        {
            case DirectoryType.Shared:
                // Only shared directories take the caller's IncludeHidden. Other types keep
                // whatever GetDocumentRequest set.
                req.IncludeHidden = request.IncludeHidden;
                break;

            case DirectoryType.MyDocumentTrash:
            {
                // Trash listings go through file repository options rather than the document
                // repository, with Count fixed at 200 per query.
                var options = MapListOptions(req);
                options.Count = 200;
                
                // A zero file count returns the empty page without fetching any files.
                if (await _fileRepository.GetCountAsync(options).ConfigureAwait(false) == 0)
                {
                    if(task != null)
                        await task.ConfigureAwait(false);
                    
                    return result;
                }

                var files = await _fileRepository.GetByRequest(options).ConfigureAwait(false);
                // The user's trash folder is resolved so it can be passed to the mapping. If none
                // is found, the empty page is returned.
                var current = GetFolderByType(request.User, DirectoryType.MyDocumentTrash);
                
                if (current == null)
                {
                    if(task != null)
                        await task.ConfigureAwait(false);
                    
                    return result;
                }
                
                // In this branch TotalCount is never assigned, so it stays 0 even when items are
                // returned.
                result.Items = MapDocumentDataModels(current, files);
                
                ApplyExternalLinksSettings(result.Items, request.User, new List<DocumentDirectory>(1) { current });
                return result;
            }
        }

        // Setting DoNotCalcCount skips the count query. TotalCount then stays 0, but items still
        // load.
        if (!request.DoNotCalcCount)
        {
            var total = await _documentRepository.Count(req).ConfigureAwait(false);
            result.TotalCount = total;

            // A total of zero skips the document query, mapping and sorting entirely.
            if (total == 0)
            {
                if(task != null)
                    await task.ConfigureAwait(false);
                
                return result;
            }
        }
        
        var documentInfos = await _documentRepository.GetDocuments(req).ConfigureAwait(false);
         
        // An empty or null Like maps items as a directory listing. Any search text maps them as
        // search results.
        var items = MapDocumentDataModels(new MapDocumentRequest
        {
            User = request.User,
            DocumentInfos = documentInfos.ToList(),
            DocumentRequest = req,
            Type =
                string.IsNullOrEmpty(req.Like)
                    ? MapDocumentRequestType.Directory
                    : MapDocumentRequestType.Search
        });
        
        // Sorting is applied after mapping, using the repository request's SortField and
        // SortOrder.
        var sorting = SortingDocuments(items, req.SortField, req.SortOrder).ToArray();
        
        result.Items = sorting;
       
        // The current directory is passed along only when the caller supplied one; a directory
        // found by lookup is not.
        ApplyExternalLinksSettings(result.Items, request.User,
            request.Current is null ? null : new List<DocumentDirectory>(1) { request.Current });
        
        // Previews are requested only for a non-empty page, using the ids of the returned items.
        // The call is not awaited.
        if (sorting.FastAny())
        {
            var ids = sorting.Select(x => x.Id)
                .ToList();
            
            GenerateFilePreview(ids, request.User);
        }
        
        // Awaiting the save here makes any exception it threw reach the caller before the page is
        // returned.
        if (task != null)
            await task.ConfigureAwait(false);
        
        return result;
    }

    #endregion
    

}
