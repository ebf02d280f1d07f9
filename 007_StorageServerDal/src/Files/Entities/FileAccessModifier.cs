namespace Storage.Server.Dal.Files.Entities;

public enum FileAccessModifier
{
    /// <summary>
    /// Numbers are fixed; Public = 0 is also the default of an unset field.
    /// </summary>
    Public = 0,
    Protected = 1,
    Private = 2
}
