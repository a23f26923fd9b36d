/*
 * Asks whether to install fresh or to reinstall and restore data, and warns when an earlier
 * version is already installed. The two choice cards carry the values false and true. OnEnter
 * reselects the value saved in the context and shows or hides the warning banner. OnNextAsync
 * first requires consent to back up and uninstall an existing version, then writes the choice back
 * to the context, dropping a previewed backup or a client mode that no longer fits.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.Licensing;
using ElraTro.WebSetup.Services;

namespace ElraTro.WebSetup.Pages
{
    /// <summary>Fresh installation vs reinstalling (bringing the old data back).</summary>
    internal sealed class InstallKindPage : WizardPage
    {
        private readonly ChoiceGroup _group = new ChoiceGroup();
        /// <summary>
        /// Warning banner shown below the cards when an earlier version is found; it becomes a
        /// failure notice if uninstalling is refused.
        /// </summary>
        private readonly Banner _existing = new Banner();

        public InstallKindPage(SetupContext ctx) : base(ctx)
        {
            Gap = 0; // Only the banner at the bottom has top spacing
            Controls.Add(_group.Add(new ChoiceCard(
                "\uE710", "✚", "Fresh installation",
                "Install the latest ElraTro with the recommended settings and start with a new company. You set up the company, GST, printers and messages in one short wizard the first time ElraTro starts.",
                false)));
            Controls.Add(_group.Add(new ChoiceCard(
                "\uE777", "↻", "Reinstallation - bring back my data",
                "For a new, formatted or repaired PC. Choose your ElraTro backup: setup shows the companies, the data's version and the last entry date, and after you confirm it restores everything exactly as it was, with the matching ElraTro version.",
                true)));
            _existing.Margin = new Padding(0, 8, 0, 0);
            Controls.Add(_existing);
            // Fresh installation is preselected until OnEnter applies the context's saved choice.
            _group.SelectValue(false);
            _group.Changed += RaiseStateChanged;
        }

        public override string StepName => "Installation";
        public override string Title => "What would you like to do?";
        public override string Subtitle => "Choose one - setup then asks only what this choice needs.";
        /// <summary>
        /// Next stays disabled while no card holds a bool value.
        /// </summary>
        public override bool CanGoNext => _group.Value is bool;

        public override void OnEnter()
        {
            _group.SelectValue(Ctx.Reinstall);
            var existing = Ctx.Existing;
            if (existing != null)
                _existing.Show(AuditLevel.Warn,
                    "ElraTro " + existing.Version + " is already installed on this PC (" + existing.Folder + ")",
                    "It is removed before the new version is installed - only after you confirm, and only after setup has backed up all your data (company databases, licence and settings). Uninstalling removes program files only: your data is never touched.");
            else
                _existing.Hide();
            PerformLayout();
            // Focus is queued through the message loop so it runs after OnEnter returns and the
            // layout above has been performed.
            BeginInvoke(new System.Action(() => _group.SelectedCard?.Focus()));
        }

        public override Task<bool> OnNextAsync()
        {
            var existing = Ctx.Existing;
            // Once the user has agreed, UninstallOld is set, and coming back to this page skips
            // the question.
            if (existing != null && !Ctx.UninstallOld)
            {
                // The default button is No, so pressing Enter does not agree to uninstall.
                var answer = MessageBox.Show(this,
                    "ElraTro " + existing.Version + " is already installed on this PC (" + existing.Folder + ")." + Environment.NewLine
                    + Environment.NewLine + "Before installing, setup will:"
                    + Environment.NewLine + @"  1. back up all your data - every ElraTro company database (verified), the licence and the settings - into"
                    + Environment.NewLine + @"      " + Path.Combine(MachineSetup.DataFolder, "Backups") + @"\Before-reinstall-(date and time)"
                    + Environment.NewLine + "  2. uninstall ElraTro " + existing.Version + " - program files only. Your company databases, data folder, licence and settings are NOT touched."
                    + Environment.NewLine + "  3. install the new version."
                    + Environment.NewLine + Environment.NewLine + "If the backup fails, nothing is uninstalled. ElraTro is closed while this runs - save open work first."
                    + Environment.NewLine + Environment.NewLine + "Back up and uninstall the old version?",
                    "ElraTro is already installed",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Exclamation,
                    MessageBoxDefaultButton.Button2);
                // Any answer but Yes keeps the user on this page with a failure banner; clicking
                // Next again asks once more.
                if (answer != DialogResult.Yes)
                {
                    _existing.Show(AuditLevel.Fail, "ElraTro " + existing.Version + " must be removed first",
                        "Setup continues only after you agree to back up the data and uninstall the old version (click Next again), or remove it yourself from Windows Settings > Apps and start setup again.");
                    PerformLayout();
                    return Task.FromResult(false);
                }
                Ctx.UninstallOld = true;
                SetupLog.Info("Confirmed: back up and uninstall ElraTro " + existing.Version);
            }
            var reinstall = _group.Value is bool b && b;
            // A previewed backup is discarded only on a switch from reinstall to fresh; staying on
            // reinstall keeps it.
            if (Ctx.Reinstall && !reinstall && Ctx.Preview != null)
                Ctx.DiscardPreview(); // chose fresh after asking for a restore
            Ctx.Reinstall = reinstall;
            // A reinstall restores data onto this PC, so a client mode left from an earlier choice
            // falls back to Standalone.
            if (reinstall && Ctx.Mode is InstallMode.LanClient or InstallMode.OnlineVps)
                Ctx.Mode = InstallMode.Standalone; // a client keeps no data of its own
            SetupLog.Info("Installation: " + (reinstall ? "reinstall (restore data)" : "fresh"));
            return Task.FromResult(true);
        }
    }
}
