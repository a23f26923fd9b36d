/*
 * Starts the setup wizard: reads an optional licence-server address from the command line, sets up
 * Windows Forms and the error handlers, then builds one SetupContext and shows a WizardForm over
 * CreatePages until the window closes. A bad --license-server argument ends the run with exit code
 * 2 before any window opens.
 */
using System;
using System.Windows.Forms;
using ElraTro.WebSetup.Pages;
using ElraTro.WebSetup.Services;

namespace ElraTro.WebSetup.App;

internal static class Program
{
    /// <summary>
    /// ElraTro Setup. "--license-server URL" uses that licence server for this run (a test
    /// server); otherwise ELRATRO_LICENSE_SERVER or the real one.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        string? licenseServer = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].Equals("--license-server", StringComparison.OrdinalIgnoreCase)) continue;
            // The flag needs a value after it, and a value starting with -- counts as another
            // flag, so "--license-server --x" fails as a missing address.
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                Console.Error.WriteLine("--license-server needs the server's address, for example --license-server http://127.0.0.1:5080");
                return 2;
            }
            // ++i skips the address so the loop never tests it as a flag; if the flag is given
            // twice, the last address wins.
            licenseServer = args[++i];
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (_, e) => Fail(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => SetupLog.Error("Unhandled error", e.ExceptionObject as Exception);

        var ctx = new SetupContext(licenseServer);
        using var window = new WizardForm(ctx, CreatePages(ctx));
        Application.Run(window);
        // 0 whether the setup finished or was cancelled.
        return 0;
    }

    /// <summary>The pages in the order they read each other's choices.</summary>
    internal static WizardPage[] CreatePages(SetupContext ctx) => new WizardPage[]
    {
        new LicensePage(ctx),
        new InstallKindPage(ctx),
        new RolePage(ctx),
        new LocationPage(ctx),
        new LanConnectPage(ctx),
        new DatabasePage(ctx),
        new RestorePage(ctx),
        new AuditPage(ctx),
        new ReadyPage(ctx),
        new ProgressPage(ctx),
        new FinishPage(ctx),
    };

    private static void Fail(Exception ex)
    {
        SetupLog.Error("Unexpected error", ex);
        MessageBox.Show(ex.Message + Environment.NewLine + Environment.NewLine + "Setup log: " + SetupLog.FilePath,
            "ElraTro Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
