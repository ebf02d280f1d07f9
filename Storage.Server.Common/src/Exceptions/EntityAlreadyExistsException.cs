using System;

namespace Storage.Server.Common.Exceptions
{
    /// <summary>
    /// The object to create or change to already exists; the message names what clashed.
    /// </summary>
    public class EntityAlreadyExistsException : Exception
    {
        public EntityAlreadyExistsException(string message) : base(message)
        {
        }
    }
}
