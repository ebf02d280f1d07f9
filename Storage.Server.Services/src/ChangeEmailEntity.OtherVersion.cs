/*
 * Plain data holder for an email change request, carrying a user id, the old and new addresses, a
 * server name, an integer type and three flags.
 */
using System;
using Storage.Server.Contracts.Interface;


namespace Storage.Server.Services
{
    public sealed class ChangeEmailEntity
    {
        public long UserId { get; set; }
        public string OldEmail { get; set; }
        public string NewEmail { get; set; }
        public string UrlServerName { get; set; }
        public int Type { get; set; }
        public bool CheckConfirmRequests { get; set; }
        public bool SkipCheckExists { get; set; }
        public bool IsAdmin { get; set; }
    }
}
