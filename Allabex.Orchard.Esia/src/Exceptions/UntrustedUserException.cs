/*
 * Public exception type that carries only the message given to its constructor.
 */
using System;

namespace Allabex.Orchard.Esia.Exceptions;

public class UntrustedUserException : Exception
{
    public UntrustedUserException(string message) : base(message)
    { }
}
