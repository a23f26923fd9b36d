/*
 * Drives LicenseApiClient and LicenseMonitor over HTTP. One LicenseServerStandIn is shared across
 * the class through IClassFixture and answers every licence call with a refusal. Other tests use a
 * FeedHttpServer that serves canned files, a free port with no listener, or a TcpListener that
 * never answers, so that the error text for each kind of failure is fixed. The monitor tests check
 * that a server answer survives a later outage and that overlapping check-ins do not run together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ElraTro.Licensing;
using ElraTro.Tests.Support;
using Xunit;

namespace ElraTro.Tests
{
    public class LicenseServerClientTests : IClassFixture<LicenseServerStandIn>
    {
        private static readonly MachineIdentity ThisPc = new MachineIdentity { Name = "PC1", Hashes = new List<string> { "h1", "h2" } };
        private readonly LicenseServerStandIn _server;

        public LicenseServerClientTests(LicenseServerStandIn server) => _server = server;

        /// <summary>
        /// A licence signed with the tests' key for ThisPc's hashes, used as the payload of
        /// refresh, release and check-in requests.
        /// </summary>
        private static SignedLicense Envelope() =>
            TestSigning.Sign(new LicenseInfo { LicenseId = "L-7", LicenseKey = "ERPC-TEST1-TEST2", MachineHashes = ThisPc.Hashes });

        [Fact]
        public async Task Every_licence_request_is_refused_by_the_stand_in()
        {
            var key = LicenseKeyFormat.Generate();
            using (var api = new LicenseApiClient(_server.Url))
            {
                var activate = await api.ActivateAsync(new ActivationRequest { LicenseKey = key, Machine = ThisPc, AppVersion = "1.0" });
                var trial = await api.StartTrialAsync(new ActivationRequest { Machine = ThisPc });
                var refresh = await api.RefreshAsync(new RefreshRequest { License = Envelope(), Machine = ThisPc });
                var deactivate = await api.DeactivateAsync(new RefreshRequest { License = Envelope(), Machine = ThisPc });

                // Each refusal names the key, the machine name and the number of hashes sent, here
                // 2, and no call returns a licence.
                Assert.Contains("The licence key " + key + " was not activated on PC1 (2 machine hashes)", activate.Error);
                Assert.Contains("No trial was started on PC1", trial.Error);
                Assert.Contains("The licence ERPC-TEST1-TEST2 was not refreshed", refresh.Error);
                Assert.Contains("The licence ERPC-TEST1-TEST2 was not released", deactivate.Error);
                foreach (var answer in new[] { activate, trial, refresh, deactivate })
                    Assert.Null(answer.License);

                var checkIn = await api.CheckInAsync(new CheckInRequest { License = Envelope(), Machine = ThisPc, Product = "Tests", AppVersion = "2.1" });
                Assert.False(checkIn.Ok);
                Assert.Equal("refused", checkIn.Status);
                Assert.Contains("ERPC-TEST1-TEST2 of Tests 2.1 on PC1", checkIn.Message);
                // A refusal still counts as an answer, so Ok is false while NetworkError stays
                // null.
                Assert.Null(checkIn.NetworkError);

                var support = await api.SupportAsync(new SupportRequest { Action = "list", License = Envelope() });
                Assert.False(support.Ok);
                // The support error quotes the action that was requested.
                Assert.Contains("'list'", support.Error);
            }
        }

        [Fact]
        public async Task A_request_for_a_one_time_password_is_the_servers_answer()
        {
            // The first answer to a key that needs an OTP: a challenge, with no licence and no error.
            var folder = Path.Combine(Path.GetTempPath(), "elratro-otp-" + Guid.NewGuid().ToString("N"));
            // A temporary folder with a unique name holds the canned answer, and it is deleted in
            // finally even when an assertion fails.
            Directory.CreateDirectory(Path.Combine(folder, "api"));
            // FeedHttpServer gives the contents of this file as the answer under api/activate.
            File.WriteAllText(Path.Combine(folder, "api", "activate"), "{\"otpRequired\":true,\"challengeId\":\"c-1\",\"maskedMobile\":\"98******10\"}");
            try
            {
                using (var feed = new FeedHttpServer(folder))
                using (var api = new LicenseApiClient(feed.Url))
                {
                    var answer = await api.ActivateAsync(new ActivationRequest { LicenseKey = LicenseKeyFormat.Generate(), Machine = ThisPc });
                    // An OTP challenge is not an error: Error stays null, and the challenge fields
                    // come through for the next step.
                    Assert.Null(answer.Error);
                    Assert.True(answer.OtpRequired);
                    Assert.Equal("c-1", answer.ChallengeId);
                    Assert.Equal("98******10", answer.MaskedMobile);
                }
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public async Task A_server_that_is_not_there_and_one_that_never_answers()
        {
            // FreePort gives a port with nothing listening on it, so each connection is refused.
            var nobody = "http://127.0.0.1:" + LicenseServerStandIn.FreePort() + "/";
            using (var api = new LicenseApiClient(nobody))
            {
                var activate = await api.ActivateAsync(new ActivationRequest());
                Assert.StartsWith("Could not reach the license server (127.0.0.1): ", activate.Error);
                // The activation error also names the configured server, with its trailing slash
                // removed, as a TEST licence server.
                Assert.Contains(". Check the internet connection, or use offline activation. This PC is set to use the TEST licence server " + nobody.TrimEnd('/'), activate.Error);

                var checkIn = await api.CheckInAsync(new CheckInRequest());
                Assert.StartsWith("Could not reach the license server (127.0.0.1): ", checkIn.NetworkError);
                Assert.Contains("TEST licence server", checkIn.NetworkError);

                var support = await api.SupportAsync(new SupportRequest());
                Assert.StartsWith("Could not reach the licence server (127.0.0.1): ", support.Error);
                // The support call spells licence with a c and leaves out the server note.
                Assert.DoesNotContain("TEST licence server", support.Error);
            }

            // Connections are queued by the listener but nothing ever answers them.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port. After Start, connections succeed but
            // nothing ever reads them, so only the 300 ms timeout ends each request.
            silent.Start();
            try
            {
                using (var api = new LicenseApiClient("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, TimeSpan.FromMilliseconds(300)))
                {
                    // Each kind of call words its timeout differently: refresh adds advice,
                    // check-in puts a bare sentence into NetworkError, and support spells licence
                    // with a c.
                    Assert.Equal("The license server did not answer in time. Check the internet connection and try again.", (await api.RefreshAsync(new RefreshRequest())).Error);
                    Assert.Equal("The license server did not answer in time.", (await api.CheckInAsync(new CheckInRequest())).NetworkError);
                    Assert.Equal("The licence server did not answer in time. Check the internet connection.", (await api.SupportAsync(new SupportRequest())).Error);
                }
            }
            finally { silent.Stop(); }
        }

        [Fact]
        public async Task An_answer_that_is_not_json_is_reported_by_its_status()
        {
            // Under an unknown path the stand-in answers 404 with plain text.
            using (var api = new LicenseApiClient(_server.Url + "elsewhere"))
            {
                // With no JSON body to read, the client falls back on the HTTP status. Activation
                // calls the 404 a refusal, check-in calls it an unexpected answer, and support
                // reports that the desk is not available.
                Assert.Equal("The license server refused the request (404).", (await api.ActivateAsync(new ActivationRequest())).Error);
                Assert.Equal("The license server gave an unexpected answer (404).", (await api.CheckInAsync(new CheckInRequest())).NetworkError);
                Assert.Equal("The support desk is not available on the licence server yet.", (await api.SupportAsync(new SupportRequest())).Error);
            }
        }

        [Fact]
        public async Task The_monitor_keeps_the_servers_answer_through_an_outage()
        {
            // A separate LicenseServerStandIn is created here so that disposing it below leaves
            // the shared fixture running.
            using (var user = new UserDataFolder())
            using (var server = new LicenseServerStandIn())
            {
                var monitor = new LicenseMonitor("Tests", "1.0", server.Url, () => ThisPc);
                // No licence file: nothing to check in with, the server is not asked.
                Assert.False(await monitor.CheckInAsync("start", true, CancellationToken.None));
                Assert.Null(monitor.Server);

                user.WriteLicense(LicenseCodec.Serialize(Envelope()));
                // With a licence file in place, the forced check-in reaches the server and returns
                // true. The server's refusal becomes the Server answer, blocks the monitor and
                // supplies the Summary.
                Assert.True(await monitor.CheckInAsync("start", true, CancellationToken.None));
                Assert.Equal("refused", monitor.Server.Status);
                Assert.True(monitor.BlockedByServer);
                Assert.Equal(monitor.Server.Message, monitor.Summary);
                var answeredAt = monitor.LastServerAnswerUtc;
                Assert.NotNull(answeredAt);

                // Within the interval an unforced call does not go out.
                Assert.False(await monitor.CheckInAsync("again", false, CancellationToken.None));
                Assert.Equal(answeredAt, monitor.LastServerAnswerUtc);

                server.Dispose();
                // Once the server is gone, a forced check-in returns false and records the network
                // error, but the earlier refusal, the block it causes and the time of that answer
                // are all kept.
                Assert.False(await monitor.CheckInAsync("again", true, CancellationToken.None));
                Assert.StartsWith("Could not reach the license server", monitor.LastNetworkError);
                Assert.Equal("refused", monitor.Server.Status);
                Assert.True(monitor.BlockedByServer);
                Assert.Equal(answeredAt, monitor.LastServerAnswerUtc);
            }
        }

        [Fact]
        public async Task Only_one_check_in_runs_at_a_time()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                using (var user = new UserDataFolder())
                using (var cts = new CancellationTokenSource())
                {
                    user.WriteLicense(LicenseCodec.Serialize(Envelope()));
                    var monitor = new LicenseMonitor("Tests", "1.0", "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, () => ThisPc);

                    // This call hangs on the silent listener and stays pending until cts is
                    // cancelled.
                    var first = monitor.CheckInAsync("one", true, cts.Token);
                    var second = monitor.CheckInAsync("two", true, CancellationToken.None);
                    // While the first check-in is still running, the second returns false at once,
                    // without waiting for it.
                    Assert.True(second.IsCompleted);
                    Assert.False(await second);
                    Assert.False(first.IsCompleted);

                    cts.Cancel();
                    Assert.False(await first);
                    // The cancelled check-in is reported with the same text as a timeout, and no
                    // server answer is recorded.
                    Assert.Equal("The license server did not answer in time.", monitor.LastNetworkError);
                    Assert.Null(monitor.Server);
                }
            }
            finally { silent.Stop(); }
        }
    }
}
