using System;

namespace Storage.Server.Controllers.Models.V2.ChatEncryption
{
    /// <summary>
    /// The uuid and lifetime under which registered symmetric keys are stored.
    /// </summary>
    public class RegisterSymKeysResponse
    {
        public string SymKeyUuid { get; set; }

        public DateTime RegisterDate { get; set; }

        public DateTime ExpirationDate { get; set; }
    }
}
