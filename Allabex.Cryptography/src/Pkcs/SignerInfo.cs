/*
 * Decodes a PKCS#7 signed message through CryptoAPI-style interop and returns the subject names of
 * the certificates carried in it. The constructor opens a decode handle, feeds it the whole buffer
 * in one final update and checks that the message is of the signed type, closing the handle if any
 * of these steps fails. GetCertSubjects reads the certificate count, fetches each encoded
 * certificate by index, builds a temporary certificate context to decode its subject, then frees
 * the context. The handle is kept until Dispose closes it and sets it to zero, so calls after
 * Dispose pass a zero handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Allabex.Cryptography.Utils;

namespace Allabex.Cryptography.Pkcs
{
    /// <summary>
    /// Класс выполняющий декодирование подписанного сообщения и получения данных о подписывающих из него
    /// </summary>
    public class SignerInfo : IDisposable
    {
        private const uint CMSG_CERT_COUNT_PARAM = 11;
        private const uint CMSG_CERT_PARAM = 12;
        private const uint CERT_X500_NAME_STR = 3;
        private const uint CERT_NAME_STR_REVERSE_FLAG = 0x02000000;

        /// <summary>
        /// Message handle owned by this instance; it is nonzero from successful construction until
        /// Dispose.
        /// </summary>
        private IntPtr _cryptMsgHandle = IntPtr.Zero;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="encodedMessage">Подписанное сообщение</param>
        public SignerInfo(byte[] encodedMessage)
        {
            if (encodedMessage == null)
            {
                throw new ArgumentNullException(nameof(encodedMessage));
            }

            _cryptMsgHandle = OpenToDecode(encodedMessage);
        }

        private static IntPtr OpenToDecode(byte[] encoded)
        {
            // Message type 0 and no stream info mean the type is taken from the content and the
            // message is decoded from memory in one piece.
            var cryptMsgHandle = CApi.CryptMsgOpenToDecode(CApi.X509_ASN_ENCODING | CApi.PKCS_7_ASN_ENCODING, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (cryptMsgHandle == IntPtr.Zero)
            {
                throw new CryptographicException(CApi.GetLastError());
            }

            try
            {
                // The final flag marks this buffer as the last one, so the whole message must
                // already be in it.
                if (!CApi.CryptMsgUpdate(cryptMsgHandle, encoded, (uint)encoded.Length, true))
                {
                    throw new CryptographicException(CApi.GetLastError());
                }

                // Only signed messages are accepted; any other type is rejected with the invalid
                // message type error.
                if (CApi.CMSG_SIGNED != PkcsUtils.GetMessageType(cryptMsgHandle))
                {
                    throw new CryptographicException(CApi.CRYPT_E_INVALID_MSG_TYPE);
                }
            }
            catch
            {
                // The message is closed here, as no instance is left to dispose of it.
                CApi.CryptMsgClose(cryptMsgHandle);
                throw;
            }

            return cryptMsgHandle;
        }

        /// <summary>
        /// Получить названия субъектов сертификатов подписавших сообщение
        /// </summary>
        public ICollection<string> GetCertSubjects()
        {
            // The count is read as a 32-bit value, so the size passed in is 4 bytes.
            var pcbData = (uint)Marshal.SizeOf<uint>();
            if (!CApi.CryptMsgGetParam(_cryptMsgHandle, CMSG_CERT_COUNT_PARAM, 0, out var cCertCount, ref pcbData))
            {
                throw new CryptographicException(CApi.GetLastError());
            }

            if (cCertCount < 1)
            {
                return new List<string>();
            }

            var result = new List<string>();
            for (uint dwCertIndex = 0; dwCertIndex < cCertCount; dwCertIndex++)
            {
                // Indices run from 0 to count minus 1; a certificate with an empty encoding is
                // skipped, so the list can be shorter than the count.
                PkcsUtils.GetParam(_cryptMsgHandle, CMSG_CERT_PARAM, dwCertIndex, out var certEncoded, out var cbData);

                if (cbData >= 1)
                {
                    var pCertContext = CApi.CertCreateCertificateContext(CApi.X509_ASN_ENCODING | CApi.PKCS_7_ASN_ENCODING, certEncoded, cbData);
                    if (pCertContext == IntPtr.Zero)
                    {
                        throw new CryptographicException(CApi.GetLastError());
                    }

                    try
                    {
                        var certContext = Marshal.PtrToStructure<CApi.CERT_CONTEXT>(pCertContext);
                        var info = Marshal.PtrToStructure<CApi.CERT_INFO>(certContext.pCertInfo);
                        // The reverse flag prints the relative names in reverse of their encoded
                        // order.
                        var subject = PkcsUtils.CertNameDecode(info.Subject, CERT_X500_NAME_STR | CERT_NAME_STR_REVERSE_FLAG);
                        result.Add(subject);
                    }
                    finally
                    {
                        // The context is freed whether or not decoding the subject succeeded.
                        CApi.CertFreeCertificateContext(pCertContext);
                    }
                }
            }

            return result;
        }

        private static void CheckErr(int err)
        {
            if (CApi.CRYPT_E_INVALID_MSG_TYPE == err)
            {
                throw new CryptographicException(err);
            }
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
            // Setting the handle to zero makes a second Dispose call do nothing.
            if (_cryptMsgHandle != IntPtr.Zero)
            {
                CApi.CryptMsgClose(_cryptMsgHandle);
                _cryptMsgHandle = IntPtr.Zero;
            }
        }

        #endregion
    }
}
