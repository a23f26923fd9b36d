/*
 * Wizard page that puts a usable signed license on this machine before installation, through one
 * of four choices: keep a verified license already on the PC, activate a key online (with an SMS
 * one-time-password round trip when the server asks for one), start a trial, or load a license
 * file produced offline from a machine code. OnEnter runs once: it awaits the machine identity
 * from the shared SetupContext, then looks for an existing license and may refresh it with the
 * server. OnNextAsync acts on the chosen option, and every license received online or from a file
 * passes through Accept before it is saved and stored in the context. The machine identity, OTP
 * challenge id and offline-loaded flag are page state that CanGoNext and NextText read to label
 * and enable the wizard button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.Licensing;
using ElraTro.WebSetup.Services;

namespace ElraTro.WebSetup.Pages;

sealed class LicensePage : WizardPage
{
    public override string StepName => "License";
    public override string Title => "Activate your license";
    public override string Subtitle => "ElraTro is activated before it is installed. The license is locked to this computer.";
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the label is "Next" when a visible, checked existing
    /// license is kept or offline is chosen; neither path contacts the server on Next. Every other
    /// choice reads "Activate".
    /// </summary>
    public override string NextText => _keep.Checked && _keep.Visible || _offline.Checked ? "Next" : "Activate";

    /// <summary>
    /// Nothing can proceed until the machine identity is read. Offline also needs _loadedOffline,
    /// so a license that only reached the context from the existing-license check does not count as
    /// loaded offline.
    /// </summary>
    public override bool CanGoNext =>
        _machine != null &&
        (_keep.Checked && _keep.Visible
            || _useKey.Checked && _key.Text.Trim().Length > 0
            || _trial.Checked
            || _offline.Checked && Ctx.LicenseInfo != null && _loadedOffline);

    private readonly Banner _existing = new(), _testMode = new();
    private readonly FlowLayoutPanel _testRow, _otpRow;
    private readonly Button _useRealServer = Ui.Button("Use the real licence server", primary: false);
    private readonly RadioButton _keep = Ui.Radio("Keep the license already on this PC");
    private readonly RadioButton _useKey = Ui.Radio("I have a license key", selected: true);
    /// <summary>
    /// The hinted form ERPC-XXXXX-XXXXX-XXXXX-XXXXX is 28 characters, so a 32-character limit
    /// leaves a little slack for extra separators.
    /// </summary>
    private readonly TextBox _key = new() { Font = Ui.Key, Width = 360, CharacterCasing = CharacterCasing.Upper, MaxLength = 32, Margin = new Padding(22, 0, 0, 0) };
    private readonly Label _keyHint = Ui.Caption("ERPC-XXXXX-XXXXX-XXXXX-XXXXX  -  from your purchase email or invoice");
    private readonly RadioButton _trial = Ui.Radio("Start a free 14-day trial  (one per computer)");
    private readonly RadioButton _offline = Ui.Radio("This PC has no internet - offline activation");
    private readonly Stack _offlinePanel = new() { Gap = 4, Margin = new Padding(22, 0, 0, 0) };
    private readonly TextBox _machineCode = new() { Multiline = true, ReadOnly = true, Height = 52, Font = Ui.Small, BackColor = Ui.Panel, ScrollBars = ScrollBars.Vertical };
    private readonly Label _contactTitle = Ui.Caption("Your details (for support and renewal reminders)");
    private readonly TextBox _name = Ui.Input(200), _phone = Ui.Input(140), _email = Ui.Input(220);
    private readonly Banner _status = new();
    private readonly Label _otpLabel = Ui.Caption("OTP sent to the registered mobile");
    private readonly TextBox _otp = new() { Font = Ui.Key, Width = 140, MaxLength = 6, Margin = new Padding(22, 0, 0, 0) };
    private readonly Button _resendOtp = Ui.Button("Send a new OTP", primary: false);

    /// <summary>
    /// Controls stack in the order they are added: test-server banner and its switch button,
    /// existing-license banner, the four options with the key and OTP rows under the key option,
    /// the offline panel, the contact grid, and the status banner last.
    /// </summary>
    public LicensePage(SetupContext ctx) : base(ctx)
    {
        Gap = 4;

        _testMode.Margin = new Padding(0, 0, 0, 2);
        Controls.Add(_testMode);
        _useRealServer.Width = 210;
        _useRealServer.Margin = new Padding(0);
        _useRealServer.Click += (_, _) => UseRealServer();
        _testRow = Ui.Row(36, _useRealServer);
        _testRow.Visible = false;
        Controls.Add(_testRow);

        _existing.Margin = new Padding(0, 0, 0, 4);
        Controls.Add(_existing);

        Controls.Add(_keep);
        Controls.Add(_useKey);
        Controls.Add(Ui.Row(34, _key));
        _keyHint.Margin = new Padding(22, 0, 0, 4);
        Controls.Add(_keyHint);
        _otpLabel.Margin = new Padding(22, 2, 0, 0);
        _otpLabel.Visible = false;
        Controls.Add(_otpLabel);
        _otpRow = Ui.Row(34, _otp, _resendOtp);
        _otpRow.Visible = false;
        Controls.Add(_otpRow);
        // Clearing the challenge while leaving the OTP row visible makes the next Activate send no
        // ChallengeId or Otp, so the server treats it as a first attempt and issues a new
        // challenge.
        _resendOtp.Click += (_, _) =>
        {
            _challengeId = null;
            _otp.Text = string.Empty;
            Report(AuditLevel.Info, "Click Activate to send a new OTP to the registered mobile.");
            RaiseStateChanged();
        };
        _otp.TextChanged += (_, _) => RaiseStateChanged();
        Controls.Add(_trial);
        Controls.Add(_offline);

        var copy = Ui.Button("Copy code", primary: false);
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText throws on an empty string, so copying only happens once a machine
            // code has been built.
            if (_machineCode.TextLength > 0)
            {
                Clipboard.SetText(_machineCode.Text);
                Report(AuditLevel.Info, "Machine code copied", "Send it to ElraTro support by WhatsApp or email.");
            }
        };
        var loadFile = Ui.Button("Load license file...", primary: false);
        loadFile.Width = 150;
        loadFile.Click += (_, _) => LoadLicenseFile();
        copy.Margin = new Padding(0);
        _offlinePanel.Controls.Add(Ui.Text("1. Send this machine code to ElraTro support. 2. Load the license file they send back.", Ui.Small, Ui.Soft));
        _offlinePanel.Controls.Add(_machineCode);
        _offlinePanel.Controls.Add(Ui.Row(34, copy, loadFile));
        Controls.Add(_offlinePanel);

        _contactTitle.Margin = new Padding(0, 10, 0, 0);
        Controls.Add(_contactTitle);
        var contact = new TableLayoutPanel { ColumnCount = 3, RowCount = 2, Height = 52, Margin = new Padding(0) };
        contact.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        contact.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        contact.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        contact.Controls.Add(Ui.Caption("Name"), 0, 0);
        contact.Controls.Add(Ui.Caption("Mobile"), 1, 0);
        contact.Controls.Add(Ui.Caption("Email (optional)"), 2, 0);
        contact.Controls.Add(_name, 0, 1);
        contact.Controls.Add(_phone, 1, 1);
        contact.Controls.Add(_email, 2, 1);
        Controls.Add(contact);

        _status.Margin = new Padding(0, 8, 0, 0);
        Controls.Add(_status);

        // CheckedChanged fires for both the radio that clears and the one that becomes checked.
        // OnChoiceChanged reads only the current Checked states, so both calls give the same
        // result.
        foreach (var radio in new[] { _keep, _useKey, _trial, _offline })
            radio.CheckedChanged += (_, _) => OnChoiceChanged();
        // The Focused test lets typing select the key option, but code that fills the box (the
        // existing-license check) does not. Any edit to the key invalidates a pending OTP.
        _key.TextChanged += (_, _) => { if (_key.Focused && !_useKey.Checked) _useKey.Checked = true; ResetOtp(); RaiseStateChanged(); };
        _key.Enter += (_, _) => _useKey.Checked = true;
        foreach (var box in new[] { _name, _phone, _email })
            box.TextChanged += (_, _) => { if (_offline.Checked) RefreshMachineCode(); RaiseStateChanged(); };

        // The keep option stays hidden until CheckExistingLicenseAsync finds a usable license.
        _keep.Visible = false;
        _useKey.Checked = true;
    }

    /// <summary>An OTP belongs to the activation attempt it was sent for. Any edit to the
    /// key or a different option needs a fresh OTP.</summary>
    private void ResetOtp()
    {
        // Returns early when there is no challenge and no visible OTP row, which avoids a needless
        // relayout.
        if (_challengeId == null && !_otpRow.Visible) return;
        _challengeId = null;
        _otp.Text = string.Empty;
        _otpLabel.Visible = _otpRow.Visible = false;
        PerformLayout();
    }

    /// <summary>
    /// Set from the server's response when an OTP is required. While it is non-null, the next key
    /// activation must carry a 6-digit OTP with this id.
    /// </summary>
    private string? _challengeId;

    private void OnChoiceChanged()
    {
        _offlinePanel.Visible = _offline.Checked;
        if (!_useKey.Checked) ResetOtp();
        _keyHint.Visible = true;
        _contactTitle.Text = _trial.Checked ? "Your details (needed for the trial)" : "Your details (for support and renewal reminders)";
        if (_offline.Checked) RefreshMachineCode();
        // An earlier status belongs to the previous choice, so it is cleared whenever the option
        // changes.
        _status.Hide();
        PerformLayout();
        RaiseStateChanged();
    }

    private MachineIdentity? _machine;

    /// <summary>
    /// The _loaded guard means the identity read and existing-license check happen only on the
    /// first visit, so coming back to this page keeps the user's choices. If the identity read
    /// fails, _machine stays null and CanGoNext stays false. Exceptions from the license check land
    /// in the same catch.
    /// </summary>
    public override async void OnEnter()
    {
        if (_loaded) return;
        _loaded = true;
        _offlinePanel.Visible = false;
        ShowServerMode();
        Report(AuditLevel.Info, "Reading this computer's hardware identity...");
        try
        {
            _machine = await Ctx.MachineTask;
            SetupLog.Info($"Machine {_machine.Name}: {_machine.Hashes.Count} identifiers");
            _status.Hide();
            await CheckExistingLicenseAsync();
        }
        catch (Exception ex)
        {
            SetupLog.Error("Machine identity failed", ex);
            Report(AuditLevel.Fail, "Could not read this computer's hardware identity", ex.Message);
        }
        RaiseStateChanged();
    }

    /// <summary>An existing license on this PC is verified, and refreshed against the
    /// server when its refresh is overdue.</summary>
    private async Task CheckExistingLicenseAsync()
    {
        // With no stored license, or no identity to check it against, the page quietly stays on
        // the key option.
        var signed = MachineSetup.ReadLicense();
        if (signed == null || _machine == null) return;
        var info = LicenseCodec.Verify(signed, LicensePublicKey.Parameters);
        var check = LicenseValidator.Evaluate(info, _machine, DateTime.UtcNow);
        SetupLog.Info($"Existing license: {check.State} - {check.Message}");
        // Only an overdue refresh contacts the server. A returned license replaces the old one for
        // the rest of this method and is saved only if it verifies and is usable here.
        if (check.State == LicenseState.RefreshOverdue)
        {
            using var api = new LicenseApiClient(Ctx.LicenseServer);
            var response = await api.RefreshAsync(new RefreshRequest
            {
                License = signed,
                Machine = _machine,
                AppVersion = "setup " + Ctx.SetupVersion,
            });
            if (response.License != null)
            {
                signed = response.License;
                info = LicenseCodec.Verify(signed, LicensePublicKey.Parameters);
                check = LicenseValidator.Evaluate(info, _machine, DateTime.UtcNow);
                if (check.IsUsable) MachineSetup.SaveLicense(signed);
            }
        }
        // Only a usable license reaches the context. From here on, the keep option is offered.
        if (!check.IsUsable || info == null) return;
        Ctx.SetLicense(signed, info);
        _existing.Show(AuditLevel.Pass, "This PC is already licensed", Describe(info));
        _keep.Visible = true;
        // Checking _keep raises OnChoiceChanged, which resets any OTP state and hides the status.
        _keep.Checked = true;
        // A paid key is shown in the key box. For a trial the box stays empty, and the trial
        // option is hidden whenever the existing license is paid.
        _key.Text = info.IsTrial ? string.Empty : info.LicenseKey ?? string.Empty;
        _trial.Visible = info.IsTrial;
        if (!info.IsTrial)
            _existing.Show(AuditLevel.Pass, "This PC is already licensed", Describe(info) + "  -  just click Next to keep it.");
        PerformLayout();
    }

    /// <summary>
    /// Returns true only when the wizard may advance. The checks run in order: identity, keep,
    /// offline, the trial guard, input validation, the server call, the OTP round trip, and finally
    /// local acceptance.
    /// </summary>
    public override async Task<bool> OnNextAsync()
    {
        if (_machine == null) return false;
        if (_keep.Checked && _keep.Visible && Ctx.LicenseInfo != null) return true;

        if (_offline.Checked)
        {
            // Offline path: the license must already be loaded.
            return Ctx.LicenseInfo != null;
        }

        // Never let a trial replace a licence the PC already has.
        if (_trial.Checked && Ctx.LicenseInfo is { IsTrial: false })
        {
            Report(AuditLevel.Warn, "This PC already has a licence", "Keep it (first option) - a trial would replace it.");
            return false;
        }

        // BuildRequest fills in the normalized key. The key path overwrites it with the server
        // form, and validity is judged on the raw text.
        var request = BuildRequest();
        if (_useKey.Checked)
        {
            request.LicenseKey = LicenseKeyFormat.ForServer(_key.Text);
            if (!LicenseKeyFormat.IsAcceptable(_key.Text))
            {
                Report(AuditLevel.Fail, "That license key is not valid", "Check for typing mistakes (0 and O, 1 and I are treated alike). It looks like ERPC-XXXXX-XXXXX-XXXXX-XXXXX.");
                _key.Focus();
                return false;
            }
            if (_challengeId != null)
            {
                // Only digits are kept, so "123 456" becomes "123456". Any count other than six
                // stops here without calling the server.
                var otp = new string(_otp.Text.Where(char.IsDigit).ToArray());
                if (otp.Length != 6)
                {
                    Report(AuditLevel.Warn, "Enter the 6-digit OTP", "It was sent by SMS to the mobile registered for this license.");
                    _otp.Focus();
                    return false;
                }
                request.ChallengeId = _challengeId;
                request.Otp = otp;
            }
        }
        else
        {
            // This branch is the trial, because keep and offline already returned. Digits counts
            // digits anywhere, so "98765-43210" passes with 10 while a 9-digit number fails.
            if (string.IsNullOrWhiteSpace(_name.Text) || Digits(_phone.Text) < 10)
            {
                Report(AuditLevel.Warn, "Enter your name and a 10-digit mobile number to start the trial", "They are used only for support and to send your license when you buy.");
                (string.IsNullOrWhiteSpace(_name.Text) ? _name : _phone).Focus();
                return false;
            }
        }

        Report(AuditLevel.Info, _useKey.Checked ? "Activating with the ElraTro license server..." : "Starting your free trial...");
        // Repaints at once so the "Activating..." status is drawn before the request is awaited.
        Refresh();
        LicenseResponse response;
        using (var api = new LicenseApiClient(Ctx.LicenseServer))
            response = _useKey.Checked ? await api.ActivateAsync(request) : await api.StartTrialAsync(request);

        // OTP round trip, for key activation only. "OTP sent" means this request carried no OTP
        // and a challenge came back. Otherwise the OTP given was not accepted, or no challenge was
        // issued and the label asks the user to request one.
        if (response.License == null && response.OtpRequired && _useKey.Checked)
        {
            _challengeId = response.ChallengeId;
            _otpLabel.Text = response.ChallengeId != null
                ? "Enter the OTP sent to " + (response.MaskedMobile ?? "the registered mobile") + ", then click Activate"
                : "Click \"Send a new OTP\", then Activate";
            _otpLabel.Visible = _otpRow.Visible = true;
            PerformLayout();
            var sending = request.Otp == null && response.ChallengeId != null;
            Report(sending ? AuditLevel.Info : AuditLevel.Warn,
                sending ? "OTP sent" : "OTP not accepted",
                response.Error ?? string.Empty);
            // The box is cleared only for a first-time challenge. After a rejected OTP the typed
            // value is kept so it can be corrected.
            if (response.ChallengeId != null) { _otp.Text = request.Otp == null ? string.Empty : _otp.Text; _otp.Focus(); }
            return false;
        }

        if (response.License == null)
        {
            SetupLog.Warn("Activation refused: " + response.Error);
            // An error containing "reach" or "in time" (any case) adds a hint pointing to offline
            // activation.
            var offlineHint = (response.Error ?? string.Empty).IndexOf("reach", StringComparison.OrdinalIgnoreCase) >= 0
                || (response.Error ?? string.Empty).IndexOf("in time", StringComparison.OrdinalIgnoreCase) >= 0;
            Report(AuditLevel.Fail, "Not activated",
                (response.Error ?? "Unknown error") + (offlineHint ? "  If this PC has no internet, choose offline activation." : string.Empty));
            return false;
        }
        return Accept(response.License, "Activated");
    }

    /// <summary>
    /// Shared by online activation and license-file loading. The verb appears in both the log and
    /// the banner. _machine! depends on both callers returning early while _machine is null. The
    /// license is saved to the machine before it is placed in the context.
    /// </summary>
    private bool Accept(SignedLicense signed, string verb)
    {
        var info = LicenseCodec.Verify(signed, LicensePublicKey.Parameters);
        var check = LicenseValidator.Evaluate(info, _machine!, DateTime.UtcNow);
        if (!check.IsUsable || info == null)
        {
            SetupLog.Warn($"License rejected locally: {check.State} {check.Message}");
            Report(AuditLevel.Fail, "This license cannot be used on this PC", check.Message);
            return false;
        }
        MachineSetup.SaveLicense(signed);
        Ctx.SetLicense(signed, info);
        SetupLog.Info($"{verb}: {info.Customer} {info.Edition} trial={info.IsTrial} until={info.ValidUntilUtc:yyyy-MM-dd}");
        Report(AuditLevel.Pass, verb + " - " + (info.IsTrial ? "free trial" : info.Customer), Describe(info));
        return true;
    }

    /// <summary>Offline activation: loads the license file sent back by support.</summary>
    private void LoadLicenseFile()
    {
        // Deserialize returning null is reported as a wrong file. Read and parse exceptions are
        // reported with their message. _loadedOffline always reflects the most recent attempt.
        if (_machine == null) return;
        using var dialog = new OpenFileDialog
        {
            Title = "Load the ElraTro license file",
            Filter = "License file (*.lic)|*.lic|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var signed = LicenseCodec.Deserialize(File.ReadAllText(dialog.FileName));
            if (signed == null)
            {
                Report(AuditLevel.Fail, "That is not an ElraTro license file");
                return;
            }
            _loadedOffline = Accept(signed, "License loaded");
        }
        catch (Exception ex)
        {
            Report(AuditLevel.Fail, "Could not read the license file", ex.Message);
        }
        RaiseStateChanged();
    }

    /// <summary>
    /// _loaded guards the one-time work in OnEnter. _loadedOffline is set only by LoadLicenseFile.
    /// </summary>
    private bool _loaded;
    private bool _loadedOffline;

    /// <summary>
    /// Hardware is summarized only if its audit task has already finished successfully. Otherwise
    /// an empty summary is sent, so activation never waits on the audit. Blank contact fields
    /// become null, and the rest are trimmed.
    /// </summary>
    private ActivationRequest BuildRequest()
    {
        return new ActivationRequest
        {
            LicenseKey = LicenseKeyFormat.Normalize(_key.Text),
            ContactName = Clean(_name.Text),
            ContactPhone = Clean(_phone.Text),
            ContactEmail = Clean(_email.Text),
            Machine = _machine!,
            Hardware = Ctx.HardwareTask.Status == TaskStatus.RanToCompletion
                ? HardwareAudit.Summary(Ctx.HardwareTask.Result)
                : new(),
            AppVersion = "setup " + Ctx.SetupVersion,
        };
    }

    /// <summary>The offline machine code, built from the current activation request.</summary>
    private void RefreshMachineCode()
    {
        // The machine code is derived from the full request, contact details included, and is not
        // built until the identity is known.
        if (_machine == null) return;
        _machineCode.Text = OfflineActivation.CreateMachineCode(BuildRequest());
    }

    // ---- Test server -------------------------------------------------------

    /// <summary>Shows a warning while this PC uses the test licence server.</summary>
    private void ShowServerMode()
    {
        // When the server is not a test server, both the warning and the switch button are hidden.
        // The switch button appears only when the environment chose the test server, not when a
        // command-line option did.
        if (!LicenseEndpoints.UsesTestServer(Ctx.LicenseServer))
        {
            _testMode.Hide();
            _testRow.Visible = false;
            return;
        }
        _testMode.Show(AuditLevel.Warn,
            "Test mode - this PC uses the test licence server " + Ctx.LicenseServer.TrimEnd('/'),
            Ctx.TestServerFromEnvironment
                ? "Set by Start-Test-License-Server.bat. Keep that window open while testing, or switch this PC back to the real licence server (licensing.example). A licence made by the test server is only known to the test server."
                : "Chosen with --license-server for this setup.");
        _testRow.Visible = Ctx.TestServerFromEnvironment;
        PerformLayout();
    }

    /// <summary>
    /// Does nothing unless the user confirms. A pending OTP challenge came from the previous
    /// server, so it is reset after switching.
    /// </summary>
    private void UseRealServer()
    {
        if (MessageBox.Show(this,
                "Switch this PC back to the real ElraTro licence server (licensing.example)?" + Environment.NewLine + Environment.NewLine +
                "ElraTro, Sync Center and setup will no longer use the test licence server. Activate with a real licence key (or start a trial) - a licence made by the test server is not known to the real server.",
                "Licence server", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        Ctx.UseRealLicenseServer();
        ShowServerMode();
        ResetOtp();
        Report(AuditLevel.Pass, "This PC now uses the real licence server",
            "licensing.example - click Activate again.");
        RaiseStateChanged();
    }

    /// <summary>
    /// Scrolling is queued with BeginInvoke so it runs after the layout pass. BeginInvoke throws
    /// before the window handle exists, so it is skipped until then.
    /// </summary>
    private void Report(AuditLevel level, string title, string body = "")
    {
        _status.Show(level, title, body);
        PerformLayout();
        if (IsHandleCreated) BeginInvoke(new Action(() => ScrollControlIntoView(_status)));
    }

    /// <summary>
    /// A trial shows its expiry and user cap. A paid license with MaxUsers 0 and MaxCompanies 0
    /// reads "unlimited users" and "unlimited companies", and no ValidUntilUtc reads "perpetual".
    /// Dates are converted to local time.
    /// </summary>
    public static string Describe(LicenseInfo info)
    {
        var until = info.ValidUntilUtc is { } d ? "valid until " + d.ToLocalTime().ToString("dd-MMM-yyyy") : "perpetual";
        return info.IsTrial
            ? $"Trial edition  ·  {until}  ·  up to {info.MaxUsers} users"
            : $"{info.Customer}  ·  {info.Edition}  ·  {info.MaxMachines} PC(s), {(info.MaxUsers > 0 ? info.MaxUsers.ToString() : "unlimited")} users, {(info.MaxCompanies > 0 ? info.MaxCompanies.ToString() : "unlimited")} companies  ·  {until}";
    }

    /// <summary>
    /// Whitespace-only input becomes null rather than an empty string.
    /// </summary>
    private static string? Clean(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static int Digits(string s) => s.Count(char.IsDigit);
}
