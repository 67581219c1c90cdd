using Allabex.Cryptography.Base;

namespace Allabex.Cryptography.Exceptions
{
    /// <summary>
    /// Исключение сигнализирующее о том, что в сертификате присутствует ключ неподходящего типа. 
    /// Сертификат должен содержать ключ типа RSA_CSP
    /// </summary>
    public class KeyIsNotACspAsymmetricAlgorithmException : System.Security.Cryptography.CryptographicException
    {
        /// <inheritdoc />
        public override string Message => Resources.KeyIsNotACspAsymmetricAlgorithm;
    }
}
