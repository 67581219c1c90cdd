/*
 * Checks the SignerInfo reader and the exception messages of Allabex.Cryptography against messages
 * built with .NET's own CMS classes. Every certificate is a fresh self-signed RSA one, so no
 * certificate store or file is needed. SignerInfo must list the subjects of the certificates in an
 * encoded signed message and refuse any other input.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Allabex.Cryptography.Exceptions;
using Xunit;
using SignerInfo = Allabex.Cryptography.Pkcs.SignerInfo;

namespace Tests;

public class CryptographyTests
{
    /// <summary>
    /// The validity runs from a day ago to a day ahead, so the certificate is current whenever the
    /// test runs. CreateSelfSigned returns it with its private key, which CmsSigner needs.
    /// </summary>
    private static X509Certificate2 Certificate(string subject)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    // .NET encodes a name's parts from the last written to the first: C, O, CN; the subjects
    // come back reversed, as written here.
    [Fact]
    public void SignerInfo_ListsTheSubjectsOfTheMessagesCertificates()
    {
        var cms = new SignedCms(new ContentInfo("Документ"u8.ToArray()));
        // Each ComputeSignature call adds another signer to the same message, so the encoded
        // message should carry both certificates.
        cms.ComputeSignature(new CmsSigner(Certificate("CN=Иванов Иван Иванович, O=ООО «Ромашка», C=RU")));
        // The O value holds a comma and a quote mark, so it comes back wrapped in double quotes,
        // as the expected string shows.
        cms.ComputeSignature(new CmsSigner(Certificate("CN=Петров Пётр, O=\"АО «Василёк», отдел\", C=RU")));

        using var signerInfo = new SignerInfo(cms.Encode());
        // Sorting makes the check independent of the order in which SignerInfo returns the
        // subjects; Иванов sorts before Петров.
        var subjects = signerInfo.GetCertSubjects().Order().ToArray();
        signerInfo.Dispose();

        Assert.Equal(new[]
        {
            "CN=Иванов Иван Иванович, O=ООО «Ромашка», C=RU",
            "CN=Петров Пётр, O=\"АО «Василёк», отдел\", C=RU",
        }, subjects);
    }

    [Fact]
    public void SignerInfo_RefusesWhatIsNotASignedMessage()
    {
        var certificate = Certificate("CN=Получатель");
        var enveloped = new EnvelopedCms(new ContentInfo(new byte[] { 1, 2, 3 }));
        enveloped.Encrypt(new CmsRecipient(certificate));

        // An enveloped message is well-formed CMS but is not signed. The test pins its HResult,
        // while bytes that are not CMS at all and a null argument fail in the other two ways.
        var notSigned = Assert.Throws<CryptographicException>(() => new SignerInfo(enveloped.Encode()));
        Assert.Equal(unchecked((int)0x8009200A), notSigned.HResult);
        Assert.Throws<CryptographicException>(() => new SignerInfo("не сообщение"u8.ToArray()));
        Assert.Throws<ArgumentNullException>(() => new SignerInfo(null!));
    }

    [Fact]
    public void Exceptions_GiveTheirMessages()
    {
        var notFound = new CertificateNotFoundException(X509FindType.FindByThumbprint, "AB12").Message;
        Assert.Contains(nameof(X509FindType.FindByThumbprint), notFound);
        Assert.Contains("AB12", notFound);
        Assert.Contains(nameof(X509FindType.FindBySubjectKeyIdentifier),
            new CertificateNotFoundException(X509FindType.FindBySubjectKeyIdentifier, "AB12").Message);

        Assert.All(new Exception[]
        {
            new CertificateHaveNoPrivateKeyException(),
            new KeyIsNotACspAsymmetricAlgorithmException(),
            new NotSupportedInStreamModeException(),
        }, e => Assert.NotEmpty(e.Message));
    }
}
