/*
 * Names of search indexes; each property holds its own name as text.
 */
namespace Storage.Server.Contracts.Services
{
  public static class IndexSettings
  {
    #region public and internal methods

    /// <summary>
    /// userType is not read, so every call returns Users.
    /// </summary>
    public static string GetIndexName(int userType)
    {
      return Users;
    }

    #endregion

    #region properties

    public static string Contacts
    {
      get;
    } = nameof( Contacts );

    public static string Users
    {
      get;
    } = nameof( Users );

    public static string Documents
    {
      get;
    } = nameof( Documents );

    public static string EmailMessages
    {
      get;
    } = nameof( EmailMessages );

    #endregion
  }
}
