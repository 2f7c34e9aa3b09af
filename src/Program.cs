/*
 * Entry point for setup. It reads command-line switches, then either runs the install or uninstall
 * steps with no window and returns an exit code, or shows the Wizard form on the main thread. Exit
 * codes are 0 on success, 1 when the wizard throws, and 2 when an unattended run fails.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace RapidoSetup {
static class Program {
    [STAThread]
    static int Main(string[] argv) {
        bool removing = false, silent = false;
        // Switches match case-insensitively and in any order, and unknown arguments are ignored,
        // so "/S /UNINSTALL" removes silently.
        foreach (string a in argv) {
            if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) removing = true;
            else if (a.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                     a.Equals("/S", StringComparison.OrdinalIgnoreCase)) silent = true;
        }

        // A silent run returns before any WinForms setup, so no window is ever created.
        if (silent) return Unattended(removing);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            Application.Run(new Wizard(removing));
        } catch (Exception e) {
            MessageBox.Show(e.ToString(), Meta.Product + " setup",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }

    static int Unattended(bool removing) {
        StringBuilder log = new StringBuilder();
        // Progress lines are kept only in memory and reach disk only if a step throws.
        Steps.Say say = delegate(string line) { log.AppendLine(line); };
        try {
            if (removing) Steps.Uninstall(say);
            else Steps.Install(Meta.DefaultDir, true, true, say);
            return 0;
        } catch (Exception e) {
            // A failure while writing the log is swallowed so the caller still gets exit code 2.
            try {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "rapido-setup.log"),
                    log + "\r\nFAILED: " + e + "\r\n");
            } catch { }
            return 2;
        }
    }
}
}
