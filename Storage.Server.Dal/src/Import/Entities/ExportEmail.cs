namespace Storage.Server.Dal.Import.Entities;

/// <summary>Export-package projection of an email account.</summary>
public sealed class ExportEmail
{
    public string UserId { get; set; }

    public string Address { get; set; }

    /// <summary>
    /// Password is carried as a plain string on this record.
    /// </summary>
    public string Password { get; set; }
}
