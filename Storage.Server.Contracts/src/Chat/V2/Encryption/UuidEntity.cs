/*
 * Key uuid with a registration time; ExpirationDate is computed as seven days after RegisterDate,
 * the same rule as SessionKeyItem.
 */
using System;

namespace Storage.Server.Contracts.Chat.V2.Encryption
{
    public class UuidEntity
    {
        public string KeyUuid { get; set; }
        public DateTime RegisterDate { get; set; }
        public DateTime ExpirationDate => RegisterDate.AddDays(7);
    }
}
