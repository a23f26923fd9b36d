/*
 * Decides whether the product may run by combining a local license file check with periodic server
 * check-ins. CheckLocal finds a license file, verifies its signature with the embedded public key,
 * evaluates it against this machine's fingerprint and the clock, and stores the outcome in Local
 * and the parsed file in Signed. CheckInAsync throttles itself, refreshes that local check, then
 * sends the signed license and machine identity to the server and keeps the last real answer in
 * Server. IsUsable, ShouldPause and Summary read Local and Server together, so a server refusal
 * overrides a locally valid file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElraTro.Licensing
{
    public sealed class LicenseMonitor
    {
        private readonly string _product;
        private readonly string _appVersion;
        private readonly string _serverUrl;
        /// <summary>
        /// Fingerprinting is deferred until first needed and runs at most once, even under
        /// concurrent access; the default collector queries WMI.
        /// </summary>
        private readonly Lazy<MachineIdentity> _machine;
        /// <summary>
        /// Admits one check-in at a time; a second concurrent caller does not queue but gets false
        /// straight away.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// MinValue lets the first non-forced check-in pass the interval test.
        /// </summary>
        private DateTime _lastAttemptUtc = DateTime.MinValue;

        /// <summary>
        /// Local reports Missing until the first CheckLocal call replaces it.
        /// </summary>
        public LicenseCheck Local { get; private set; } = new LicenseCheck
        {
            State = LicenseState.Missing,
            Message = "Not checked yet.",
        };


        public LicenseMonitor(string product, string appVersion, string serverUrl = null, Func<MachineIdentity> machine = null)
        {
            _product = product;
            _appVersion = appVersion;
            // A null, empty or whitespace URL falls back to the built-in server address.
            _serverUrl = string.IsNullOrWhiteSpace(serverUrl) ? LicenseEndpoints.LicenseServer : serverUrl;
            _machine = new Lazy<MachineIdentity>(machine ?? MachineFingerprint.Collect, LazyThreadSafetyMode.ExecutionAndPublication);
        }


        public static string UserLicenseFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElraTro Pro",
            "license.lic");

        public SignedLicense Signed { get; private set; }
        public CheckInResponse Server { get; private set; }

        public DateTime? LastServerAnswerUtc { get; private set; }
        /// <summary>
        /// Set when the last attempt failed at the network level; cleared by the next answer that
        /// reaches the server.
        /// </summary>
        public string LastNetworkError { get; private set; }

        /// <summary>
        /// Only a real answer with Ok false blocks; no answer yet (null) leaves the decision to the
        /// local check.
        /// </summary>
        public bool BlockedByServer => Server != null && !Server.Ok;

        /// <summary>
        /// A valid local file with a server refusal is not usable, while a missing server answer
        /// leaves Local deciding alone.
        /// </summary>
        public bool IsUsable => Local.IsUsable && !BlockedByServer;

        public bool ShouldPause => !IsUsable;

        public string Summary
        {
            get
            {
                // The server's refusal text wins, then the local failure text; when both pass, the
                // server's message is preferred over the local one.
                if (BlockedByServer)
                    return Server.Message;
                if (!Local.IsUsable)
                    return Local.Message;
                return Server?.Ok == true ? Server.Message : Local.Message;
            }
        }


        /// <summary>Reads license.lic and evaluates it - no network.</summary>
        public LicenseCheck CheckLocal()
        {
            LicenseCheck result;
            try
            {
                // The LicenseEndpoints path is tried before the per-user path under
                // LocalApplicationData, and the first one that exists is used.
                var path = new[] { LicenseEndpoints.LicenseFilePath, UserLicenseFilePath }.FirstOrDefault(File.Exists);
                if (path == null)
                {
                    Signed = null;
                    result = new LicenseCheck { State = LicenseState.Missing, Message = "ElraTro is not activated on this computer." };
                }
                else
                {
                    Signed = LicenseCodec.Deserialize(File.ReadAllText(path));
                    // Evaluate reports Tampered if it receives a null license.
                    result = LicenseValidator.Evaluate(LicenseCodec.Verify(Signed, LicensePublicKey.Parameters), _machine.Value, DateTime.UtcNow);
                }
            }
            catch (Exception ex)
            {
                // Any read, parse or verify exception becomes Tampered with Signed cleared, so a
                // later check-in skips the server.
                Signed = null;
                result = new LicenseCheck { State = LicenseState.Tampered, Message = "The license file could not be read: " + ex.Message };
            }

            Local = result;
            return result;
        }


        public async Task<bool> CheckInAsync(string state, bool force, CancellationToken ct,
            Guid? hqCompanyId = null, Guid? branchId = null, string branchCode = null)
        {
            // Example: with the 6-hour interval, a call 5 hours after the last attempt returns
            // false unless force is set; the interval counts attempts, so a failed network call
            // also waits the full gap.
            if (!force && DateTime.UtcNow - _lastAttemptUtc < LicensePolicy.CheckInInterval)
                return false;

            // A zero timeout means the call never waits for the gate.
            if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
                return false;

            try
            {
                // Stamped before the network call, so the throttle holds even if the request fails
                // or throws.
                _lastAttemptUtc = DateTime.UtcNow;
                // Refreshes Local and Signed so the server receives the license file as it is now.
                CheckLocal();
                if (Signed == null)
                {
                    // Without a license file any earlier server answer is dropped, so it can no
                    // longer block or approve.
                    Server = null;
                    return false;
                }

                using (var api = new LicenseApiClient(_serverUrl, TimeSpan.FromSeconds(20)))
                {
                    // State text is cut to 200 characters, empty GUIDs are sent as null, and other
                    // ids as 32 hex digits without dashes ("N" format).
                    var response = await api.CheckInAsync(new CheckInRequest
                    {
                        License = Signed,
                        Machine = _machine.Value,
                        AppVersion = _appVersion,
                        Product = _product,
                        State = state?.Length > 200 ? state.Substring(0, 200) : state,
                        HqCompanyId = hqCompanyId.HasValue && hqCompanyId.Value != Guid.Empty ? hqCompanyId.Value.ToString("N") : null,
                        BranchId = branchId.HasValue && branchId.Value != Guid.Empty ? branchId.Value.ToString("N") : null,
                        BranchCode = branchCode,
                    }, ct).ConfigureAwait(false);

                    // On a network failure the previous Server answer and its time are kept, so an
                    // earlier approval or refusal still applies.
                    if (response.NetworkError != null)
                    {
                        LastNetworkError = response.NetworkError;
                        return false;
                    }

                    // Any answer from the server, including one with Ok false, replaces Server and
                    // makes the method return true.
                    LastNetworkError = null;
                    Server = response;
                    LastServerAnswerUtc = DateTime.UtcNow;
                    return true;
                }
            }
            finally
            {
                // Runs on every path after the gate was taken, including early returns and
                // exceptions.
                _gate.Release();
            }
        }
    }
}
