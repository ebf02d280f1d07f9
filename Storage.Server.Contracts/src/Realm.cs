/*
 * Identifies a realm by a Guid and gives it a name.
 */
using System;

namespace Storage.Server.Contracts
{
    public sealed class Realm
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
