// Stand-in for the outside library Microsoft.Exchange.WebServices (EWS Managed API), which no package registry
// serves: the exceptions the service calls end in.

using System;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>Error codes an Exchange server gives in its responses.</summary>
public enum ServiceError
{
    NoError,
    ErrorServerBusy,
    ErrorTimeoutExpired
}

/// <summary>An error that occurred on the remote side: a failed request or an error response.</summary>
public class ServiceRemoteException : Exception
{
    public ServiceRemoteException(string message) : base(message)
    {
    }

    public ServiceRemoteException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>The request to the server failed (no server answered, or its answer could not be read).</summary>
public class ServiceRequestException : ServiceRemoteException
{
    public ServiceRequestException(string message) : base(message)
    {
    }

    public ServiceRequestException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>The server answered with an error response.</summary>
public class ServiceResponseException : ServiceRemoteException
{
    public ServiceResponseException(ServiceError errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    public ServiceError ErrorCode { get; }
}
