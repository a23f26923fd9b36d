/*
 * Builds the whole setup window the way Program.CreatePages does and drives its licence page
 * against the fixture's licence server, which refuses every request. Each test opens the window
 * and waits for the hardware identity to be read. It then types a key, trial details or contact
 * details, or loads a file, and checks the messages and whether the forward button is enabled. The
 * file chooser is armed before the click that opens it and awaited afterwards.
 */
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
    /// ElraTro Setup builds and starts. The window and its licence page run against the
    /// licence server stand-in (which refuses everything); no licence is ever made.
    /// </summary>
    public class WizardTests : IClassFixture<LicenseServerStandIn>, IDisposable
    {
        /// <summary>
        /// Each test instance gets its own sandbox named "wizard"; its Temp folder holds the files
        /// the offline test loads.
        /// </summary>
        private readonly SetupSandbox _sandbox = new SetupSandbox("wizard");
        /// <summary>
        /// A class fixture shared by all tests here; its Url is handed to every SetupContext.
        /// </summary>
        private readonly LicenseServerStandIn _server;

        public WizardTests(LicenseServerStandIn server)
        {
            _server = server;
        }

        public void Dispose() => _sandbox.Dispose();

        /// <summary>The setup window as Program.Main builds it, shown on the window thread.</summary>
        private WizardForm OpenWindow(out SetupContext ctx)
        {
            // This Url is the one the test-mode banner later quotes.
            ctx = new SetupContext(_server.Url);
            var window = new WizardForm(ctx, Program.CreatePages(ctx));
            window.Show();
            return window;
        }

        private static LicensePage LicensePageOf(Form window) => UiThread.All(window).OfType<LicensePage>().Single();

        /// <summary>Waits until the page has read the hardware identity (the status line goes away).</summary>
        private static Task IdentityRead(LicensePage page) =>
            UiThread.Until(() => !UiThread.Shows(page, "Reading this computer's hardware identity..."), "the hardware identity");

        /// <summary>
        /// Found by caption: Activate or Next, depending on the option chosen on the licence page.
        /// </summary>
        private static Button Next(Form window) => (Button)UiThread.All(window).Single(c => c is Button && (c.Text == "Activate" || c.Text == "Next"));

        /// <summary>
        /// With no option changed, the window opens on the licence page with the full step list and
        /// a banner naming the test server. Activate needs only a key, and Cancel closes the
        /// window.
        /// </summary>
        [Fact]
        public void The_window_opens_on_the_license_page_with_the_steps_and_the_test_mode_banner()
        {
            UiThread.Run(async () =>
            {
                using var window = OpenWindow(out var ctx);
                var page = LicensePageOf(window);
                await IdentityRead(page);

                Assert.True(UiThread.Shows(window, "Activate your license"));
                // Step labels start with ›, a space or ✓ depending on their state, so trimming
                // those marks gives the bare names.
                var steps = UiThread.Texts(window).Where(t => t.StartsWith("›") || t.StartsWith(" ") || t.StartsWith("✓")).Select(t => t.Trim(' ', '›', '✓')).ToList();
                // Reinstall and LAN client pages do not apply to a fresh standalone setup.
                Assert.Equal(new[] { "License", "Installation", "Computer role", "Install location", "Database", "System check", "Ready", "Installing", "Finish" }, steps);
                // The banner quotes the server's Url with its trailing slash trimmed.
                Assert.True(UiThread.Shows(page, "Test mode - this PC uses the test licence server " + _server.Url.TrimEnd('/')));
                Assert.True(UiThread.Shows(page, "Chosen with --license-server for this setup."));
                // No identity error line is visible, since the read succeeded.
                Assert.False(UiThread.All(page).Any(c => c is Label && c.Visible && c.Text.StartsWith("Could not read this computer's hardware identity")));
                Assert.False(Next(window).Enabled);
                // With the identity read, a key is all Activate needs.
                UiThread.All(page).OfType<TextBox>().First(b => b.MaxLength == 32).Text = "X";
                Assert.True(Next(window).Enabled);
                // The finished identity task holds at least one hash.
                Assert.False(ctx.MachineTask.Result.Hashes.Count == 0);

                // Cancel hides the window and cancels ctx.Lifetime.
                UiThread.Find<Button>(window, "Cancel").PerformClick();
                Assert.False(window.Visible);
                Assert.True(ctx.Lifetime.IsCancellationRequested);
            });
        }

        private static TextBox KeyBox(LicensePage page) => UiThread.All(page).OfType<TextBox>().Single(b => b.MaxLength == 32);

        /// <summary>The visible label that starts with this text.</summary>
        private static string Line(Control root, string start) =>
            UiThread.Texts(root).FirstOrDefault(t => t.StartsWith(start, StringComparison.Ordinal));

        /// <summary>
        /// A malformed key is refused on the page. A generated key typed with spaces and in lower
        /// case is accepted and sent, and the refusal quotes it in its generated form.
        /// </summary>
        [Fact]
        public void A_license_key_is_checked_before_it_is_sent_and_the_servers_refusal_is_shown()
        {
            UiThread.Run(async () =>
            {
                using var window = OpenWindow(out _);
                var page = LicensePageOf(window);
                await IdentityRead(page);
                Assert.Equal("Activate", Next(window).Text);
                Assert.False(Next(window).Enabled);

                // This text does not pass the key format, so the page shows its own error with no
                // server answer to wait for.
                KeyBox(page).Text = "ERPC-12345-ABCDE";
                Next(window).PerformClick();
                Assert.True(UiThread.Shows(page, "That license key is not valid"));

                var key = LicenseKeyFormat.Generate();
                // Dashes become spaces and letters go lower case. The line checked below quotes
                // the original key, so the page turns the text back into that form.
                KeyBox(page).Text = key.Replace("-", " ").ToLowerInvariant();
                Next(window).PerformClick();
                await UiThread.Until(() => UiThread.Shows(page, "Not activated"), "the server's answer");
                Assert.NotNull(Line(page, "The licence key " + key + " was not activated on "));
                // After the refusal the window is still on the licence page.
                Assert.True(UiThread.Shows(window, "Activate your license"));
            });
        }

        /// <summary>
        /// Both a name and a 10-digit mobile must be present before the trial request goes out.
        /// </summary>
        [Fact]
        public void A_trial_needs_a_name_and_a_10_digit_mobile_before_the_server_is_asked()
        {
            UiThread.Run(async () =>
            {
                using var window = OpenWindow(out _);
                var page = LicensePageOf(window);
                await IdentityRead(page);
                UiThread.Find<RadioButton>(page, "Start a free 14-day trial  (one per computer)").Checked = true;
                Assert.True(Next(window).Enabled);
                // Only the name and mobile boxes sit in a TableLayoutPanel: [0] is the name, [1]
                // the mobile.
                var name = UiThread.All(page).OfType<TextBox>().Where(b => b.Parent is TableLayoutPanel).ToArray();

                const string refused = "Enter your name and a 10-digit mobile number to start the trial";
                // A mobile without a name is refused.
                name[1].Text = "98765 43210";
                Next(window).PerformClick();
                Assert.True(UiThread.Shows(page, refused));
                name[0].Text = "Asha Traders";
                // Nine digits are refused even with a name.
                name[1].Text = "98765 4321";
                Next(window).PerformClick();
                Assert.True(UiThread.Shows(page, refused));

                // A number with a country prefix and spaces is accepted and sent, and the refusal
                // comes from the server.
                name[1].Text = "+91 98765 43210";
                Next(window).PerformClick();
                await UiThread.Until(() => UiThread.Shows(page, "Not activated"), "the server's answer");
                Assert.NotNull(Line(page, "No trial was started on "));
            });
        }

        [Fact]
        public void Offline_activation_shows_the_machine_code_and_refuses_files_that_are_no_usable_licence()
        {
            var folder = _sandbox.Temp;
            // A text file with a .lic name that is not a licence at all.
            var notLicence = Path.Combine(folder, "notes.lic");
            File.WriteAllText(notLicence, "Dear support, here is my licence.");
            // Signed with the tests' own key: it does not verify against the product's key.
            var foreign = Path.Combine(folder, "foreign.lic");
            File.WriteAllText(foreign, LicenseCodec.Serialize(TestSigning.Sign(new LicenseInfo { Customer = "Asha Traders", LicenseKey = LicenseKeyFormat.Generate() })));

            UiThread.Run(async () =>
            {
                using var window = OpenWindow(out _);
                var page = LicensePageOf(window);
                await IdentityRead(page);
                var key = LicenseKeyFormat.Generate();
                KeyBox(page).Text = key;
                UiThread.Find<RadioButton>(page, "This PC has no internet - offline activation").Checked = true;
                Assert.Equal("Next", Next(window).Text);
                // The machine code is the only read-only multiline box.
                var code = UiThread.All(page).OfType<TextBox>().Single(b => b.Multiline && b.ReadOnly);
                var before = code.Text;
                // Reading the code back gives the key that was typed in.
                Assert.Equal(key, OfflineActivation.ReadMachineCode(before).LicenseKey);

                var contact = UiThread.All(page).OfType<TextBox>().Where(b => b.Parent is TableLayoutPanel).ToArray();
                contact[0].Text = "Asha Traders";
                contact[1].Text = "9876543210";
                // Typing contact details regenerates the code.
                Assert.NotEqual(before, code.Text);
                var request = OfflineActivation.ReadMachineCode(code.Text);
                Assert.Equal(("Asha Traders", "9876543210", key), (request.ContactName, request.ContactPhone, request.LicenseKey));
                Assert.NotEmpty(request.Machine.Hashes);

                var load = UiThread.Find<Button>(page, "Load license file...");
                // ChooseFile answers the next file dialog with this path; its task is awaited
                // after the click.
                var chosen = UiThread.ChooseFile("Load the ElraTro license file", notLicence);
                load.PerformClick();
                await chosen;
                Assert.True(UiThread.Shows(page, "That is not an ElraTro license file"));

                chosen = UiThread.ChooseFile("Load the ElraTro license file", foreign);
                load.PerformClick();
                await chosen;
                // A well-formed licence that fails the product's signature check gets a different
                // message from a file that is not a licence at all.
                Assert.True(UiThread.Shows(page, "This license cannot be used on this PC"));
                // With no usable licence loaded, Next stays disabled.
                Assert.False(Next(window).Enabled);
            });
        }
    }
}
