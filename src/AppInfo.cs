using System;
using System.IO;

namespace EdgeManager
{
    /// <summary>Emplacements de l'application, les mêmes que ceux que le moteur renvoie.</summary>
    public static class AppInfo
    {
        private static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EdgeManager");

        public static string ExePath { get { return typeof(AppInfo).Assembly.Location; } }
        /// <summary>Dossier du journal : le moteur y écrit EdgeManager.log.</summary>
        public static string LogDir { get { return Path.Combine(DataDir, "Logs"); } }
        /// <summary>Copies du fichier hosts et raccourcis retirés, conservés pour la restauration.</summary>
        public static string BackupDir { get { return Path.Combine(DataDir, "Backup"); } }
    }
}
