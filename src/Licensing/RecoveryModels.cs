using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElraTro.Licensing
{
    /// <summary>
    /// What may be signed as a recovery answer. Deliberately a closed list: a grant for one
    /// purpose must never be acceptable for another, and an unknown purpose is treated the
    /// same as no grant at all.
    /// The purpose names travel on the wire and inside signed grants.
    /// </summary>
    public static class RecoveryPurposes
    {
        /// <summary>
        /// These names are matched exactly, byte for byte, against signed grants and the server.
        /// Renaming one invalidates every grant issued under the old name.
        /// </summary>
        public const string ResetOwnerPassword = "ResetOwnerPassword";
        public const string OpenSupportAccess = "OpenSupportAccess";

        /// <summary>
        /// The comparison is ordinal and case-sensitive; null or any other text counts as unknown.
        /// </summary>
        public static bool IsKnown(string p) => p == ResetOwnerPassword || p == OpenSupportAccess;
    }

    /// <summary>
    /// The /api/recovery exchange. The owner has locked themselves out, so there is no user
    /// session to lean on: proof of possession of the licence and the machine is the answer.
    /// </summary>
    [DataContract]
    public sealed class RecoveryRequest
    {
        /// <summary>Wire field for method.</summary>
        [DataMember(Name = "method", EmitDefaultValue = false)]
        public string Method { get; set; }

        /// <summary>Wire field for challenge id.</summary>
        [DataMember(Name = "challengeId", EmitDefaultValue = false)]
        public string ChallengeId { get; set; }

        /// <summary>Wire field for otp.</summary>
        [DataMember(Name = "otp", EmitDefaultValue = false)]
        public string Otp { get; set; }

        /// <summary>Wire field for pin.</summary>
        [DataMember(Name = "pin", EmitDefaultValue = false)]
        public string Pin { get; set; }

        /// <summary>Wire field for license.</summary>
        [DataMember(Name = "license")]
        public SignedLicense License { get; set; } = new SignedLicense();

        /// <summary>Wire field for machine.</summary>
        [DataMember(Name = "machine")]
        public MachineIdentity Machine { get; set; } = new MachineIdentity();

        /// <summary>Single use. The answer is signed over it, so a recorded answer for one
        /// request cannot be replayed against another.</summary>
        [DataMember(Name = "nonce")]
        public string Nonce { get; set; } = string.Empty;

        /// <summary>Wire field for purpose.</summary>
        [DataMember(Name = "purpose")]
        public string Purpose { get; set; } = string.Empty;

        /// <summary>Wire field for app version.</summary>
        [DataMember(Name = "appVersion", EmitDefaultValue = false)]
        public string AppVersion { get; set; } = string.Empty;

        /// <summary>
        /// Deserialization does not run the constructor or the property initialisers. Without this,
        /// fields missing from the reply would be left null rather than empty.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext _)
        {
            License = new SignedLicense();
            Machine = new MachineIdentity();
            Nonce = Purpose = AppVersion = string.Empty;
        }
    }

    /// <summary>
    /// What the server signs and the desktop app checks before it will let anyone in.
    /// The licence and machine are echoed back, so the grant shows what it was issued for
    /// and the app checks it again against what it actually has.
    /// </summary>
    [DataContract]
    public sealed class RecoveryGrant
    {
        /// <summary>Wire field for issued at utc.</summary>
        [DataMember(Name = "issuedAtUtc")]
        public DateTime IssuedAtUtc { get; set; }

        /// <summary>Wire field for expires at utc.</summary>
        [DataMember(Name = "expiresAtUtc")]
        public DateTime ExpiresAtUtc { get; set; }

        /// <summary>Wire field for grant id.</summary>
        [DataMember(Name = "grantId")]
        public string GrantId { get; set; } = string.Empty;

        /// <summary>Wire field for license id.</summary>
        [DataMember(Name = "licenseId")]
        public string LicenseId { get; set; } = string.Empty;

        /// <summary>Wire field for activation id.</summary>
        [DataMember(Name = "activationId")]
        public string ActivationId { get; set; } = string.Empty;

        /// <summary>Wire field for machine hashes.</summary>
        [DataMember(Name = "machineHashes")]
        public List<string> MachineHashes { get; set; } = new List<string>();

        /// <summary>Wire field for nonce.</summary>
        [DataMember(Name = "nonce")]
        public string Nonce { get; set; } = string.Empty;

        /// <summary>Wire field for purpose.</summary>
        [DataMember(Name = "purpose")]
        public string Purpose { get; set; } = string.Empty;

        /// <summary>Wire field for method.</summary>
        [DataMember(Name = "method")]
        public string Method { get; set; } = string.Empty;

        /// <summary>
        /// Problem reads MachineHashes.Count, so it must never be null after reading, even when the
        /// field is absent.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext _)
        {
            LicenseId = ActivationId = GrantId = Purpose = Nonce = Method = string.Empty;
            MachineHashes = new List<string>();
        }
    }

    /// <summary>
    /// The server's reply. Exactly one of these is meaningful: a grant, an error to show
    /// the user, or - for the OTP's first leg - a request that they enter the code sent to
    /// their registered mobile number, in which case a second request carries it back.
    /// </summary>
    [DataContract]
    public sealed class RecoveryResponse
    {
        /// <summary>Wire field for grant.</summary>
        [DataMember(Name = "grant", EmitDefaultValue = false)]
        public SignedLicense Grant { get; set; }

        /// <summary>Wire field for error.</summary>
        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }

        /// <summary>Wire field for otp required.</summary>
        [DataMember(Name = "otpRequired", EmitDefaultValue = false)]
        public bool OtpRequired { get; set; }

        /// <summary>Wire field for challenge id.</summary>
        [DataMember(Name = "challengeId", EmitDefaultValue = false)]
        public string ChallengeId { get; set; }

        /// <summary>Wire field for masked mobile.</summary>
        [DataMember(Name = "maskedMobile", EmitDefaultValue = false)]
        public string MaskedMobile { get; set; }

        /// <summary>Wire field for otp expires in seconds.</summary>
        [DataMember(Name = "otpExpiresInSeconds", EmitDefaultValue = false)]
        public int OtpExpiresInSeconds { get; set; }

        /// <summary>Wire field for verified.</summary>
        [DataMember(Name = "verified", EmitDefaultValue = false)]
        public bool Verified { get; set; }

        /// <summary>Wire field for method.</summary>
        [DataMember(Name = "method", EmitDefaultValue = false)]
        public string Method { get; set; }
    }

    /// <summary>
    /// Turns a signed envelope into a grant, checks a grant against this PC, and makes the nonces
    /// requests are tied to.
    /// </summary>
    public static class RecoveryCodec
    {
        /// <summary>How long a grant stays good for.</summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

        /// <summary>The grant, only for a signature the baked key verifies and that names a known
        /// purpose; otherwise null.</summary>
        public static RecoveryGrant Verify(SignedLicense signed, RSAParameters publicKey)
        {
            // Only format 101 is accepted; anything else is refused before any decoding.
            if (signed == null || signed.Format != 101 ||
                string.IsNullOrEmpty(signed.Payload) || string.IsNullOrEmpty(signed.Signature)) return null;
            // Bad base64, an unusable key and unreadable JSON all end as null, the same as a
            // failed signature.
            try
            {
                byte[] payload = Convert.FromBase64String(signed.Payload);
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(publicKey);
                    // The signature is checked over the raw payload bytes before they are parsed,
                    // so nothing unsigned is ever deserialized.
                    if (!rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
                }
                RecoveryGrant grant = LicenseJson.Deserialize<RecoveryGrant>(payload);
                return grant != null && !string.IsNullOrEmpty(grant.GrantId) && RecoveryPurposes.IsKnown(grant.Purpose)
                    ? grant : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Null when the grant is valid for THIS licence, THIS machine, THIS purpose, the
        /// request it answers, and the current time; otherwise the reason, shown to the user.
        /// </summary>
        public static string Problem(RecoveryGrant grant, LicenseInfo license, MachineIdentity machine,
            string purpose, DateTime nowUtc, string expectedNonce = null)
        {
            // Checks run in a fixed order: genuineness, licence, purpose, request, identity, then
            // time. The first failure is the message shown.
            if (grant == null) return "The recovery answer is not genuine. Ask for a new OTP or PIN.";
            if (license == null)
                return "This PC has no valid ElraTro licence, so access cannot be recovered here.";
            if (grant.Purpose != purpose)
                return "The recovery answer was made for something else. Start again.";
            // The nonce is compared only when the caller passes one; a null expectedNonce skips
            // this check.
            if (expectedNonce != null && !string.Equals(grant.Nonce, expectedNonce, StringComparison.Ordinal))
                return "The recovery answer does not belong to this request. Start again.";
            if (!string.Equals(grant.LicenseId, license.LicenseId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(grant.ActivationId, license.ActivationId, StringComparison.OrdinalIgnoreCase))
                return "The recovery answer is for another licence or computer.";
            // Allow for drift between identifier reads: two of this PC's identifiers (one when the
            // grant names only one) must be covered by the signed grant.
            int need = Math.Min(2, Math.Max(1, grant.MachineHashes.Count));
            // Worked numbers: a grant naming 3 hashes needs 2 of them to match, and one naming 1
            // needs that one. A grant naming none still needs 1, so it always fails. Intersect
            // removes duplicates, so a hash repeated in the grant counts once.
            int matches = System.Linq.Enumerable.Count(
                System.Linq.Enumerable.Intersect(grant.MachineHashes, machine.Hashes, StringComparer.OrdinalIgnoreCase));
            if (matches < need)
                return "The recovery answer is for another computer.";
            // Expiry comes from the signed grant, not from Lifetime. A check at exactly
            // ExpiresAtUtc still passes.
            if (nowUtc > grant.ExpiresAtUtc)
                return "The recovery answer has expired. Start again.";
            // The PC clock may run up to 10 minutes behind the issue time. For a grant issued at
            // 12:00, a clock reading 11:51 passes and 11:49 fails.
            if (nowUtc < grant.IssuedAtUtc.AddMinutes(-10))
                return "This PC's clock is wrong. Correct the date and time and start again.";
            return null;
        }

        /// <summary>Random, unguessable, URL-safe. Nonces are how an answer is tied to the
        /// request that asked for it.</summary>
        public static string NewNonce()
        {
            // 18 bytes is 144 bits, which is exactly 24 base64 characters with no padding.
            byte[] bytes = new byte[18];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // Base64url alphabet, so the nonce can go in a URL or JSON unescaped.
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }

    /// <summary>
    /// Talks to the licence server's /api/recovery.
    /// </summary>
    public static class RecoveryApi
    {
        /// <summary>
        /// Posts a recovery request and returns the server's reply. A transport failure becomes
        /// a response carrying an Error - the caller never has to juggle both.
        /// </summary>
        public static async Task<RecoveryResponse> RequestAsync(string serverUrl, RecoveryRequest request,
            CancellationToken ct = default)
        {
            try
            {
                using (HttpClient http = new HttpClient
                {
                    BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"),
                    Timeout = TimeSpan.FromSeconds(30)
                })
                using (StringContent content = new StringContent(
                    LicenseJson.Serialize(request, false), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await http.PostAsync("api/recovery", content, ct).ConfigureAwait(false))
                {
                    // The body is read whatever the status code, so an error status carrying a
                    // JSON error message still reaches the user.
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    RecoveryResponse answer = null;
                    try { answer = LicenseJson.Deserialize<RecoveryResponse>(body); } catch { /* not JSON */ }
                    // A reply is accepted only if it carries a grant, an error or an OTP request.
                    // "{}" or unrelated JSON falls through to the generic message.
                    if (answer != null && (answer.Grant != null || answer.Error != null || answer.OtpRequired))
                        return answer;
                    return new RecoveryResponse
                    {
                        Error = $"The license server sent an unexpected reply ({(int)response.StatusCode}). " +
                                "Update ElraTro or try again later.",
                    };
                }
            }
            catch (TaskCanceledException)
            {
                // This catches the 30-second timeout and also cancellation through ct; both are
                // reported as no answer in time.
                return new RecoveryResponse { Error = $"The licence server ({serverUrl.TrimEnd('/')}) did not answer in time. " +
                                                      $"Check the internet connection and try again.{LicenseEndpoints.UnreachableHint(serverUrl)}" };
            }
            catch (HttpRequestException ex)
            {
                // Only timeouts, cancellation and HTTP failures become an Error. Anything else,
                // such as a null or malformed serverUrl, still throws to the caller.
                return new RecoveryResponse { Error = $"Could not reach the licence server ({serverUrl.TrimEnd('/')}): " +
                                                      $"{ex.GetBaseException().Message.TrimEnd('.')}." +
                                                      (LicenseEndpoints.UsesTestServer(serverUrl)
                                                          ? LicenseEndpoints.UnreachableHint(serverUrl)
                                                          : " Recovering access needs the internet - check the connection, or call ElraTro support.") };
            }
        }
    }
}
