using Allabex.Cryptography.Pkcs;

namespace Example;

// signers FILE: the subjects of the certificates of a signed (CMS, DER) file
public static class Signers
{
    public static async Task Run(string file)
    {
        using var signerInfo = new SignerInfo(await File.ReadAllBytesAsync(file));
        foreach (var subject in signerInfo.GetCertSubjects())
        {
            Console.WriteLine(subject);
        }
    }
}
