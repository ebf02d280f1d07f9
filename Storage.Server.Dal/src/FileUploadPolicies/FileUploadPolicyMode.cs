namespace Storage.Server.Dal.FileUploadPolicies;

/// <summary>
/// Режим Политики выгрузки файлов.
/// </summary>
public enum FileUploadPolicyMode
{
    /// <summary>
    /// Explicit values are likely stored as numbers, so keep them fixed: 0 blocks listed types, 1
    /// allows only listed types.
    /// </summary>
    Blacklist = 0,
    Whitelist = 1
}
