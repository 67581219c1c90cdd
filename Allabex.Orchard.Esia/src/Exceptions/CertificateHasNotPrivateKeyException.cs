/*
 * Exception type, visible only within this assembly, that carries just a message.
 */
using System;

namespace Allabex.Orchard.Esia.Exceptions;

internal class CertificateHasNotPrivateKeyException : Exception
{
    public CertificateHasNotPrivateKeyException(string message) : base(message)
    { }
}
