/*
 * Shows the wizard's last step: a pass banner that says whether an upgrade or a fresh installation
 * finished, the next steps for the chosen install mode, the LAN server's client details when there
 * are any, a link to the setup log and a box to start the installed program. The controls are
 * built once in the constructor. OnEnter fills every text from the shared SetupContext each time
 * the page is entered. OnNextAsync only launches the program, and the page allows neither Back nor
 * Cancel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.Licensing;
using ElraTro.WebSetup.Services;

namespace ElraTro.WebSetup.Pages
{
    /// <summary>Done — offer to start ElraTro.</summary>
    internal sealed class FinishPage : WizardPage
    {
        private readonly Banner _done = new Banner();
        private readonly Label _next = Ui.Text(string.Empty, Ui.Body, Ui.Soft);
        private readonly CheckBox _launch = Ui.Check("Start ElraTro now");
        /// <summary>
        /// Grouped panel for the details a client PC needs to reach this LAN server.
        /// </summary>
        private readonly Stack _lanBox = new Stack { Gap = 4, Inset = new Padding(14, 10, 14, 12), BackColor = Ui.Panel };
        private readonly Label _lanServer = Ui.Text(string.Empty, Ui.BodyBold);
        private readonly Label _lanKey = Ui.Text(string.Empty, Ui.Key, Ui.BrandDark);
        private readonly LinkLabel _log = new LinkLabel
        {
            Text = "Open the setup log",
            AutoSize = true,
            Font = Ui.Small,
            LinkColor = Ui.Brand,
            Margin = new Padding(0, 10, 0, 0),
        };

        public FinishPage(SetupContext ctx) : base(ctx)
        {
            Controls.Add(_done);

            // LAN server: the client key is shown (and copyable) right here.
            _lanBox.Controls.Add(Ui.Text(
                "Client PCs connect with these details - give them to whoever installs a billing counter or office PC:",
                Ui.Small, Ui.Soft));
            _lanBox.Controls.Add(_lanServer);
            _lanBox.Controls.Add(_lanKey);
            var copy = Ui.Button("Copy details", secondary: false);
            copy.Width = 130;
            copy.Margin = new Padding(0);
            // The copied text reads the context at click time, so it matches what OnEnter last
            // showed; the button keeps saying Copied afterwards.
            copy.Click += (_, _) =>
            {
                Clipboard.SetText("ElraTro LAN server: " + Ctx.LanServerName + Environment.NewLine
                    + "Connection key: " + Ctx.LanKey);
                copy.Text = "Copied";
            };
            _lanBox.Controls.Add(Ui.Row(34, copy));
            _lanBox.Controls.Add(Ui.Text(
                @"Also saved for administrators in ProgramData\ElraTro Pro\LAN-Connection.txt. Running this setup again shows the same key.",
                Ui.Small, Ui.Muted));
            _lanBox.Margin = new Padding(0, 8, 0, 0);
            // Hidden until OnEnter decides whether this PC is a LAN server with a key.
            _lanBox.Visible = false;
            Controls.Add(_lanBox);

            _next.Margin = new Padding(0, 8, 0, 4);
            Controls.Add(_next);
            // Starting the program is the default; OnEnter disables the box when there is no
            // installed executable.
            _launch.Checked = true;
            Controls.Add(_launch);
            _log.LinkClicked += (_, _) =>
            {
                // The path is quoted so a folder with spaces reaches Notepad as one argument; a
                // failure to start Notepad is ignored so the page stays usable.
                try { Process.Start("notepad.exe", "\"" + SetupLog.FilePath + "\""); } catch { }
            };
            Controls.Add(_log);
        }

        public override string StepName => "Finish";
        public override string Title => "ElraTro is ready";
        public override string Subtitle => "Thank you for choosing ElraTro Pro.";
        public override bool CanGoBack => false;
        public override bool CanCancel => false;
        public override string NextText => "Finish";

        public override void OnEnter()
        {
            // Prefix for the banner text: a trial gives "Free trial.  ", a licence gives "Licensed
            // to" plus the customer name, and no licence info gives an empty string.
            var licWho = Ctx.LicenseInfo == null ? string.Empty
                : (Ctx.LicenseInfo.IsTrial ? "Free trial" : "Licensed to " + Ctx.LicenseInfo.Customer) + ".  ";
            _done.Show(AuditLevel.Pass,
                (Ctx.Existing != null ? "Upgrade" : "Installation") + " complete",
                licWho + "Installed in " + Ctx.InstallFolder);
            // The client details appear only on a LAN server that has a non-empty key; the labels
            // below are filled in either way.
            _lanBox.Visible = Ctx.Mode == InstallMode.LanServer && !string.IsNullOrEmpty(Ctx.LanKey);
            _lanServer.Text = "Server:  " + Ctx.LanServerName;
            _lanKey.Text = "Connection key:  " + Ctx.LanKey;
            // Next-step text by mode. A LAN client names the client name and server it was
            // registered with, if a connection was tested. Online VPS explains the SQL login. Any
            // other mode names the database and server, falling back to localhost plus the new
            // instance name when no existing SQL instance was chosen.
            _next.Text = Ctx.Mode switch
            {
                InstallMode.LanClient => Ctx.Lan != null
                    ? "This PC is registered as '" + Ctx.Lan.ClientName + "' on " + Ctx.Lan.Server
                      + ". When ElraTro starts, the server connection is already filled in - click Next to connect, then sign in with your ElraTro user. Columns and printing start with the server's settings."
                    : "When ElraTro starts, choose LAN Client and enter the LAN Server computer's name or IP address.",
                InstallMode.OnlineVps =>
                    "When ElraTro starts, enter the VPS address (IP and port) and your SQL login - ElraTro tests it, lists the databases there and you pick yours.",
                _ => "When ElraTro starts it opens the company database '" + Ctx.DatabaseName + "' on "
                    + (Ctx.SqlInstance?.ServerName ?? @"localhost\" + Ctx.NewSqlInstanceName)
                    + (Ctx.UseExistingDatabase
                        ? " - confirm, then sign in with your usual ElraTro user."
                        : " - confirm, create the owner account, and the company wizard (GST, bank, printers, SMS / WhatsApp) follows."),
            };
            // A restore from a backup replaces the mode text entirely; the backup, data folder and
            // restart notes below are then appended in that order.
            if (Ctx.DataVersionInfo != null)
                _next.Text = "Your data is back: " + Ctx.DataVersionInfo
                    + ". ElraTro " + Ctx.TargetVersion?.Version + " was installed to match it - when it starts, click 'Use this database' and sign in with your usual ElraTro user.";
            if (Ctx.Backup != null)
                _next.Text += "  A safety backup of your data (made before the old version was removed) is in " + Ctx.Backup.Folder + ".";
            if (Ctx.DataFolderUsed != null)
                _next.Text += "  The company database files are in " + Ctx.DataFolderUsed + ".";
            if (Ctx.RebootRecommended)
                _next.Text += "  Windows asked for a restart - please restart this PC soon.";
            // OnNextAsync checks the executable too, because a disabled box can still be checked.
            _launch.Enabled = Ctx.InstalledExe != null;
            PerformLayout();
        }

        public override Task<bool> OnNextAsync()
        {
            // Both conditions must hold; either way Finish returns true so the wizard can close.
            if (_launch.Checked && Ctx.InstalledExe != null)
            {
                SetupLog.Info("Starting " + Ctx.InstalledExe);
                MachineSetup.LaunchAsDesktopUser(Ctx.InstalledExe);
            }
            return Task.FromResult(true);
        }
    }
}
