using System;

namespace EdgeManager
{
    public static class Program
    {
        /// <summary>
        /// Trois entrées : le redirecteur (msedge.exe détourné avec --edge-redirect), la ligne de
        /// commande (/status, /disable, /enable…) et, sans argument, la fenêtre.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (Environment.CommandLine.IndexOf("--edge-redirect", StringComparison.OrdinalIgnoreCase) >= 0)
                return Redirector.Run(Environment.CommandLine);
            if (args.Length > 0) return CommandLine.Run(args);
            return Gui.Run();
        }
    }
}
