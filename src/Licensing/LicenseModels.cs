using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElraTro.Licensing
{
    /// <summary>
    /// What the license server signs. Extra properties the server adds later deserialize into
    /// these classes without complaint, so old apps keep working against a newer server.
    /// </summary>
    [DataContract]
    public sealed class LicenseInfo
    {
        /// <summary>
        /// DataContractJsonSerializer runs no constructors or property initializers. This hook
        /// restores the defaults before the members present in the JSON are applied. Without it, a
        /// string or list missing from the payload would come back null, and Edition would not fall
        /// back to Standard.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            LicenseId = LicenseKey = ActivationId = Customer = MachineName = string.Empty;
            Edition = "Standard";
            Modules = new List<string>();
            MachineHashes = new List<string>();
        }

        /// <summary>
        /// With EmitDefaultValue false, null strings, zero numbers, false flags and unset dates are
        /// left out on write and read back as their defaults.
        /// </summary>
        [DataMember(Name = "licenseId", EmitDefaultValue = false)]
        public string LicenseId { get; set; } = string.Empty;

        // The licence key this certificate was issued for.
        [DataMember(Name = "licenseKey", EmitDefaultValue = false)]
        public string LicenseKey { get; set; } = string.Empty;

        [DataMember(Name = "activationId", EmitDefaultValue = false)]
        public string ActivationId { get; set; } = string.Empty;

        [DataMember(Name = "customer", EmitDefaultValue = false)]
        public string Customer { get; set; } = string.Empty;

        [DataMember(Name = "edition", EmitDefaultValue = false)]
        public string Edition { get; set; } = "Standard";

        // GST identification recorded with the customer (optional).
        [DataMember(Name = "gstin", EmitDefaultValue = false)]
        public string Gstin { get; set; }

        [DataMember(Name = "modules", EmitDefaultValue = false)]
        public List<string> Modules { get; set; } = new List<string>();

        /// <summary>
        /// 0 is never written and reads back as 0 when absent.
        /// </summary>
        [DataMember(Name = "maxUsers", EmitDefaultValue = false)]
        public int MaxUsers { get; set; }

        [DataMember(Name = "maxCompanies", EmitDefaultValue = false)]
        public int MaxCompanies { get; set; }

        // Install allowances granted by this licence: how many machines can activate it and how
        // many branches may run. 0 means "not specified".
        [DataMember(Name = "maxMachines", EmitDefaultValue = false)]
        public int MaxMachines { get; set; }

        [DataMember(Name = "maxBranches", EmitDefaultValue = false)]
        public int MaxBranches { get; set; }

        // Optional edition and limit fields signed with the licence.
        [DataMember(Name = "editionCode", EmitDefaultValue = false)]
        public string EditionCode { get; set; }

        /// <summary>
        /// Null, not 0, when the payload names no limit.
        /// </summary>
        [DataMember(Name = "maxWebUsers", EmitDefaultValue = false)]
        public int? MaxWebUsers { get; set; }

        [DataMember(Name = "maxMobileDevices", EmitDefaultValue = false)]
        public int? MaxMobileDevices { get; set; }

        [DataMember(Name = "isTrial", EmitDefaultValue = false)]
        public bool IsTrial { get; set; }

        [DataMember(Name = "machineHashes", EmitDefaultValue = false)]
        public List<string> MachineHashes { get; set; } = new List<string>();

        [DataMember(Name = "machineName", EmitDefaultValue = false)]
        public string MachineName { get; set; } = string.Empty;

        /// <summary>
        /// This hook does not reset it, so a missing value reads as DateTime.MinValue.
        /// </summary>
        [DataMember(Name = "issuedAtUtc", EmitDefaultValue = false)]
        public DateTime IssuedAtUtc { get; set; }

        // null = non-expiring.
        [DataMember(Name = "validUntilUtc", EmitDefaultValue = false)]
        public DateTime? ValidUntilUtc { get; set; }

        // The support window is kept separate from the licence window. null = no support in this issue.
        [DataMember(Name = "supportUntilUtc", EmitDefaultValue = false)]
        public DateTime? SupportUntilUtc { get; set; }

        // After this time the app wants a fresh licence from the server.
        [DataMember(Name = "refreshBeforeUtc", EmitDefaultValue = false)]
        public DateTime RefreshBeforeUtc { get; set; }
    }

    /// <summary>What is on disk, and what travels on the wire: signed payload + signature.</summary>
    [DataContract]
    public sealed class SignedLicense
    {
        /// <summary>
        /// As in LicenseInfo, this hook stands in for the initializers: a file without "format"
        /// reads as format 1.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            Format = 1;
            Payload = Signature = string.Empty;
        }

        /// <summary>
        /// EmitDefaultValue drops only 0, so format 1 is always written.
        /// </summary>
        [DataMember(Name = "format", EmitDefaultValue = false)]
        public int Format { get; set; } = 1;

        [DataMember(Name = "payload", EmitDefaultValue = false)]
        public string Payload { get; set; } = string.Empty;

        [DataMember(Name = "signature", EmitDefaultValue = false)]
        public string Signature { get; set; } = string.Empty;
    }

    /// <summary>Outcome of checking the local licence file.</summary>
    public sealed class LicenseCheck
    {
        public string Message { get; set; } = string.Empty;
        public LicenseState State { get; set; }
        public LicenseInfo License { get; set; }
        /// <summary>
        /// Only Valid counts as usable; every other state blocks.
        /// </summary>
        public bool IsUsable => State == LicenseState.Valid;
        public int? DaysLeft { get; set; }
    }

    /// <summary>The install token the server uses to tell machines apart.</summary>
    [DataContract]
    public sealed class MachineIdentity
    {
        /// <summary>
        /// This keeps Hashes and Name non-null when the JSON omits them.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            Hashes = new List<string>();
            Name = string.Empty;
        }

        [DataMember(Name = "hashes", EmitDefaultValue = false)]
        public List<string> Hashes { get; set; } = new List<string>();

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; } = string.Empty;
    }

    [DataContract]
    public sealed class ActivationRequest
    {
        /// <summary>
        /// A request read back from JSON gets an empty machine and an empty hardware map rather
        /// than null.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            LicenseKey = AppVersion = string.Empty;
            Machine = new MachineIdentity();
            Hardware = new Dictionary<string, string>();
        }

        /// <summary>The customer's own licence key.</summary>
        [DataMember(Name = "licenseKey", EmitDefaultValue = false)]
        public string LicenseKey { get; set; } = string.Empty;

        [DataMember(Name = "machine", EmitDefaultValue = false)]
        public MachineIdentity Machine { get; set; } = new MachineIdentity();

        // Free-form hardware details.
        [DataMember(Name = "hardware", EmitDefaultValue = false)]
        public Dictionary<string, string> Hardware { get; set; } = new Dictionary<string, string>();

        [DataMember(Name = "appVersion", EmitDefaultValue = false)]
        public string AppVersion { get; set; } = string.Empty;

        // Optional contact details sent with the request.
        [DataMember(Name = "contactName", EmitDefaultValue = false)]
        public string ContactName { get; set; }

        [DataMember(Name = "contactPhone", EmitDefaultValue = false)]
        public string ContactPhone { get; set; }

        [DataMember(Name = "contactEmail", EmitDefaultValue = false)]
        public string ContactEmail { get; set; }

        // When the server demands a one-time password, the request repeats the challenge it named
        // together with the password entered.
        [DataMember(Name = "challengeId", EmitDefaultValue = false)]
        public string ChallengeId { get; set; }

        [DataMember(Name = "otp", EmitDefaultValue = false)]
        public string Otp { get; set; }
    }

    [DataContract]
    public sealed class RefreshRequest
    {
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            // An absent licence reads back as an empty SignedLicense, not null.
            License = new SignedLicense();
            Machine = new MachineIdentity();
            AppVersion = string.Empty;
        }

        [DataMember(Name = "license", EmitDefaultValue = false)]
        public SignedLicense License { get; set; } = new SignedLicense();

        [DataMember(Name = "machine", EmitDefaultValue = false)]
        public MachineIdentity Machine { get; set; } = new MachineIdentity();

        [DataMember(Name = "appVersion", EmitDefaultValue = false)]
        public string AppVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// There is no deserializing hook here, so absent members read as null, false or 0.
    /// LicenseApiClient accepts a reply only when License or Error is set, or OtpRequired is true.
    /// </summary>
    [DataContract]
    public sealed class LicenseResponse
    {
        // A freshly signed license file from the server.
        [DataMember(Name = "license", EmitDefaultValue = false)]
        public SignedLicense License { get; set; }

        // Friendly reason when a request is refused.
        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }

        // true when the refusal means "this licence is blocked/revoked" (not a generic error).
        [DataMember(Name = "revoked", EmitDefaultValue = false)]
        public bool Revoked { get; set; }

        // true when the server demands a one-time password before it activates.
        [DataMember(Name = "otpRequired", EmitDefaultValue = false)]
        public bool OtpRequired { get; set; }

        // When OtpRequired is true: the challenge to answer, the masked mobile number the password
        // was sent to, and how long the password stays valid.
        [DataMember(Name = "challengeId", EmitDefaultValue = false)]
        public string ChallengeId { get; set; }

        [DataMember(Name = "maskedMobile", EmitDefaultValue = false)]
        public string MaskedMobile { get; set; }

        /// <summary>
        /// 0 when absent.
        /// </summary>
        [DataMember(Name = "otpExpiresInSeconds", EmitDefaultValue = false)]
        public int OtpExpiresInSeconds { get; set; }
    }

    /// <summary>POST /api/checkin: asks the licence server whether the licence is still valid and
    /// reports the state, company, branch and version the session runs under.</summary>
    [DataContract]
    public sealed class CheckInRequest
    {
        /// <summary>
        /// License is not set here, so a request read back without one keeps License null.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            Machine = new MachineIdentity();
            AppVersion = Product = string.Empty;
        }

        [DataMember(Name = "license", EmitDefaultValue = false)]
        public SignedLicense License { get; set; }

        [DataMember(Name = "machine", EmitDefaultValue = false)]
        public MachineIdentity Machine { get; set; } = new MachineIdentity();

        // The state the session is starting under.
        [DataMember(Name = "state", EmitDefaultValue = false)]
        public string State { get; set; }

        [DataMember(Name = "hqCompanyId", EmitDefaultValue = false)]
        public string HqCompanyId { get; set; }

        [DataMember(Name = "branchId", EmitDefaultValue = false)]
        public string BranchId { get; set; }

        [DataMember(Name = "branchCode", EmitDefaultValue = false)]
        public string BranchCode { get; set; }

        [DataMember(Name = "appVersion", EmitDefaultValue = false)]
        public string AppVersion { get; set; } = string.Empty;

        // Which product checked in.
        [DataMember(Name = "product", EmitDefaultValue = false)]
        public string Product { get; set; } = "SyncCenter";
    }

    /// <summary>POST /api/checkin reply. Ok=true when the licence may run; otherwise Revoked and a
    /// Status explain why. NetworkError is set by the client when no usable reply was received.</summary>
    [DataContract]
    public sealed class CheckInResponse
    {
        /// <summary>
        /// There is no deserializing hook, so a Status or Message absent from the JSON reads back
        /// as null, not empty. LicenseApiClient tests Status with IsNullOrEmpty for that reason.
        /// </summary>
        [DataMember(Name = "ok", EmitDefaultValue = false)]
        public bool Ok { get; set; }

        [DataMember(Name = "revoked", EmitDefaultValue = false)]
        public bool Revoked { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; } = string.Empty;

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; } = string.Empty;

        [DataMember(Name = "validUntilUtc", EmitDefaultValue = false)]
        public DateTime? ValidUntilUtc { get; set; }

        // Client-local, never serialized: set by LicenseApiClient when the server cannot be reached
        // or its reply cannot be read.
        [IgnoreDataMember]
        public string NetworkError { get; set; }
    }
}
