/*
 * Carries one user's export payload: the user, their folders and files, a folder dictionary keyed
 * by long, a target file path and an only-files switch.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.ExportUsers;

public sealed class CsExportUserRequest
{
    public UserExportData User { get; set; }

    public List<FolderExportData> Folders { get; set; }

    public List<FileExportData> Files { get; set; }

    /// <summary>
    /// This is a public field rather than a property, and it starts at 1 on every new instance.
    /// </summary>
    public int customerId = 1;

    public string FilePath { get; set; }
    
    public bool OnlyFiles { get; set; }
    
    public Dictionary<long, FolderExportData> FolderDictionary { get; set; }
}
