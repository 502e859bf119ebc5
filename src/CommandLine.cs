/*
 * Parses the process arguments, first the command and then its switches, runs one engine action
 * through an EngineBridge and maps the result to the process exit code. All switches are checked
 * before the engine runs, so an unknown switch or module returns 1 with nothing done. Status
 * prints a summary or JSON of the engine's Overall object. Disable and enable print one line per
 * result entry unless silenced. Engine log messages stream to the same writer while the action
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Text;

namespace EdgeManager
{
    /// <summary>
    /// Ligne de commande : /status [/json] [/out:fichier], /disable [/strict] [/modules:A,B]
    /// [/search:id] [/noredirect] [/silent], /enable [/modules:A,B] [/silent].
    /// </summary>
    public static class CommandLine
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        /// <summary>Exécute la commande et renvoie le code de sortie du processus.</summary>
        public static int Run(string[] args)
        {
            // L'exécutable est fenêtré : la sortie va à la console qui l'a lancé, s'il y en a une.
            try { AttachConsole(-1); } catch { }
            var output = Console.Out;

            string command = args[0].ToLowerInvariant(), outFile = null, search = null;
            string[] modules = null;
            bool strict = false, noRedirect = false, silent = false, json = false;
            foreach (var arg in args.Skip(1))
            {
                // Switch names match in any case, but values are cut from the original argument,
                // so /OUT:Rapport.txt keeps Rapport.txt exactly as written.
                var a = arg.ToLowerInvariant();
                if (a == "/strict") strict = true;
                else if (a == "/noredirect") noRedirect = true;
                else if (a == "/silent") silent = true;
                else if (a == "/json") json = true;
                else if (a.StartsWith("/out:")) outFile = arg.Substring(5);
                else if (a.StartsWith("/search:")) search = arg.Substring(8);
                else if (a.StartsWith("/modules:"))
                {
                    // Empty items are dropped and names are trimmed, so "A,,B," gives A and B. A
                    // blank " " item trims to an empty name and is rejected as unknown.
                    modules = arg.Substring(9).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim()).ToArray();
                    var unknown = modules.FirstOrDefault(m => !ModuleInfo.Ids.Contains(m, StringComparer.OrdinalIgnoreCase));
                    if (unknown != null) { output.WriteLine("Module inconnu : " + unknown + " (modules : " + string.Join(", ", ModuleInfo.Ids) + ")"); return 1; }
                    // The list is rebuilt from ModuleInfo.Ids, so names take the canonical case
                    // and order and duplicates collapse: with ids A then B, /modules:b,A,a gives
                    // A,B.
                    modules = ModuleInfo.Ids.Where(id => modules.Contains(id, StringComparer.OrdinalIgnoreCase)).ToArray();
                }
                else { output.WriteLine("Argument inconnu : " + arg); return 1; }
            }

            var bridge = new EngineBridge();
            if (!silent) bridge.LogReceived += delegate (string level, string message) { output.WriteLine(level.PadRight(6) + " " + message); };
            var parameters = new Dictionary<string, object>();
            switch (command)
            {
                case "/status":
                    // Status sends no parameters, so /modules, /strict and the other disable
                    // switches are accepted but have no effect here.
                    return Status(Engine.Run("Status", null, bridge), json, outFile, output);
                case "/disable":
                    // Les mêmes paramètres que « Désactiver Edge » dans la fenêtre.
                    var settings = Settings.Load();
                    // An explicit /modules list wins; otherwise /strict sends every module id, and
                    // the default sends the recommended subset.
                    parameters["Modules"] = modules ?? (strict ? ModuleInfo.Ids : ModuleInfo.Recommendeds);
                    // With /noredirect neither redirector key is sent; otherwise /search overrides
                    // the engine saved in the settings.
                    if (!noRedirect) { parameters["RedirectorSource"] = AppInfo.ExePath; parameters["SearchEngine"] = search ?? settings.SearchEngine; }
                    if (settings.RestorePoint) parameters["RestorePoint"] = true;
                    return Report(ActionResult.From(Engine.Run("Disable", parameters, bridge)), silent, output);
                case "/enable":
                    if (modules != null) parameters["Modules"] = modules;
                    return Report(ActionResult.From(Engine.Run("Enable", parameters, bridge)), silent, output);
                default:
                    output.WriteLine("Commande inconnue : " + args[0] + " (/status, /disable, /enable)");
                    return 1;
            }
        }

        private static int Report(ActionResult result, bool silent, TextWriter output)
        {
            // Lines are skipped when silent, but the exit code still comes from the result. A line
            // is marked [ERREUR] only for status ERROR, and the module id stands in for an empty
            // title.
            if (!silent)
                foreach (var l in result.Lines)
                    output.WriteLine((l.Status == "ERROR" ? "[ERREUR] " : "[OK] ") + (string.IsNullOrEmpty(l.Title) ? l.Module : l.Title) + " : " + l.Message);
            return result.ExitCode;
        }

        private static int Status(EngineResult r, bool json, string outFile, TextWriter output)
        {
            var data = r.Find("Overall");
            if (data == null)
            {
                output.WriteLine("ERROR  Analyse impossible : " + (r.Error != null ? r.Error.Message : "le moteur n'a renvoyé aucun état."));
                return 1;
            }
            string text;
            // JSON comes from an in-process PowerShell ConvertTo-Json call with depth 5, taking
            // its first output object.
            if (json)
                using (var ps = PowerShell.Create())
                    text = ps.AddCommand("ConvertTo-Json").AddParameter("InputObject", data).AddParameter("Depth", 5).Invoke()[0].ToString();
            else
                text = Summary(StatusModel.From(data));
            // The file is overwritten in UTF-8 without a byte order mark, and nothing is printed
            // to the console in that case.
            if (outFile != null) File.WriteAllText(outFile, text, new UTF8Encoding(false));
            else output.WriteLine(text);
            return 0;
        }

        private static string Summary(StatusModel s)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Ordinateur            : " + s.ComputerName + " (" + s.OsName + ")");
            sb.AppendLine("Microsoft Edge        : " + (s.EdgeInstalled ? s.EdgeVersion + " (" + s.EdgeChannels + ")" : "Non installé"));
            sb.AppendLine("WebView2 Runtime      : " + (s.WebView2Installed ? s.WebView2Version : "Absent"));
            sb.AppendLine("Navigateur par défaut : " + s.DefaultBrowserName + " [" + s.DefaultBrowserProgId + "]");
            sb.AppendLine("État                  : " + s.Overall + (string.IsNullOrEmpty(s.BlockMode) ? "" : " (blocage " + s.BlockMode + ")"));
            // The title falls back to Id, and PadRight never truncates, so a title over 26
            // characters pushes the state and detail columns to the right.
            foreach (var m in s.Modules) sb.AppendLine("  " + (m.Title ?? m.Id).PadRight(26) + m.State.PadRight(15) + m.Detail);
            foreach (var l in s.Legacy) sb.AppendLine("  Résidu 2.0 : " + l.Description);
            return sb.ToString().TrimEnd();
        }
    }
}
