/*
 * Tests recovery grants. A grant from Grant is signed with TestSigning and checked by
 * RecoveryCodec.Verify for its signature, format 101 and a known purpose. RecoveryCodec.Problem
 * then judges it against the licence, this PC's hashes, the expected purpose, the time and the
 * nonce, and returns null when it may be used or the first failing message in a fixed order. The
 * last test sends one request through RecoveryApi to the license server fixture that the class
 * shares, to a path that fixture does not serve, and to a port where nothing listens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ElraTro.Licensing;
using ElraTro.Tests.Support;
using Xunit;

namespace ElraTro.Tests
{
    public class RecoveryTests : IClassFixture<LicenseServerStandIn>
    {
        /// <summary>
        /// All times are UTC and measured from this instant; Problem checks one minute after it
        /// unless told otherwise.
        /// </summary>
        private static readonly DateTime Noon = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The machine the grants are checked against; Grant's default list shares h1 and h2 with
        /// it.
        /// </summary>
        private static readonly MachineIdentity ThisPc = new MachineIdentity { Name = "PC1", Hashes = new List<string> { "h1", "h2", "h3" } };
        private static readonly LicenseInfo Licence = new LicenseInfo { LicenseId = "L-9", ActivationId = "A-9", LicenseKey = "ERPC-K" };
        private readonly LicenseServerStandIn _server;

        public RecoveryTests(LicenseServerStandIn server) => _server = server;

        /// <summary>
        /// As built, the grant passes Problem: its ids match Licence, it shares two hashes with
        /// ThisPc, and it expires one Lifetime after Noon. The change callback lets a test alter
        /// fields before the grant is returned or signed.
        /// </summary>
        private static RecoveryGrant Grant(Action<RecoveryGrant> change = null)
        {
            var grant = new RecoveryGrant
            {
                GrantId = "G-1", LicenseId = "L-9", ActivationId = "A-9", Nonce = "n-1",
                Purpose = RecoveryPurposes.ResetOwnerPassword, Method = "otp",
                MachineHashes = new List<string> { "h1", "h2", "x" },
                IssuedAtUtc = Noon, ExpiresAtUtc = Noon + RecoveryCodec.Lifetime,
            };
            change?.Invoke(grant);
            return grant;
        }

        /// <summary>
        /// Always checks for the owner-password purpose on ThisPc; an explicit null nonce means no
        /// nonce is expected.
        /// </summary>
        private static string Problem(RecoveryGrant grant, DateTime? now = null, string nonce = "n-1", LicenseInfo licence = null) =>
            RecoveryCodec.Problem(grant, licence ?? Licence, ThisPc, RecoveryPurposes.ResetOwnerPassword, now ?? Noon.AddMinutes(1), nonce);

        [Fact]
        public void A_signed_grant_for_this_licence_and_machine_lets_the_owner_in()
        {
            var grant = RecoveryCodec.Verify(TestSigning.Sign(Grant(), format: 101), TestSigning.PublicKey);

            Assert.Equal("G-1", grant.GrantId);
            Assert.Equal(Noon, grant.IssuedAtUtc);
            Assert.Null(Problem(grant));
        }

        [Fact]
        public void Only_a_genuine_grant_for_a_known_purpose_verifies()
        {
            var changed = TestSigning.Sign(Grant(), format: 101);
            // Keeps the signature made over the first grant but replaces the payload with one that
            // has an extra hash, so the signature no longer covers the content.
            changed.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(LicenseJson.Serialize(Grant(g => g.MachineHashes.Add("h3")))));

            Assert.Null(RecoveryCodec.Verify(TestSigning.Sign(Grant()), TestSigning.PublicKey));                 // a licence's format
            Assert.Null(RecoveryCodec.Verify(changed, TestSigning.PublicKey));
            Assert.Null(RecoveryCodec.Verify(TestSigning.Sign(Grant(g => g.Purpose = "resetownerpassword"), 101), TestSigning.PublicKey));
            Assert.Null(RecoveryCodec.Verify(TestSigning.Sign(Grant(g => g.GrantId = ""), 101), TestSigning.PublicKey));
            Assert.Null(RecoveryCodec.Verify(new SignedLicense { Format = 101, Payload = "%%", Signature = "%%" }, TestSigning.PublicKey));
            // A correct grant checked with the licence public key instead of the test key is
            // refused.
            Assert.Null(RecoveryCodec.Verify(TestSigning.Sign(Grant(), 101), LicensePublicKey.Parameters));
        }

        [Fact]
        public void Each_check_of_a_grant_in_its_order()
        {
            Assert.Equal("The recovery answer is not genuine. Ask for a new OTP or PIN.", Problem(null));
            Assert.Equal("This PC has no valid ElraTro licence, so access cannot be recovered here.",
                RecoveryCodec.Problem(Grant(), null, ThisPc, RecoveryPurposes.ResetOwnerPassword, Noon));
            // A grant wrong in purpose and in everything after it is reported for its purpose.
            Assert.Equal("The recovery answer was made for something else. Start again.",
                Problem(Grant(g => { g.Purpose = RecoveryPurposes.OpenSupportAccess; g.Nonce = "other"; g.LicenseId = "L-0"; })));
            // Nonces compare with case, so N-1 differs from n-1, and the nonce is reported ahead
            // of the wrong licence id.
            Assert.Equal("The recovery answer does not belong to this request. Start again.", Problem(Grant(g => { g.Nonce = "N-1"; g.LicenseId = "L-0"; })));
            Assert.Null(Problem(Grant(g => g.Nonce = "other"), nonce: null));   // no nonce expected, none compared
            Assert.Equal("The recovery answer is for another licence or computer.", Problem(Grant(g => { g.ActivationId = "A-0"; g.MachineHashes.Clear(); })));
            // Licence and activation ids compare without case.
            Assert.Null(Problem(Grant(g => { g.LicenseId = "l-9"; g.ActivationId = "a-9"; })));
            // One shared hash out of three is not enough, and the machine is reported before the
            // expiry that this grant has also reached.
            Assert.Equal("The recovery answer is for another computer.", Problem(Grant(g => { g.MachineHashes = new List<string> { "h1", "x", "y" }; g.ExpiresAtUtc = Noon; })));
            Assert.Equal("The recovery answer is for another computer.", Problem(Grant(g => g.MachineHashes.Clear())));
            // A hash listed twice still fails the machine check.
            Assert.Equal("The recovery answer is for another computer.", Problem(Grant(g => g.MachineHashes = new List<string> { "h1", "h1" })));
            // A single hash that matches h3 in another case passes.
            Assert.Null(Problem(Grant(g => g.MachineHashes = new List<string> { "H3" })));
        }

        [Theory]
        [InlineData(15, null)]                                                      // exactly at expiry
        [InlineData(16, "The recovery answer has expired. Start again.")]
        [InlineData(-9, null)]                                                      // the clock may be behind...
        [InlineData(-11, "This PC's clock is wrong. Correct the date and time and start again.")]  // ...by up to 10 minutes
        public void A_grant_is_good_for_its_lifetime_with_ten_minutes_of_clock_allowance(int minutesAfterIssue, string expected)
        {
            // By these cases Lifetime is 15 minutes: 15 minutes after issue passes and 16 has
            // expired, while a clock 9 minutes behind issue passes and 11 behind is reported as a
            // wrong clock.
            Assert.Equal(expected, Problem(Grant(), Noon.AddMinutes(minutesAfterIssue)));
        }

        [Fact]
        public void Nonces_are_fresh_and_url_safe()
        {
            // Each of 50 nonces must be 24 URL-safe base64 characters, and no two may be equal.
            var nonces = Enumerable.Range(0, 50).Select(_ => RecoveryCodec.NewNonce()).ToList();

            Assert.All(nonces, n => Assert.Matches("^[A-Za-z0-9_-]{24}$", n));
            Assert.Equal(nonces.Count, nonces.Distinct().Count());
        }

        [Fact]
        public async Task The_stand_in_refuses_recovery_and_other_answers_are_errors()
        {
            var request = new RecoveryRequest
            {
                Method = "pin", Pin = "1234", Purpose = RecoveryPurposes.OpenSupportAccess, Nonce = RecoveryCodec.NewNonce(),
                License = TestSigning.Sign(Licence), Machine = ThisPc,
            };

            // The fixture refuses the request, so Grant is null and Error names the purpose,
            // method, licence key and machine name.
            var refused = await RecoveryApi.RequestAsync(_server.Url, request);
            Assert.Null(refused.Grant);
            Assert.Contains("Access (OpenSupportAccess, by pin) was not recovered for the licence ERPC-K on PC1", refused.Error);

            // A path the server does not answer gives the unexpected-reply message with the status
            // code.
            Assert.Equal("The license server sent an unexpected reply (404). Update ElraTro or try again later.",
                (await RecoveryApi.RequestAsync(_server.Url + "elsewhere/", request)).Error);

            // FreePort gives a port with no listener, so the connection fails; the error names
            // that address, says a test licence server is set, and leaves out the internet hint.
            var nobody = "http://127.0.0.1:" + LicenseServerStandIn.FreePort();
            var unreachable = await RecoveryApi.RequestAsync(nobody + "/", request);
            Assert.StartsWith("Could not reach the licence server (" + nobody + "): ", unreachable.Error);
            Assert.Contains("This PC is set to use the TEST licence server " + nobody + " (", unreachable.Error);
            Assert.DoesNotContain("Recovering access needs the internet", unreachable.Error);
        }
    }
}
