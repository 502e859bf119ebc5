using System.Diagnostics;
using System.Security.Principal;

namespace EdgeManager
{
    /// <summary>Droits administrateur : état du processus et relance élevée.</summary>
    public static class Elevation
    {
        public static bool IsElevated
        {
            get { using (var id = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>Relance cet exécutable en administrateur ; lève Win32Exception si l'utilisateur refuse.</summary>
        public static void StartElevated(string args)
        {
            Process.Start(new ProcessStartInfo(AppInfo.ExePath, args) { UseShellExecute = true, Verb = "runas" });
        }
    }
}
