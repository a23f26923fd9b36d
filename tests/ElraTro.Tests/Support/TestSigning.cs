using System;
using System.Security.Cryptography;
using System.Text;
using ElraTro.Licensing;

namespace ElraTro.Tests.Support
{
    /// <summary>
    /// A key pair of the tests' own, for licence files and recovery grants that the tests hand,
    /// with <see cref="PublicKey"/>, to LicenseCodec.Verify / RecoveryCodec.Verify themselves.
    /// Nothing signed here passes LicensePublicKey.
    /// </summary>
    public static class TestSigning
    {
        private static readonly RSA Key = MakeKey();

        public static RSAParameters PublicKey => Key.ExportParameters(false);

        /// <summary>The payload (compact JSON of <paramref name="body"/>, base64) signed with the test key.</summary>
        public static SignedLicense Sign(object body, int format = 1)
        {
            var payload = Encoding.UTF8.GetBytes(LicenseJson.Serialize(body));
            return new SignedLicense
            {
                Format = format,
                Payload = Convert.ToBase64String(payload),
                Signature = Convert.ToBase64String(Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
            };
        }

        private static RSA MakeKey()
        {
            var rsa = RSA.Create();
            rsa.KeySize = 2048;
            return rsa;
        }
    }
}
