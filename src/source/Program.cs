using System;
using System.Globalization;
using System.Windows.Forms;
using OnlineScanner.Core;
using OnlineScanner.UI;

namespace OnlineScanner
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // --apply-self-update "TARGET" PID: kopia pobrana przy autoaktualizacji podmienia program.
            if (args.Length >= 3 && args[0] == SelfUpdater.ArgApply)
            {
                int pid;
                int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid);
                SelfUpdater.ApplyAndRelaunch(args[1], pid);
                return 0;
            }
            if (RepoCli.IsRepoCommand(args)) return RepoCli.Run(args);
            if (Array.IndexOf(args, SelfUpdater.ArgAfter) >= 0) SelfUpdater.CleanupAfterUpdate();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Telemetry.Ping();
            Application.Run(new MainForm());
            return 0;
        }
    }
}
