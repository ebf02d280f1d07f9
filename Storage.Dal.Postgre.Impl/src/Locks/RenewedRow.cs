/*
 * Pairs a reservation identifier with the time its lock lasts until.
 */
using System;

namespace Storage.Dal.Postgre.Impl.Locks
{
    internal sealed class RenewedRow
    {
        public Guid ReservationId { get; set; }
        public DateTime LockedUntil { get; set; }
    }
}
