/*
 * Describes one role for listing by its id, name, creation and change times, and how many users
 * hold it.
 */
using System;

namespace Storage.Server.Dal.Auth
{
    public class RoleInfo
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public DateTime DateOfCreate { get; set; }

        public DateTime? ChangeDate { get; set; }

        public int UserCount { get; set; }
    }
}
