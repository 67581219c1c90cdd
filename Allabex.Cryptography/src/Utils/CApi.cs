/*
 * Declares the crypt32 entry points, constants and native structure layouts that let managed code
 * decode a PKCS #7 signed message and read the certificates inside it. A caller opens a decode
 * handle with CryptMsgOpenToDecode, feeds the encoded bytes through CryptMsgUpdate, reads counts
 * and buffers with CryptMsgGetParam and must release the handle with CryptMsgClose. Certificate
 * bytes become a context through CertCreateCertificateContext, which must be released with
 * CertFreeCertificateContext. Names are rendered with CertNameToStr. After any failed call,
 * GetLastError gives the code, because every import sets SetLastError.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Allabex.Cryptography.Utils
{
    /// <summary>
    /// Вызовы Windows CryptoAPI (crypt32) для декодирования подписанных сообщений
    /// </summary>
    internal static class CApi
    {
        // Without an extension the name is crypt32.dll on Windows and libcrypt32.so elsewhere.
        private const string Crypt32 = "crypt32";

        /// <summary>
        /// The encoding types are bit flags and are usually passed OR-ed together,
        /// X509_ASN_ENCODING | PKCS_7_ASN_ENCODING = 0x00010001, so that both certificate and
        /// message encodings are accepted.
        /// </summary>
        public const uint X509_ASN_ENCODING = 0x00000001;
        public const uint PKCS_7_ASN_ENCODING = 0x00010000;
        /// <summary>
        /// Passed as dwMsgType to CryptMsgOpenToDecode so that the message is decoded as signed
        /// data.
        /// </summary>
        public const uint CMSG_SIGNED = 2;
        /// <summary>
        /// The HRESULT is above int.MaxValue, so unchecked reinterprets its bits as a negative int
        /// that can be compared directly with GetLastError().
        /// </summary>
        public const int CRYPT_E_INVALID_MSG_TYPE = unchecked((int)0x8009200A);

        /// <summary>
        /// Sequential layout keeps the fields in declaration order, so that the managed structs
        /// line up byte for byte with the native ones; reordering or adding a field breaks every
        /// read through a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPTOAPI_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            /// <summary>
            /// Pointer to a null-terminated ANSI OID string, not a managed string.
            /// </summary>
            public IntPtr pszObjId;
            public CRYPTOAPI_BLOB Parameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_BIT_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
            /// <summary>
            /// Number of unused bits in the last byte of pbData, from 0 to 7.
            /// </summary>
            public uint cUnusedBits;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_PUBLIC_KEY_INFO
        {
            public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            public CRYPT_BIT_BLOB PublicKey;
        }

        /// <summary>
        /// Only pointers to unmanaged memory owned by the context; the data stays valid only until
        /// CertFreeCertificateContext is called on the context.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_CONTEXT
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        /// <summary>
        /// Field order follows the native CERT_INFO, including FILETIME from ComTypes for the
        /// validity period.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_INFO
        {
            public uint dwVersion;
            public CRYPTOAPI_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPTOAPI_BLOB Issuer;
            public FILETIME NotBefore;
            public FILETIME NotAfter;
            public CRYPTOAPI_BLOB Subject;
            public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
            public CRYPT_BIT_BLOB IssuerUniqueId;
            public CRYPT_BIT_BLOB SubjectUniqueId;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        /// <summary>
        /// Returns IntPtr.Zero on failure; a non-zero handle must be closed with CryptMsgClose.
        /// </summary>
        [DllImport(Crypt32, SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToDecode(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType,
            IntPtr hCryptProv, IntPtr pRecipientInfo, IntPtr pStreamInfo);

        /// <summary>
        /// fFinal must be true on the last (or only) block, otherwise the message is never finished
        /// and its parameters can't be read.
        /// </summary>
        [DllImport(Crypt32, SetLastError = true)]
        public static extern bool CryptMsgUpdate(IntPtr hCryptMsg, byte[] pbData, uint cbData, bool fFinal);

        /// <summary>
        /// Overload for parameters that are a single DWORD, such as a count.
        /// </summary>
        [DllImport(Crypt32, SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, uint dwParamType, uint dwIndex,
            out uint pvData, ref uint pcbData);

        /// <summary>
        /// Overload for buffer parameters: pcbData carries the buffer size in and the size needed
        /// or written out, so a call with a null buffer first returns the size to allocate.
        /// </summary>
        [DllImport(Crypt32, SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, uint dwParamType, uint dwIndex,
            [Out] byte[] pvData, ref uint pcbData);

        [DllImport(Crypt32, SetLastError = true)]
        public static extern bool CryptMsgClose(IntPtr hCryptMsg);

        /// <summary>
        /// Returns IntPtr.Zero on failure; the context owns a copy of the encoded bytes and must be
        /// freed with CertFreeCertificateContext.
        /// </summary>
        [DllImport(Crypt32, SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(uint dwCertEncodingType, byte[] pbCertEncoded,
            uint cbCertEncoded);

        [DllImport(Crypt32, SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        /// <summary>
        /// Bound to the wide entry point; csz counts chars, not bytes, and the result counts the
        /// chars including the terminating null, so a call with csz 0 gives the array length to
        /// allocate.
        /// </summary>
        [DllImport(Crypt32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CertNameToStrW")]
        public static extern uint CertNameToStr(uint dwCertEncodingType, ref CRYPTOAPI_BLOB pName, uint dwStrType,
            [Out] char[] psz, uint csz);

        /// <summary>
        /// Код ошибки последнего вызова crypt32
        /// </summary>
        public static int GetLastError() => Marshal.GetLastPInvokeError();
    }
}
