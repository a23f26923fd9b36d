using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.Licensing;
using ElraTro.Tests.Support;
using ElraTro.WebSetup.App;
using ElraTro.WebSetup.Pages;
using Xunit;

namespace ElraTro.Tests
{
    /// <summary>
    /// Issue 4: ElraTro Setup builds and starts. The window and its licence page run against the
    /// licence server stand-in (which refuses everything); no licence is ever made.
    /// </summary>
    public class WizardTests : IClassFixture<LicenseServerStandIn>, IDisposable
    {
        private static readonly string FeedFolder = Repo.File("stubs", "Installer", "bin", "feed");
        private readonly string _feedBefore = Environment.GetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED");
        private readonly LicenseServerStandIn _server;

        public WizardTests(LicenseServerStandIn server)
        {
            _server = server;
            // SetupContext loads the feed at once: the stand-in's folder, never the real server.
            Environment.SetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED", FeedFolder);
        }

        public void Dispose() => Environment.SetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED", _feedBefore);

        /// <summary>The setup window as Program.Main builds it, shown on the window thread.</summary>
        private WizardForm OpenWindow(out SetupContext ctx)
        {
            ctx = new SetupContext(_server.Url);
            var window = new WizardForm(ctx, Program.CreatePages(ctx));
            window.Show();
            return window;
        }

        private static LicensePage LicensePageOf(Form window) => UiThread.All(window).OfType<LicensePage>().Single();

        /// <summary>Waits until the page has read the hardware identity (the status line goes away).</summary>
        private static Task IdentityRead(LicensePage page) =>
            UiThread.Until(() => !UiThread.Shows(page, "Reading this computer's hardware identity..."), "the hardware identity");

        private static Button Next(Form window) => (Button)UiThread.All(window).Single(c => c is Button && (c.Text == "Activate" || c.Text == "Next"));

        [Fact]
        public void The_window_opens_on_the_license_page_with_the_steps_and_the_test_mode_banner()
        {
            UiThread.Run(async () =>
            {
                using var window = OpenWindow(out var ctx);
                var page = LicensePageOf(window);
                await IdentityRead(page);

                Assert.True(UiThread.Shows(window, "Activate your license"));
                var steps = UiThread.Texts(window).Where(t => t.StartsWith("›") || t.StartsWith(" ") || t.StartsWith("✓")).Select(t => t.Trim(' ', '›', '✓')).ToList();
                // Reinstall and LAN client pages do not apply to a fresh standalone setup.
                Assert.Equal(new[] { "License", "Installation", "Computer role", "Install location", "Database", "System check", "Ready", "Installing", "Finish" }, steps);
                Assert.True(UiThread.Shows(page, "Test mode - this PC uses the test licence server " + _server.Url.TrimEnd('/')));
                Assert.True(UiThread.Shows(page, "Chosen with --license-server for this setup."));
                Assert.False(UiThread.All(page).Any(c => c is Label && c.Visible && c.Text.StartsWith("Could not read this computer's hardware identity")));
                Assert.False(Next(window).Enabled);
                // With the identity read, a key is all Activate needs.
                UiThread.All(page).OfType<TextBox>().First(b => b.MaxLength == 32).Text = "X";
                Assert.True(Next(window).Enabled);
                Assert.False(ctx.MachineTask.Result.Hashes.Count == 0);
            });
        }
    }
}
