/*
 * Signs text with the certificate whose thumbprint matches, taken from the current user's personal
 * store, and returns the signature as a base64url string. The certificate must have a private key;
 * otherwise an exception is thrown before any signing.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Allabex.Cryptography.Exceptions;

namespace Allabex.Orchard.Esia.Services;

/// <summary>
/// Signs with a certificate of the current user's store, found by its thumbprint.
/// </summary>
public class EsiaSignService : IEsiaSignService
{
    public string SignText(string thumbprint, string text)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // validOnly is false, so an expired or untrusted certificate is still found.
        var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).FirstOrDefault()
                          ?? throw new CertificateNotFoundException(X509FindType.FindByThumbprint, thumbprint);
        if (!certificate.HasPrivateKey)
        {
            throw new CertificateHaveNoPrivateKeyException();
        }

        // The second argument makes the signature detached: the encoded CMS holds no text, so a
        // verifier must be given the same UTF-8 bytes.
        var signedCms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(text)), true);
        signedCms.ComputeSignature(new CmsSigner(certificate));
        return Utils.Base64UrlEncode(signedCms.Encode());
    }
}
