/*
 * Lets the user pick one of four install modes in a single choice group, split under a server
 * caption and a client caption. Each card's value is its InstallMode. OnEnter disables the two
 * client modes during a reinstall and moves the selection off them. OnNextAsync writes the chosen
 * mode to the context, discarding a previewed backup when the switch is to a client mode.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.WebSetup.Services;

namespace ElraTro.WebSetup.Pages
{
    /// <summary>Server or client - one decision, four choices (no secondary nav).</summary>
    internal sealed class RolePage : WizardPage
    {
        private readonly ChoiceGroup _group = new ChoiceGroup();
        private readonly Label _serverCaption = Caption("SERVER - this computer keeps the data");
        private readonly Label _clientCaption = Caption("CLIENT - this computer uses data kept elsewhere");
        /// <summary>
        /// Warning note under the client caption, shown only during a reinstall.
        /// </summary>
        private readonly Label _clientNote = Ui.Text(string.Empty, Ui.Small, Ui.Warn);

        public RolePage(SetupContext ctx) : base(ctx)
        {
            Gap = 0; // uniform rows; the two section captions carry the spacing
            Controls.Add(_serverCaption);
            Controls.Add(_group.Add(new ChoiceCard(
                "\uE7F8", "▣", SetupContext.ModeTitle(InstallMode.Standalone),
                "ElraTro and its SQL Server database on this computer. Best for one PC or a small shop.",
                InstallMode.Standalone)));
            Controls.Add(_group.Add(new ChoiceCard(
                "\uE968", "⌂", SetupContext.ModeTitle(InstallMode.LanServer),
                "The main office computer: keeps the database and serves the billing counters on the network (firewall opened automatically).",
                InstallMode.LanServer)));
            Controls.Add(_clientCaption);
            _clientNote.Margin = new Padding(0, 0, 0, 6);
            Controls.Add(_clientNote);
            Controls.Add(_group.Add(new ChoiceCard(
                "\uE7F4", "▭", SetupContext.ModeTitle(InstallMode.LanClient),
                "A billing counter or office PC that works on the LAN server's data. Setup connects to the server, installs the same version and takes the server's printing and column settings.",
                InstallMode.LanClient)));
            Controls.Add(_group.Add(new ChoiceCard(
                "\uE753", "☁", SetupContext.ModeTitle(InstallMode.OnlineVps),
                "Works on your company database on a cloud / VPS SQL Server, shared live with ElraTro Web. No database on this PC.",
                InstallMode.OnlineVps)));
            // Standalone is preselected; OnEnter then applies the mode already in the context.
            _group.SelectValue(InstallMode.Standalone);
            _group.Changed += RaiseStateChanged;
        }

        /// <summary>
        /// Caption style: the small muted text of Ui.Text, with its font replaced by 8.5 point
        /// Segoe UI Semibold.
        /// </summary>
        private static Label Caption(string text)
        {
            var label = Ui.Text(text, Ui.Small, Ui.Muted);
            label.Font = new Font("Segoe UI Semibold", 8.5f);
            label.Margin = new Padding(2, 4, 0, 6);
            return label;
        }

        public override string StepName => "Computer role";
        public override string Title => "Is this computer a server or a client?";
        public override string Subtitle => Ctx.Reinstall
            ? "Your data is restored on a server - the computer that keeps the data."
            : "A server keeps the company data; a client works on data kept on another computer.";
        /// <summary>
        /// Next needs a selected card that is also enabled, so a client card selected while
        /// reinstalling does not allow it.
        /// </summary>
        public override bool CanGoNext => _group.SelectedCard is { Enabled: true };

        public override void OnEnter()
        {
            // Reinstalling brings a data backup back, which only a server holds.
            var reinstall = Ctx.Reinstall;
            foreach (var m in new[] { InstallMode.LanClient, InstallMode.OnlineVps })
                _group.Card(m)!.Enabled = !reinstall;
            _clientNote.Text = "A client keeps no data of its own - to set one up again, go Back and choose Fresh installation.";
            _clientNote.Visible = reinstall;
            // With a reinstall and a client mode saved, the selection falls back to Standalone;
            // otherwise the saved mode is shown again. The context itself changes only in
            // OnNextAsync.
            _group.SelectValue(reinstall && Ctx.Mode is InstallMode.LanClient or InstallMode.OnlineVps
                ? InstallMode.Standalone : Ctx.Mode);
            PerformLayout();
            // Raised here because the cards' enabled state, and so CanGoNext, may have changed
            // without a selection change.
            RaiseStateChanged();
            BeginInvoke(new System.Action(() => _group.SelectedCard?.Focus()));
        }

        public override Task<bool> OnNextAsync()
        {
            // Nothing selected keeps the user on this page.
            if (_group.Value is not InstallMode mode) return Task.FromResult(false);
            // Switching to a client invalidates the picked backup - start the backup question over.
            if (mode != Ctx.Mode && Ctx.Preview != null
                && mode is InstallMode.LanClient or InstallMode.OnlineVps)
                Ctx.DiscardPreview();
            Ctx.Mode = mode;
            SetupLog.Info("Computer role: " + mode);
            return Task.FromResult(true);
        }
    }
}
