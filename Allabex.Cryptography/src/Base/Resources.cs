using System;
using System.Security.Cryptography.X509Certificates;

namespace Allabex.Cryptography.Base
{
    /// <summary>
    /// Тексты сообщений библиотеки
    /// </summary>
    internal static class Resources
    {
        public const string CertificateHaveNoPrivateKey = "У сертификата нет закрытого ключа";

        /// <summary>
        /// {0} - тип критерия поиска, {1} - критерий
        /// </summary>
        public const string CertificateNotFound = "Сертификат не найден: {0} = {1}";

        /// <summary>
        /// Имена значений X509FindType через запятую, в порядке их значений
        /// </summary>
        public static readonly string CertificateFindTypes = string.Join(",", Enum.GetNames(typeof(X509FindType)));

        public const string KeyIsNotACspAsymmetricAlgorithm = "Ключ сертификата не является ключом типа RSA_CSP";

        public const string NotSupportedInStreamMode = "Операция не поддерживается в режиме потока";
    }
}
