using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;

namespace ElraTro.Licensing
{
    /// <summary>
    /// The Data Secure backup service's request: one flat shape for every action.
    /// </summary>
    [DataContract]
    public sealed class DataSecureRequest
    {
        /// <summary>License envelope the request is made under.</summary>
        [DataMember(Name = "license", EmitDefaultValue = false)]
        public SignedLicense License { get; set; }

        /// <summary>Wire field for key salt.</summary>
        [DataMember(Name = "keySalt", EmitDefaultValue = false)]
        public string KeySalt { get; set; }

        /// <summary>Wire field for key check.</summary>
        [DataMember(Name = "keyCheck", EmitDefaultValue = false)]
        public string KeyCheck { get; set; }

        /// <summary>Wire field for replace.</summary>
        [DataMember(Name = "replace", EmitDefaultValue = false)]
        public bool Replace { get; set; }

        /// <summary>Wire field for company name.</summary>
        [DataMember(Name = "companyName", EmitDefaultValue = false)]
        public string CompanyName { get; set; }

        /// <summary>Wire field for company key.</summary>
        [DataMember(Name = "companyKey", EmitDefaultValue = false)]
        public string CompanyKey { get; set; }

        /// <summary>Wire field for taken at utc.</summary>
        [DataMember(Name = "takenAtUtc", EmitDefaultValue = false)]
        public DateTime? TakenAtUtc { get; set; }

        /// <summary>Wire field for size bytes.</summary>
        [DataMember(Name = "sizeBytes", EmitDefaultValue = false)]
        public long SizeBytes { get; set; }

        /// <summary>Wire field for sha256.</summary>
        [DataMember(Name = "sha256", EmitDefaultValue = false)]
        public string Sha256 { get; set; }

        /// <summary>Wire field for last transaction at utc.</summary>
        [DataMember(Name = "lastTransactionAtUtc", EmitDefaultValue = false)]
        public DateTime? LastTransactionAtUtc { get; set; }

        /// <summary>Wire field for voucher count.</summary>
        [DataMember(Name = "voucherCount", EmitDefaultValue = false)]
        public int? VoucherCount { get; set; }

        /// <summary>Wire field for upload id.</summary>
        [DataMember(Name = "uploadId", EmitDefaultValue = false)]
        public string UploadId { get; set; }

        /// <summary>Wire field for backup id.</summary>
        [DataMember(Name = "backupId", EmitDefaultValue = false)]
        public string BackupId { get; set; }

        /// <summary>Wire field for machine.</summary>
        [DataMember(Name = "machine", EmitDefaultValue = false)]
        public MachineIdentity Machine { get; set; } = new MachineIdentity();

        /// <summary>Wire field for app version.</summary>
        [DataMember(Name = "appVersion", EmitDefaultValue = false)]
        public string AppVersion { get; set; } = string.Empty;

        /// <summary>Wire field for action.</summary>
        [DataMember(Name = "action", EmitDefaultValue = false)]
        public string Action { get; set; } = string.Empty;

        /// <summary>
        /// Only Machine, Action and AppVersion get defaults back after reading; every other member
        /// stays null or zero when absent. The backup info and reply types have no such reset.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext _)
        {
            // Machine is never null after reading, even when the "machine" field is missing.
            Machine = new MachineIdentity();
            // EmitDefaultValue = false leaves a member out only when it is null, zero or false. An
            // empty Action or AppVersion is still sent, but a false Replace or a zero SizeBytes
            // never is, so the receiver sees those exactly as if they were absent.
            Action = AppVersion = string.Empty;
        }
    }

    /// <summary>One archive on the account, as the backup list shows it.</summary>
    [DataContract]
    public sealed class DataSecureBackupInfo
    {
        /// <summary>Wire field for id.</summary>
        [DataMember(Name = "id")]
        public string Id { get; set; } = string.Empty;

        /// <summary>The company name if the backup record carried one.</summary>
        [DataMember(Name = "companyName", EmitDefaultValue = false)]
        public string CompanyName { get; set; }

