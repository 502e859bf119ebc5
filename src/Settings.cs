using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace EdgeManager
{
    /// <summary>Réglages de l'utilisateur, enregistrés en « clé=valeur » dans son profil.</summary>
    public sealed class Settings
    {
        public string Preset = "Recommended";
        public string[] CustomModules = ModuleInfo.Recommendeds;
        public bool Redirect = true;
        public bool RestorePoint;
        public string SearchEngine = "bing";
        public string Theme = "system";

        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EdgeManager", "settings.ini"); }
        }

        /// <summary>Lit les réglages ; un fichier absent ou illisible, ou une valeur vide, garde la valeur par défaut.</summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                var values = new Dictionary<string, string>();
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var eq = line.IndexOf('=');
                    if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                string v;
                if (values.TryGetValue("Preset", out v) && v != "") s.Preset = v;
                if (values.TryGetValue("CustomModules", out v)) s.CustomModules = v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim()).ToArray();
                bool b;
                if (values.TryGetValue("Redirect", out v) && bool.TryParse(v, out b)) s.Redirect = b;
                if (values.TryGetValue("RestorePoint", out v) && bool.TryParse(v, out b)) s.RestorePoint = b;
                if (values.TryGetValue("SearchEngine", out v) && v != "") s.SearchEngine = v;
                if (values.TryGetValue("Theme", out v) && v != "") s.Theme = v;
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, new[]
                {
                    "Preset=" + Preset,
                    "CustomModules=" + string.Join(",", CustomModules),
                    "Redirect=" + Redirect,
                    "RestorePoint=" + RestorePoint,
                    "SearchEngine=" + SearchEngine,
                    "Theme=" + Theme,
                });
            }
            catch { }
        }

        /// <summary>Moteur de recherche du redirecteur, pour tout le poste (lu par Redirector dans la vue 64 bits).</summary>
        public static void WriteMachineSearchEngine(string id)
        {
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.CreateSubKey(@"SOFTWARE\EdgeManager"))
                    key.SetValue("SearchEngine", id, RegistryValueKind.String);
            }
            catch { }
        }
    }
}
