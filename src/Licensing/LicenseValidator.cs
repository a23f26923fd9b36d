/*
 * Decides a license's state from its verified contents, this machine's fingerprint and the current
 * time. Checks run in a fixed order (null license, clock rollback, machine match, expiry, online
 * refresh deadline) and the first failure sets both state and user message. DaysLeft is filled
 * before any check, so callers see it even on failure.
 */
using System;
using System.Linq;

namespace ElraTro.Licensing
{
    public static class LicenseValidator
    {
        public const int RequiredMachineMatches = 2;

        public static LicenseCheck Evaluate(LicenseInfo license, MachineIdentity machine, DateTime nowUtc, DateTime? lastSeenUtc = null)
        {
            if (license == null)
                return Fail(new LicenseCheck(), LicenseState.Tampered, "The license file is damaged or was changed. Activate again.");

            var result = new LicenseCheck { License = license };

            // Rounded up: 1.2 days remaining shows 2; past expiry the value is zero or negative.
            if (license.ValidUntilUtc.HasValue)
                result.DaysLeft = (int)Math.Ceiling((license.ValidUntilUtc.Value - nowUtc).TotalDays);

            // One day of slack: a clock up to 24 hours behind the last-seen time, or the issue
            // time below, still passes.
            if (lastSeenUtc.HasValue && nowUtc < lastSeenUtc.Value.AddDays(-1))
                return Fail(result, LicenseState.ClockTampered, "This PC's date and time are earlier than the last time ElraTro ran. Correct the clock and restart.");


            if (license.IssuedAtUtc > DateTime.MinValue && nowUtc < license.IssuedAtUtc.AddDays(-1))
                return Fail(result, LicenseState.ClockTampered,
                    "This PC's date and time are earlier than the licence server's. Correct the clock (Windows Settings > Time) and restart.");

            // Example: license hashes {a,b,c} against machine {b,c,d} give 2 matches and need
            // min(2, max(1,3)) = 2, so it passes; a license with one hash needs 1, and one with
            // none still needs 1, so it cannot match.
            var matches = license.MachineHashes.Intersect(machine.Hashes, StringComparer.OrdinalIgnoreCase).Count();
            var needed = Math.Min(RequiredMachineMatches, Math.Max(1, license.MachineHashes.Count));
            if (matches < needed)
                return Fail(result, LicenseState.WrongMachine, "This license was activated on a different computer. Activate your key on this PC (it uses a free seat - release the old PC first if none are left) or contact support.");

            if (license.ValidUntilUtc.HasValue && nowUtc > license.ValidUntilUtc.Value)
                return Fail(result, LicenseState.Expired, license.IsTrial
                    ? "Your trial has ended. Enter a license key to continue."
                    : string.Format("Your license ended on {0:dd-MMM-yyyy}. Renew it to continue.", license.ValidUntilUtc.Value.ToLocalTime()));

            // Checked after expiry, so an expired license reports Expired rather than
            // RefreshOverdue.
            if (nowUtc > license.RefreshBeforeUtc)
                return Fail(result, LicenseState.RefreshOverdue, "ElraTro has not been able to confirm its license online for too long. Connect this PC to the internet and restart.");

            result.State = LicenseState.Valid;
            // Trial days are clamped at 0 for display.
            result.Message = license.IsTrial
                ? string.Format("Trial - {0} day(s) left.", Math.Max(0, result.DaysLeft ?? 0))
                : license.ValidUntilUtc.HasValue ? string.Format("Licensed to {0} until {1:dd-MMM-yyyy}.", license.Customer, license.ValidUntilUtc.Value.ToLocalTime())
                : "Licensed to " + license.Customer + ".";
            return result;
        }

        private static LicenseCheck Fail(LicenseCheck result, LicenseState state, string message)
        {
            result.State = state;
            result.Message = message;
            return result;
        }
    }
}
