/*
 * Pairs an email address with the list of access types granted to it.
 */
using Storage.Server.Contracts;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails.Entities
{
    public sealed class EmailAclItem
    {
        public string Email { get; set; }
        public List<AccessType> AccessTypes { get; set; }
    }
}
