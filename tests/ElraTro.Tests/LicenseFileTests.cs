/*
 * Follows a licence from signed file to verdict. TestSigning signs a LicenseInfo, and LicenseCodec
 * serializes it, deserializes it and verifies it against a public key. LicenseValidator.Evaluate
 * then turns the verified info, the machine identity and a clock time into a state, a message and
 * a day count. The last test runs LicenseMonitor.CheckLocal over a per-user data folder to see how
 * a missing or unverifiable file is reported. Every date is derived from the fixed Now, so the
 * results do not depend on when the tests run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ElraTro.Licensing;
using ElraTro.Tests.Support;
using Xunit;

namespace ElraTro.Tests
{
    public class LicenseFileTests
    {
        /// <summary>
        /// A fixed UTC instant. Passing it to Evaluate keeps every expiry and clock check
        /// repeatable.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// This machine reports three hashes, and the default licence names two of them.
        /// </summary>
        private static readonly MachineIdentity ThisPc = new MachineIdentity { Name = "PC1", Hashes = new List<string> { "h1", "h2", "h3" } };

        /// <summary>
        /// Builds a licence that Evaluate judges Valid for ThisPc at Now: issued ten days earlier,
        /// due for refresh in twenty days and valid for a hundred. The optional delegate edits the
        /// licence before it is returned.
        /// </summary>
        private static LicenseInfo Info(Action<LicenseInfo> change = null)
        {
            var info = new LicenseInfo
            {
                LicenseId = "L-1", LicenseKey = "ERPC-KEY", Customer = "Asha Traders",
                MachineHashes = new List<string> { "h1", "h2" },
                IssuedAtUtc = Now.AddDays(-10), RefreshBeforeUtc = Now.AddDays(20), ValidUntilUtc = Now.AddDays(100),
            };
            change?.Invoke(info);
            return info;
        }

        [Fact]
        public void A_signed_licence_file_is_written_read_and_verified()
        {
            var text = LicenseCodec.Serialize(TestSigning.Sign(Info(i => i.Modules = new List<string> { "GST" })));
            var read = LicenseCodec.Deserialize(text);
            // The file is written indented, one member a line.
            Assert.Contains("\n  \"payload\": \"", text.Replace("\r", ""));
            // Verify returns the decoded LicenseInfo only when the signature matches the key it is
            // given. The round trip keeps the modules list and the exact issue time.
            var info = LicenseCodec.Verify(read, TestSigning.PublicKey);

            Assert.Equal("L-1", info.LicenseId);
            Assert.Equal(new[] { "GST" }, info.Modules);
            Assert.Equal(Now.AddDays(-10), info.IssuedAtUtc);
            Assert.Equal(LicenseState.Valid, LicenseValidator.Evaluate(info, ThisPc, Now).State);
            // The product's own key did not sign it.
            Assert.Null(LicenseCodec.Verify(read, LicensePublicKey.Parameters));
        }

        [Fact]
        public void A_licence_that_does_not_verify_gives_null()
        {
            var good = TestSigning.Sign(Info());
            var changed = TestSigning.Sign(Info());
            // The envelope keeps the signature made for the original payload, but its payload is
            // replaced by one that adds a hash, so the two no longer match.
            changed.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(LicenseJson.Serialize(Info(i => i.MachineHashes.Add("h3")))));

            Assert.NotNull(LicenseCodec.Verify(good, TestSigning.PublicKey));
            Assert.Null(LicenseCodec.Verify(changed, TestSigning.PublicKey));
            // An envelope signed with format 101 is refused as well, so Verify checks the format
            // field and not only the signature.
            Assert.Null(LicenseCodec.Verify(TestSigning.Sign(Info(), format: 101), TestSigning.PublicKey));
            // Bad base64, an empty signature, a null envelope and text that is not a licence all
            // give null rather than throwing.
            Assert.Null(LicenseCodec.Verify(new SignedLicense { Payload = "not base64!", Signature = good.Signature }, TestSigning.PublicKey));
            Assert.Null(LicenseCodec.Verify(new SignedLicense { Payload = good.Payload, Signature = "" }, TestSigning.PublicKey));
            Assert.Null(LicenseCodec.Verify(null, TestSigning.PublicKey));
            Assert.Null(LicenseCodec.Deserialize("this is no licence"));
            Assert.Null(LicenseCodec.Deserialize(null));
        }

        [Theory]
        [InlineData(2.0, null, LicenseState.ClockTampered)]    // the clock is two days behind the last run
        [InlineData(0.5, null, LicenseState.Valid)]          // within the one-day allowance
        [InlineData(null, 2.0, LicenseState.ClockTampered)]    // issued two days "in the future"
        [InlineData(null, 0.5, LicenseState.Valid)]
        public void A_clock_set_back_is_caught(double? lastSeenAheadDays, double? issuedAheadDays, LicenseState expected)
        {
            // Traced: a last run two days after Now means the clock has moved back 48 hours, which
            // is beyond the allowance, so the state is ClockTampered. Half a day back stays within
            // the allowance.
            var info = Info(i => { if (issuedAheadDays.HasValue) i.IssuedAtUtc = Now.AddDays(issuedAheadDays.Value); });
            var lastSeen = lastSeenAheadDays.HasValue ? Now.AddDays(lastSeenAheadDays.Value) : (DateTime?)null;

            Assert.Equal(expected, LicenseValidator.Evaluate(info, ThisPc, Now, lastSeen).State);
        }

        [Theory]
        [InlineData("", LicenseState.WrongMachine)]           // no hash in the licence can never match
        [InlineData("h2", LicenseState.Valid)]
        [InlineData("x1", LicenseState.WrongMachine)]
        [InlineData("H1,x2,h3", LicenseState.Valid)]          // two of three, case ignored
        [InlineData("h1,x2,x3", LicenseState.WrongMachine)]   // one of three is not enough
        public void The_licence_must_name_this_machine(string hashes, LicenseState expected)
        {
            // ThisPc has h1, h2 and h3. When the licence lists one hash, a single match is enough.
            // When it lists three, two matches pass and one fails. An empty list matches nothing.
            var info = Info(i => i.MachineHashes = new List<string>(hashes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)));

            var check = LicenseValidator.Evaluate(info, ThisPc, Now);

            Assert.Equal(expected, check.State);
            Assert.Equal(expected == LicenseState.Valid, check.IsUsable);
        }

        [Fact]
        public void Expiry_refresh_and_the_valid_messages()
        {
            var trialEnded = LicenseValidator.Evaluate(Info(i => { i.IsTrial = true; i.ValidUntilUtc = Now.AddDays(-1); }), ThisPc, Now);
            Assert.Equal(LicenseState.Expired, trialEnded.State);
            Assert.Equal("Your trial has ended. Enter a license key to continue.", trialEnded.Message);
            // DaysLeft turns negative once the end date has passed, so an end one day ago gives
            // -1.
            Assert.Equal(-1, trialEnded.DaysLeft);

            var ended = Now.AddDays(-3);
            var paidEnded = LicenseValidator.Evaluate(Info(i => i.ValidUntilUtc = ended), ThisPc, Now);
            Assert.Equal(LicenseState.Expired, paidEnded.State);
            // The end date is converted to local time and shown as day-month-year.
            Assert.Equal(string.Format("Your license ended on {0:dd-MMM-yyyy}. Renew it to continue.", ended.ToLocalTime()), paidEnded.Message);

            // Expired and on another machine: the machine is reported.
            Assert.Equal(LicenseState.WrongMachine, LicenseValidator.Evaluate(Info(i => { i.ValidUntilUtc = ended; i.MachineHashes.Clear(); }), ThisPc, Now).State);

            var overdue = LicenseValidator.Evaluate(Info(i => i.RefreshBeforeUtc = Now.AddMinutes(-1)), ThisPc, Now);
            Assert.Equal(LicenseState.RefreshOverdue, overdue.State);
            // A refresh date one minute in the past makes the licence unusable, even though it is
            // still within its validity.
            Assert.False(overdue.IsUsable);

            var trial = LicenseValidator.Evaluate(Info(i => { i.IsTrial = true; i.ValidUntilUtc = Now.AddDays(3.5); }), ThisPc, Now);
            // 3.5 days left is shown as 4, so part of a day rounds up.
            Assert.Equal("Trial - 4 day(s) left.", trial.Message);
            var paid = LicenseValidator.Evaluate(Info(), ThisPc, Now);
            Assert.Equal(string.Format("Licensed to Asha Traders until {0:dd-MMM-yyyy}.", Now.AddDays(100).ToLocalTime()), paid.Message);
            Assert.Equal(100, paid.DaysLeft);
            // A null ValidUntilUtc means the licence has no end: the message carries no date and
            // DaysLeft is null.
            var lifetime = LicenseValidator.Evaluate(Info(i => i.ValidUntilUtc = null), ThisPc, Now);
            Assert.Equal("Licensed to Asha Traders.", lifetime.Message);
            Assert.Null(lifetime.DaysLeft);

            var damaged = LicenseValidator.Evaluate(null, ThisPc, Now);
            // A null LicenseInfo, which is what Verify returns for anything that fails, is judged
            // Tampered.
            Assert.Equal(LicenseState.Tampered, damaged.State);
        }

        [Fact]
        public void CheckLocal_reports_a_missing_and_a_foreign_licence_file()
        {
            // The cases below expect no licence to be found, so the test stops at once if an
            // all-users licence file already exists.
            Assert.False(File.Exists(LicenseEndpoints.LicenseFilePath), "An all-users licence file is in the way: " + LicenseEndpoints.LicenseFilePath);
            using (var user = new UserDataFolder())
            {
                var monitor = new LicenseMonitor("Tests", "1.0", "http://127.0.0.1:9/", () => ThisPc);

                var missing = monitor.CheckLocal();
                Assert.Equal(LicenseState.Missing, missing.State);
                Assert.Null(monitor.Signed);
                Assert.False(monitor.IsUsable);

                // Signed with the tests' key, not the product's: the file is read but does not verify.
                user.WriteLicense(LicenseCodec.Serialize(TestSigning.Sign(Info())));
                var foreign = monitor.CheckLocal();
                Assert.Equal(LicenseState.Tampered, foreign.State);
                // Signed is set as soon as the file parses, even though the file failed
                // verification. Local holds the same result object that CheckLocal returned, and
                // Summary repeats its message.
                Assert.NotNull(monitor.Signed);
                Assert.Same(foreign, monitor.Local);
                Assert.Equal(foreign.Message, monitor.Summary);

                user.WriteLicense("{ not json");
                // A file that is not JSON is also reported as Tampered, not as Missing.
                Assert.Equal(LicenseState.Tampered, monitor.CheckLocal().State);
            }
        }
    }
}
