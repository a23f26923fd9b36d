/*
 * Pins down how LicenseJson and LicenseEndpoints behave, as the licensing code relies on them.
 * Absent JSON members read back as fixed defaults, and dates travel as UTC instants whatever zone
 * the sender wrote. Environment variables and the default server URL decide which licence server
 * and feed are used, and whether the test-server hint appears.
 */
using System;
using System.Collections.Generic;
using ElraTro.Licensing;
using Xunit;

namespace ElraTro.Tests
{
    public class WireFormatTests
    {
        [Fact]
        public void Members_missing_from_json_read_back_as_the_hooks_set_them()
        {
            // Only licenseId is given, so Edition falls back to "Standard", strings to "",
            // collections to empty rather than null, MaxWebUsers stays null and IssuedAtUtc is
            // DateTime.MinValue.
            var info = LicenseJson.Deserialize<LicenseInfo>("{\"licenseId\":\"L-1\"}");
            Assert.Equal("L-1", info.LicenseId);
            Assert.Equal("Standard", info.Edition);
            Assert.Equal("", info.Customer);
            Assert.Empty(info.Modules);
            Assert.Empty(info.MachineHashes);
            Assert.Null(info.MaxWebUsers);
            Assert.Equal(DateTime.MinValue, info.IssuedAtUtc);

            var signed = LicenseJson.Deserialize<SignedLicense>("{}");
            Assert.Equal(1, signed.Format);
            Assert.Equal("", signed.Payload);

            var activation = LicenseJson.Deserialize<ActivationRequest>("{}");
            Assert.Empty(activation.Machine.Hashes);
            Assert.Equal("", activation.Machine.Name);
            Assert.Empty(activation.Hardware);
            Assert.Equal("", activation.LicenseKey);

            Assert.Equal("", LicenseJson.Deserialize<RefreshRequest>("{}").License.Payload);
            // Unlike the nested objects above, a missing License stays null rather than becoming
            // an empty instance.
            var checkIn = LicenseJson.Deserialize<CheckInRequest>("{}");
            Assert.Null(checkIn.License);
            Assert.Equal("", checkIn.Product);
            Assert.NotNull(LicenseJson.Deserialize<SupportRequest>("{}").Machine);
            Assert.Empty(LicenseJson.Deserialize<RecoveryGrant>("{}").MachineHashes);
            Assert.Equal("", LicenseJson.Deserialize<RecoveryRequest>("{}").Nonce);

            // Without a hook: a reply with no status is no server answer.
            var reply = LicenseJson.Deserialize<CheckInResponse>("{\"ok\":true}");
            Assert.True(reply.Ok);
            Assert.Null(reply.Status);
        }

        [Fact]
        public void Dates_travel_as_utc_instants()
        {
            var issued = new DateTime(2026, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc);
            // ValidUntilUtc is passed in local time; the assertions below show it still comes back
            // as the same UTC instant with Kind Utc.
            var json = LicenseJson.Serialize(new LicenseInfo { IssuedAtUtc = issued, ValidUntilUtc = issued.AddDays(1).ToLocalTime() });

            Assert.Contains("\"issuedAtUtc\":\"2026-01-02T03:04:05.678Z\"", json);
            var back = LicenseJson.Deserialize<LicenseInfo>(json);
            Assert.Equal(issued, back.IssuedAtUtc);
            Assert.Equal(DateTimeKind.Utc, back.IssuedAtUtc.Kind);
            Assert.Equal(issued.AddDays(1), back.ValidUntilUtc);
            Assert.Equal(DateTimeKind.Utc, back.ValidUntilUtc.Value.Kind);

            // An offset, and no zone at all (taken as UTC), from another sender.
            var other = LicenseJson.Deserialize<RecoveryGrant>("{\"issuedAtUtc\":\"2026-01-02T08:34:05.678+05:30\",\"expiresAtUtc\":\"2026-01-02T03:19:05\"}");
            // 08:34:05.678 at +05:30, minus 5 h 30 min, is 03:04:05.678 UTC, the same instant as
            // issued.
            Assert.Equal(issued, other.IssuedAtUtc);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 19, 5, DateTimeKind.Utc), other.ExpiresAtUtc);
            // The zoneless 03:19:05 keeps its clock time and is only labelled UTC, not shifted by
            // this machine's offset.
            Assert.Equal(DateTimeKind.Utc, other.ExpiresAtUtc.Kind);
        }

        [Fact]
        public void The_environment_points_the_program_at_a_test_server_and_feed()
        {
            var server = Environment.GetEnvironmentVariable("ELRATRO_LICENSE_SERVER");
            var feed = Environment.GetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED");
            // These variables are process-wide, so the saved values go back in finally even when
            // an assertion fails.
            try
            {
                Environment.SetEnvironmentVariable("ELRATRO_LICENSE_SERVER", "http://127.0.0.1:5000/");
                Environment.SetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED", "/srv/feed");
                Assert.Equal("http://127.0.0.1:5000/", LicenseEndpoints.LicenseServer);
                Assert.Equal("/srv/feed", LicenseEndpoints.DownloadFeed);

                // An empty string and an unset variable both count as absent, so each getter falls
                // back to its default.
                Environment.SetEnvironmentVariable("ELRATRO_LICENSE_SERVER", "");
                Environment.SetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED", null);
                Assert.Equal(LicenseEndpoints.DefaultLicenseServer, LicenseEndpoints.LicenseServer);
                Assert.Equal(LicenseEndpoints.DefaultDownloadFeed, LicenseEndpoints.DownloadFeed);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELRATRO_LICENSE_SERVER", server);
                Environment.SetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED", feed);
            }
        }

        [Fact]
        public void Any_server_but_the_default_is_a_test_server_and_gets_the_hint()
        {
            var def = LicenseEndpoints.DefaultLicenseServer;
            // The check ignores case and trailing slashes and treats null or blank as unset, so
            // all four mean the default server and get no hint.
            foreach (var url in new[] { def, def.ToUpperInvariant() + "//", null, "  " })
            {
                Assert.False(LicenseEndpoints.UsesTestServer(url), url);
                Assert.Equal("", LicenseEndpoints.UnreachableHint(url));
            }
            foreach (var url in new[] { "http://127.0.0.1:5000/", def + "/test" })
            {
                Assert.True(LicenseEndpoints.UsesTestServer(url), url);
                Assert.StartsWith(" This PC is set to use the TEST licence server " + url.TrimEnd('/') + " (ELRATRO_LICENSE_SERVER",
                    LicenseEndpoints.UnreachableHint(url));
            }
        }
    }
}
