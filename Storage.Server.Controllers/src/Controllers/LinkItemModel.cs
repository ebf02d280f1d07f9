/*
 * Data holder for one link's settings: id, lifetime, access type and password, with a nullable
 * expiration date, so a link may carry none.
 */
using System;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Controllers
{
    public sealed class LinkItemModel
    {
        public long Id { get; set; }

        public LinkLifeTimeType LifeTime { get; set; }

        public AccessType AccessType { get; set; }

        public string Password { get; set; }

        public DateTime? ExpirationDate { get; set; }
    }
}
