/*
 * Builds slash-separated folder paths by walking from a folder up through its parents, with one
 * repository lookup per level. GetFullPath prepends each folder's name and recurses on ParentId
 * until a folder has no parent or is not found. A list of visited parent ids stops the walk with
 * an error when a parent repeats. GetDocumentPath appends the document name to the folder path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Impl;

public sealed class CreatePathService : ICreatePathService
{
    private readonly IDocumentDirectoryRepository _directoryRepository;

    public CreatePathService(IDocumentDirectoryRepository directoryRepository)
    {
        _directoryRepository = directoryRepository;
    }

    public string GetDocumentPath(string documentName, long folderId)
    {
        var checkList = new List<long>();
        return GetFullPath(folderId, string.Empty, checkList) + "/" + documentName;
    }

    public string GetPath(long folderId)
    {
        var checkList = new List<long>();
        return GetFullPath(folderId, string.Empty, checkList);
    }
    /// <summary>
    /// Родитель == null означает что мы в корне
    /// </summary>
    private string GetFullPath(long parentId, string fullPath, List<long> checkList)
    {
        // Example: folder 7 named "b", whose parent 3 is "a" with no parent, gives "/a/b"; with
        // document "x.txt" the result is "/a/b/x.txt".
        var directory = _directoryRepository.GetByIds(new List<long> { parentId }).FirstOrDefault();
        // An unknown id ends the walk and returns what has been built so far; for the starting
        // folder that is empty, so GetDocumentPath then returns "/" plus the name.
        if (directory != null)
        {
            fullPath = "/" + directory.Name + fullPath;
            if (directory.ParentId != null)
            {
                // Only parent ids are recorded, so a loop is detected when a parent id repeats,
                // not when the walk reaches the starting id.
                if (checkList.Contains(directory.ParentId.Value))
                {
                    throw new ApiException(ApiStatusCode.InternalServerError, $"Get folder path recurse for {directory.ParentId.Value}");
                }
                checkList.Add(directory.ParentId.Value);
                return GetFullPath(directory.ParentId.Value, fullPath, checkList);
            }
        }

        return fullPath;
    }


}
