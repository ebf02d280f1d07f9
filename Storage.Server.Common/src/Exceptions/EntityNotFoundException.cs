using System;

namespace Storage.Server.Common.Exceptions
{
    /// <summary>
    /// The requested object does not exist; the message names the object.
    /// </summary>
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string entityName) : base(entityName)
        {
        }
    }
}
