namespace Storage.Server.Controllers.Models.V2.PermissionRoles
{
    /// <summary>
    /// A single permission, identified by its code.
    /// </summary>
    public sealed class PermissionModel
    {
        /// <summary>
        /// Идентификатор права
        /// </summary>
        public string Code { get; set; }
        
        /// <summary>
        /// Подробное описание права
        /// </summary>
        public string Description { get; set; }
    }
}
