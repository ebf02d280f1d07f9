using System;

namespace Storage.Server.Contracts.PermissionRoles
{
    /// <summary>
    /// Marks a response property that is masked unless the caller holds the listed permission codes.
    /// On the caller's own object (Id or UserId equal to the caller's id) the
    /// <see cref="SelfPermissionCodes"/> apply instead, when any are given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MaskResponseFieldAttribute : Attribute
    {
        public MaskResponseFieldAttribute(string[] permissionCodes)
        {
            PermissionCodes = permissionCodes ?? Array.Empty<string>();
        }

        /// <summary>Codes needed to see the field.</summary>
        public string[] PermissionCodes { get; }

        /// <summary>Codes needed to see the field on the caller's own object.</summary>
        public string[] SelfPermissionCodes { get; set; } = Array.Empty<string>();

        /// <summary>True when every code is needed; otherwise any one of them is enough.</summary>
        public bool RequireAll { get; set; }
    }
}
