using Allabex.Cryptography.Base;

namespace Allabex.Cryptography.Exceptions
{
    /// <summary>
    /// Исключение возникающее при попытке вызова метода который не поддерживается работой в режиме потока (сырых данных исходными данными в BIO). 
    /// Такая ситуация возникает если вызвать у CmsSigner функцию BeginUpdate, а затем SignData
    /// </summary>
    public class NotSupportedInStreamModeException : System.Security.Cryptography.CryptographicException
    {
        /// <inheritdoc />
        public override string Message => Resources.NotSupportedInStreamMode;
    }
}