        /// <summary>Wire field for company key.</summary>
        [DataMember(Name = "companyKey", EmitDefaultValue = false)]
        public string CompanyKey { get; set; }

        /// <summary>Wire field for taken at utc.</summary>
        [DataMember(Name = "takenAtUtc")]
        public DateTime TakenAtUtc { get; set; }

        /// <summary>Wire field for size bytes.</summary>
        [DataMember(Name = "sizeBytes")]
        public long SizeBytes { get; set; }

        /// <summary>Wire field for sha256.</summary>
        [DataMember(Name = "sha256", EmitDefaultValue = false)]
        public string Sha256 { get; set; }

        /// <summary>Wire field for machine name.</summary>
        [DataMember(Name = "machineName", EmitDefaultValue = false)]
        public string MachineName { get; set; }

        /// <summary>Wire field for app version.</summary>
        [DataMember(Name = "appVersion", EmitDefaultValue = false)]
        public string AppVersion { get; set; }

        /// <summary>Wire field for last transaction at utc.</summary>
        [DataMember(Name = "lastTransactionAtUtc", EmitDefaultValue = false)]
        public DateTime? LastTransactionAtUtc { get; set; }

        /// <summary>Wire field for voucher count.</summary>
        [DataMember(Name = "voucherCount", EmitDefaultValue = false)]
        public int? VoucherCount { get; set; }
    }

    /// <summary>
    /// Shared flat reply shape: every action fills the fields it needs and leaves the rest.
    /// </summary>
    [DataContract]
    public sealed class DataSecureResponse
    {
        /// <summary>Wire field for ok.</summary>
        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        /// <summary>Wire field for error.</summary>
        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }

        /// <summary>Wire field for quota bytes.</summary>
        [DataMember(Name = "quotaBytes")]
        public long QuotaBytes { get; set; }

        /// <summary>Wire field for used bytes.</summary>
        [DataMember(Name = "usedBytes")]
        public long UsedBytes { get; set; }

        /// <summary>Wire field for uploads off.</summary>
        [DataMember(Name = "uploadsOff", EmitDefaultValue = false)]
        public bool UploadsOff { get; set; }

        /// <summary>Wire field for keep.</summary>
        [DataMember(Name = "keep")]
        public int Keep { get; set; }

        /// <summary>Wire field for keep recent.</summary>
        [DataMember(Name = "keepRecent")]
        public int KeepRecent { get; set; }

        /// <summary>Wire field for keep hours.</summary>
        [DataMember(Name = "keepHours")]
        public int KeepHours { get; set; }

        /// <summary>Wire field for key salt.</summary>
        [DataMember(Name = "keySalt", EmitDefaultValue = false)]
        public string KeySalt { get; set; }

        /// <summary>Wire field for key check.</summary>
        [DataMember(Name = "keyCheck", EmitDefaultValue = false)]
        public string KeyCheck { get; set; }

        /// <summary>Wire field for backups.</summary>
        [DataMember(Name = "backups", EmitDefaultValue = false)]
        public List<DataSecureBackupInfo> Backups { get; set; }

        /// <summary>Wire field for upload id.</summary>
        [DataMember(Name = "uploadId", EmitDefaultValue = false)]
        public string UploadId { get; set; }

        /// <summary>Wire field for part size.</summary>
        [DataMember(Name = "partSize")]
        public int PartSize { get; set; }

        /// <summary>Wire field for received bytes.</summary>
        [DataMember(Name = "receivedBytes")]
        public long ReceivedBytes { get; set; }

        /// <summary>Wire field for token.</summary>
        [DataMember(Name = "token", EmitDefaultValue = false)]
        public string Token { get; set; }

        /// <summary>Wire field for backup.</summary>
        [DataMember(Name = "backup", EmitDefaultValue = false)]
        public DataSecureBackupInfo Backup { get; set; }
    }
}
