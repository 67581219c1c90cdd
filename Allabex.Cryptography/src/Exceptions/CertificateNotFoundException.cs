using System.Security.Cryptography.X509Certificates;
using Allabex.Cryptography.Base;

namespace Allabex.Cryptography.Exceptions
{
    /// <summary>
    /// Исключение сигнализирующее о том, что подходящий сертификат не найден
    /// </summary>
    public class CertificateNotFoundException : System.Security.Cryptography.CryptographicException
    {
        /// <summary>
        /// The find type and clause are kept so that the message can be built when it is read.
        /// </summary>
        private readonly X509FindType _findType;
        private readonly string _clause;

        /// <summary>
        /// Исключение сигнализирующее о том, что подходящий сертификат не найден
        /// </summary>
        /// <param name="findType">Тип критерия поиска</param>
        /// <param name="clause">Критерий поиска</param>
        public CertificateNotFoundException(X509FindType findType, string clause)
        {
            _findType = findType;
            _clause = clause;
        }

        /// <inheritdoc />
        public override string Message => string.Format(Resources.CertificateNotFound,
            Resources.CertificateFindTypes.Split(',')[(int) _findType],
            _clause);
    }
}
