/*
 * Exception type with no members of its own, offering the usual empty, message-only and
 * message-with-inner-cause constructors.
 */
using System;

namespace Allabex.Orchard.Libs.EgrulServiceClient.Exceptions;

public class GetOrgInfoException : Exception
{
    public GetOrgInfoException()
    {
    }

    public GetOrgInfoException(string message) : base(message)
    {
    }

    public GetOrgInfoException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Rebuilds the exception from serialized data, handing both arguments unchanged to the base
    /// constructor.
    /// </summary>
    protected GetOrgInfoException(System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
}
