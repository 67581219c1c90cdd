using System.ComponentModel;

namespace Allabex.Cryptography.Configuration
{
    /// <summary>
    /// Тип модификации модуля СКЗИ. Определяет команду которой надо передавать параметры
    /// </summary>
    public enum CryptoModuleMod
    {
        /// <summary>
        /// По умолчанию (под windows)
        /// </summary>
        [Description("По умолчанию (под windows)")]
        None = 0,

        /// <summary>
        /// Модификация для КриптоПро CSP. команда addCryptoApiHosts
        /// </summary>
        [Description("Модификация для КриптоПро CSP (под linux)")]
        CryptoPro = 1,

        /// <summary>
        /// Модификация для VipNet CSP. команда addUcstHost
        /// </summary>
        [Description("Модификация для VipNet CSP (под linux)")]
        VipNet = 2
    }
}
