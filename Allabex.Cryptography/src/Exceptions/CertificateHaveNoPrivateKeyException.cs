using Allabex.Cryptography.Base;

namespace Allabex.Cryptography.Exceptions
{
    /// <summary>
    /// Исключение происходящее когда у используемого сертификата нет закрытого ключа
    /// </summary>
    public class CertificateHaveNoPrivateKeyException : System.Security.Cryptography.CryptographicException
    {
        /// <inheritdoc />
        public override string Message => Resources.CertificateHaveNoPrivateKey;
    }
}
