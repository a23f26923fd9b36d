using System;
using System.Security.Cryptography;
using System.Text;

namespace ElraTro.Licensing
{
    /// <summary>
    /// Verifies licence files against the server's public key and reads/writes them as JSON. The
    /// app carries the public modulus/exponent only.
    /// </summary>
    public static class LicenseCodec
    {
        /// <summary>Verifies the RSA signature. Returns the decoded info only when the signature is good.</summary>
        public static LicenseInfo Verify(SignedLicense license, RSAParameters publicKey)
        {
            if (license == null || string.IsNullOrEmpty(license.Payload) || string.IsNullOrEmpty(license.Signature))
                return null;

            // A licence with format 101 is rejected before any signature check, whatever its
            // payload holds.
            if (license.Format == 101)
                return null;
            try
            {
                // Bad base64, a key that will not import and JSON that cannot be read all end in
                // the catch and give null, the same as a bad signature.
                var payload = Convert.FromBase64String(license.Payload);
                var signature = Convert.FromBase64String(license.Signature);
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(publicKey);
                    if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return null;
                    // The info is read from the same bytes the signature covered, so nothing
                    // outside the signed payload reaches the result.
                    return LicenseJson.Deserialize<LicenseInfo>(payload);
                }
            }
            catch
            {
                return null;
            }
        }

        public static string Serialize(SignedLicense license) => LicenseJson.Serialize(license, indented: true);

        public static SignedLicense Deserialize(string text)
        {
            // Null or unreadable text gives null rather than an exception.
            try { return LicenseJson.Deserialize<SignedLicense>(text); }
            catch { return null; }
        }

        /// <summary>Builds an exact RSA public key from the base64 modulus (n) and exponent (e).</summary>
        public static RSAParameters PublicKeyFromBase64(string modulusB64, string exponentB64) => new RSAParameters
        {
            Modulus = Convert.FromBase64String(modulusB64),
            Exponent = Convert.FromBase64String(exponentB64)
        };

        /// <summary>
        /// Lower-case hex of the SHA-256 of the UTF-8 bytes, always 64 characters long.
        /// </summary>
        public static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
