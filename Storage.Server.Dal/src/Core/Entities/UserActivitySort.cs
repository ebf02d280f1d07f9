namespace Storage.Server.Dal.Core.Entities
{
    /// <summary>
    /// None means no explicit sort field was chosen.
    /// </summary>
    public enum UserActivitySort
    {
        None = 0,
        Date = 1,
        Visitors = 2,
        Auth = 3,
        Documents = 4,
        Files = 5,
        /// <summary>The same as Date.</summary>
        By_Date = Date,
        /// <summary>The same as Auth.</summary>
        Auths = Auth,
        /// <summary>The same as Visitors.</summary>
        By_Visitors = Visitors,
        /// <summary>The same as Files.</summary>
        By_Files = Files,
        /// <summary>The same as Auth.</summary>
        By_Auths = Auth,
        /// <summary>The same as Documents.</summary>
        By_Documents = Documents
    }
}
