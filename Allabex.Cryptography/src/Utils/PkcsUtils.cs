using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Allabex.Cryptography.Utils
{
    /// <summary>
    /// Чтение параметров декодированного сообщения и имён сертификатов через CApi
    /// </summary>
    internal static class PkcsUtils
    {
        private const uint CMSG_TYPE_PARAM = 1;

        /// <summary>
        /// Тип сообщения (CMSG_SIGNED, CMSG_ENVELOPED и т.д.)
        /// </summary>
        public static uint GetMessageType(IntPtr cryptMsgHandle)
        {
            var pcbData = (uint)Marshal.SizeOf<uint>();
            if (!CApi.CryptMsgGetParam(cryptMsgHandle, CMSG_TYPE_PARAM, 0, out uint type, ref pcbData))
            {
                throw new CryptographicException(CApi.GetLastError());
            }

            return type;
        }

        /// <summary>
        /// Значение параметра сообщения: сначала узнаётся размер, затем читаются данные
        /// </summary>
        public static void GetParam(IntPtr cryptMsgHandle, uint paramType, uint index, out byte[] data, out uint size)
        {
            size = 0;
            if (!CApi.CryptMsgGetParam(cryptMsgHandle, paramType, index, null, ref size))
            {
                throw new CryptographicException(CApi.GetLastError());
            }

            data = new byte[size];
            if (!CApi.CryptMsgGetParam(cryptMsgHandle, paramType, index, data, ref size))
            {
                throw new CryptographicException(CApi.GetLastError());
            }
        }

        /// <summary>
        /// Имя (субъект, издатель) строкой в формате, заданном флагами CERT_*_NAME_STR
        /// </summary>
        public static string CertNameDecode(CApi.CRYPTOAPI_BLOB name, uint flags)
        {
            var encoding = CApi.X509_ASN_ENCODING | CApi.PKCS_7_ASN_ENCODING;
            var size = CApi.CertNameToStr(encoding, ref name, flags, null, 0);
            var buffer = new char[size];
            size = CApi.CertNameToStr(encoding, ref name, flags, buffer, size);
            return new string(buffer, 0, (int)size - 1);
        }
    }
}
