/*
 * Converts the PSObject graph returned by the PowerShell engine into plain .NET models for the
 * interface. The PSX helpers read one named property, unwrap PSObject wrappers and coerce the
 * value to a string, bool, int, nested object or item sequence. When a property is missing or
 * cannot be converted they return empty defaults ("", false, 0, null or no items) instead of
 * throwing. StatusModel.From and ActionResult.From build the status snapshot and the outcome of an
 * action from these helpers. ModuleInfo holds the fixed catalogue of protection modules, with
 * their display order and the recommended subset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace EdgeManager
{
    /// <summary>Accès typé aux objets PSObject renvoyés par le moteur.</summary>
    public static class PSX
    {
        /// <summary>
        /// Returns the property value exactly as stored, which may still be wrapped in a PSObject.
        /// A null object and an absent property both give null, so lookups on a missing nested
        /// object can be chained safely.
        /// </summary>
        public static object Raw(PSObject o, string name)
        {
            if (o == null) return null;
            var p = o.Properties[name];
            return p == null ? null : p.Value;
        }

        /// <summary>Valeur d'une propriété, déballée (les hashtables sérialisées par PowerShell deviennent un PSObject).</summary>
        public static object Get(PSObject o, string name)
        {
            object v = Raw(o, name);
            var pso = v as PSObject;
            // A wrapped value is unwrapped to its base object unless that base is a
            // PSCustomObject, whose properties live on the PSObject wrapper and would be lost by
            // unwrapping.
            return pso != null && !(pso.BaseObject is PSCustomObject) ? pso.BaseObject : v;
        }

        public static string Str(PSObject o, string name)
        {
            object v = Get(o, name);
            // A missing property or a null value becomes an empty string.
            return v == null ? "" : v.ToString();
        }

        public static bool Bool(PSObject o, string name)
        {
            object v = Get(o, name);
            if (v is bool) return (bool)v;
            // Besides real booleans, strings such as "True" or "false" are parsed
            // case-insensitively; anything else gives false, including null and the number 1,
            // because bool.TryParse rejects "1".
            bool b; if (v != null && bool.TryParse(v.ToString(), out b)) return b;
            return false;
        }

        public static int Int(PSObject o, string name)
        {
            object v = Get(o, name);
            if (v == null) return 0;
            // Convert.ToInt32 accepts numbers and numeric strings; a value that cannot be
            // converted or does not fit, such as "abc" or 3000000000, gives 0 instead of an
            // exception.
            try { return Convert.ToInt32(v); } catch { return 0; }
        }

        /// <summary>
        /// Reads through Raw rather than Get, so a custom object keeps its PSObject wrapper and its
        /// properties stay readable by the other helpers. A bare value is wrapped in a new
        /// PSObject, and a missing one gives null, which later reads turn into defaults.
        /// </summary>
        public static PSObject Obj(PSObject o, string name)
        {
            object v = Raw(o, name);
            if (v == null) return null;
            return v as PSObject ?? new PSObject(v);
        }

        /// <summary>Éléments d'une table ou d'une liste renvoyée par le moteur.</summary>
        public static IEnumerable<PSObject> Items(PSObject o, string name)
        {
            // Handles three shapes: a single custom object becomes a one-item sequence, and any
            // non-string collection is yielded element by element. Any other scalar becomes one
            // wrapped item, so a property holding one record instead of a list can still be
            // iterated.
            object v = Raw(o, name);
            var pso = v as PSObject;
            if (pso != null) v = pso.BaseObject;
            if (v == null) yield break;

            var custom = v as PSCustomObject;
            if (custom != null) { if (pso != null) yield return pso; yield break; }

            var enumerable = v as System.Collections.IEnumerable;
            // Strings are excluded because they enumerate as characters; a string falls through
            // and is yielded as a single item.
            if (enumerable != null && !(v is string))
            {
                foreach (var item in enumerable)
                {
                    if (item == null) continue;
                    // Null elements are skipped above, and bare elements are wrapped so every
                    // caller receives PSObject instances; enumerating a hashtable here yields its
                    // DictionaryEntry pairs.
                    yield return item as PSObject ?? new PSObject(item);
                }
                yield break;
            }
            yield return new PSObject(v);
        }
    }

    // ------------------------------------------------------------------ Modèles applicatifs

    /// <summary>Méta-données affichées dans l'interface pour chaque module de protection.</summary>
    public sealed class ModuleInfo
    {
        /// <summary>
        /// Display metadata for one module. Id is the key exchanged with the engine and used by
        /// Get, Recommendeds and Ids.
        /// </summary>
        public readonly string Id, Title, Icon, Description, Impact;
        public readonly bool Recommended, Caution;

        /// <summary>
        /// The constructor is private, so the instances in All are the only ones that exist.
        /// </summary>
        private ModuleInfo(string id, string title, string icon, string description, string impact,
                           bool recommended, bool caution)
        {
            Id = id; Title = title; Icon = icon; Description = description; Impact = impact;
            Recommended = recommended; Caution = caution;
        }

        /// <summary>Ordre d'affichage.</summary>
        public static readonly ModuleInfo[] All = new[]
        {
            new ModuleInfo("Policies", "Stratégies de groupe", "\uE8D7",
                "Bloque l'installation et les mises à jour d'Edge (Stable, Beta, Dev, Canary), coupe le démarrage anticipé, l'exécution en arrière-plan, la télémétrie et les incitations à devenir navigateur par défaut.",
                "Méthode officielle Microsoft. WebView2 continue de recevoir ses mises à jour de sécurité.", true, false),
            new ModuleInfo("Block", "Blocage de l'exécution", "\uE733",
                "Empêche msedge.exe de démarrer, quel que soit le point d'entrée : raccourci, recherche Windows, widgets, liens « microsoft-edge: ».",
                "Avec la redirection intelligente, ces liens s'ouvrent dans votre navigateur par défaut.", true, false),
            new ModuleInfo("Shortcuts", "Raccourcis", "\uE71B",
                "Retire les raccourcis Microsoft Edge du Bureau et du menu Démarrer. Ils sont sauvegardés et remis en place lors de la restauration.",
                "Aucun effet sur les autres applications.", true, false),
            new ModuleInfo("Tasks", "Tâches planifiées", "\uE823",
                "Désactive les tâches planifiées Microsoft Edge Update qui vérifient et réinstallent Edge.",
                "Suspend aussi les mises à jour automatiques de WebView2.", false, true),
            new ModuleInfo("Services", "Services", "\uE912",
                "Arrête et désactive les services Microsoft Edge Update et Microsoft Edge Elevation.",
                "Suspend aussi les mises à jour automatiques de WebView2.", false, true),
            new ModuleInfo("Hosts", "Blocage réseau", "\uE774",
                "Bloque les serveurs de mise à jour et de services d'Edge dans le fichier hosts (cache DNS vidé automatiquement).",
                "Microsoft Defender peut signaler une modification du fichier hosts.", false, true),
        };

        /// <summary>
        /// Uses a case-sensitive comparison and returns null for an unknown id.
        /// </summary>
        public static ModuleInfo Get(string id)
        {
            return All.FirstOrDefault(m => m.Id == id);
        }

        /// <summary>
        /// Rebuilt on each access, in display order; with the table above it yields Policies, Block
        /// and Shortcuts.
        /// </summary>
        public static string[] Recommendeds { get { return All.Where(m => m.Recommended).Select(m => m.Id).ToArray(); } }
        public static string[] Ids { get { return All.Select(m => m.Id).ToArray(); } }
    }

    public sealed class ModuleState
    {
        public string Id, Title, State, Detail;

        /// <summary>
        /// State is compared case-sensitively, so "applied" counts as neither applied nor partial.
        /// </summary>
        public bool IsApplied { get { return State == "Applied"; } }
        public bool IsPartial { get { return State == "Partial"; } }
    }

    public sealed class LegacyItem
    {
        public string Id, Description;
        public bool Ambiguous;
    }

    public sealed class StatusModel
    {
        public string EngineVersion, ComputerName, UserName, OsName, Overall, BlockMode, LastApplied,
                      SearchEngine, LogFile, BackupDir;
        public bool IsAdmin;
        public readonly List<ModuleState> Modules = new List<ModuleState>();
        public readonly List<string> AppliedModules = new List<string>();
        public readonly List<LegacyItem> Legacy = new List<LegacyItem>();

        // Environnement
        public bool EdgeInstalled, WebView2Installed, DefaultIsEdge;
        public string EdgeVersion, EdgeChannels, WebView2Version, DefaultBrowserName, DefaultBrowserProgId;
        public int EdgeProcesses;

        /// <summary>
        /// An id the engine did not report gives a new NotApplied state that is not added to
        /// Modules.
        /// </summary>
        public ModuleState Module(string id)
        {
            return Modules.FirstOrDefault(m => m.Id == id) ?? new ModuleState { Id = id, State = "NotApplied", Detail = "" };
        }

        public bool Protected { get { return Overall == "Protected"; } }

        /// <summary>
        /// A null input returns a model whose strings stay null rather than "", because no property
        /// is read.
        /// </summary>
        public static StatusModel From(PSObject o)
        {
            var s = new StatusModel();
            if (o == null) return s;
            s.EngineVersion = PSX.Str(o, "EngineVersion");
            s.ComputerName = PSX.Str(o, "ComputerName");
            s.UserName = PSX.Str(o, "UserName");
            s.OsName = PSX.Str(o, "OsName");
            s.IsAdmin = PSX.Bool(o, "IsAdmin");
            s.Overall = PSX.Str(o, "Overall");
            s.BlockMode = PSX.Str(o, "BlockMode");
            s.LastApplied = PSX.Str(o, "LastApplied");
            s.SearchEngine = PSX.Str(o, "SearchEngine");
            s.LogFile = PSX.Str(o, "LogFile");
            s.BackupDir = PSX.Str(o, "BackupDir");
            s.EdgeProcesses = PSX.Int(o, "EdgeProcesses");
            // When Edge, WebView2 or DefaultBrowser is absent, Obj returns null and the nested
            // reads fall back to false and "".
            var edge = PSX.Obj(o, "Edge"); s.EdgeInstalled = PSX.Bool(edge, "Installed"); s.EdgeVersion = PSX.Str(edge, "Version"); s.EdgeChannels = PSX.Str(edge, "Channels");
            var wv = PSX.Obj(o, "WebView2"); s.WebView2Installed = PSX.Bool(wv, "Installed"); s.WebView2Version = PSX.Str(wv, "Version");
            var db = PSX.Obj(o, "DefaultBrowser"); s.DefaultBrowserName = PSX.Str(db, "Name"); s.DefaultBrowserProgId = PSX.Str(db, "ProgId"); s.DefaultIsEdge = PSX.Bool(db, "IsEdge");
            foreach (var item in PSX.Items(o, "Modules"))
                s.Modules.Add(new ModuleState { Id = PSX.Str(item, "Id"), Title = PSX.Str(item, "Title"), State = PSX.Str(item, "State"), Detail = PSX.Str(item, "Detail") });
            // Each entry is taken as a string when it is one, otherwise through ToString; empty
            // entries are dropped.
            foreach (var m in PSX.Items(o, "AppliedModules")) { var v = m.BaseObject as string ?? m.ToString(); if (!string.IsNullOrEmpty(v)) s.AppliedModules.Add(v); }
            foreach (var item in PSX.Items(o, "Legacy"))
                s.Legacy.Add(new LegacyItem { Id = PSX.Str(item, "Id"), Description = PSX.Str(item, "Description"), Ambiguous = PSX.Bool(item, "Ambiguous") });
            return s;
        }
    }

    public sealed class ActionResult
    {
        public string Action;
        public bool Success;
        /// <summary>
        /// ExitCode starts at 1, so the early failure returns below keep a non-zero code without
        /// setting it.
        /// </summary>
        public int ExitCode = 1, Errors;
        public sealed class ActionLine { public string Module, Title, Status, Message; }
        public readonly List<ActionLine> Lines = new List<ActionLine>();

        public static ActionResult From(EngineResult r)
        {
            var a = new ActionResult();
            if (r.Error != null)
            {
                a.Success = false;
                // An engine exception whose message contains "administrateur" in any case maps to
                // exit code 3; every other exception maps to 1.
                a.ExitCode = r.Error.Message.IndexOf("administrateur", StringComparison.OrdinalIgnoreCase) >= 0 ? 3 : 1;
                a.Lines.Add(new ActionLine { Module = "Engine", Title = "Moteur", Status = "ERROR", Message = r.Error.Message });
                a.Errors = 1;
                return a;
            }
            // Find returns the last output object that has a Results property.
            var o = r.Find("Results");
            // With neither an exception nor a Results object, Success stays false and ExitCode
            // stays 1.
            if (o == null)
            {
                a.Lines.Add(new ActionLine { Module = "Engine", Title = "Moteur", Status = "ERROR", Message = "Aucun résultat renvoyé par le moteur." });
                a.Errors = 1;
                return a;
            }
            a.Action = PSX.Str(o, "Action");
            a.Success = PSX.Bool(o, "Success");
            // From here every value comes from the engine, so a missing ExitCode reads as 0 even
            // when Success is false.
            a.ExitCode = PSX.Int(o, "ExitCode");
            a.Errors = PSX.Int(o, "Errors");
            foreach (var item in PSX.Items(o, "Results"))
                a.Lines.Add(new ActionLine { Module = PSX.Str(item, "Module"), Title = PSX.Str(item, "Title"), Status = PSX.Str(item, "Status"), Message = PSX.Str(item, "Message") });
            return a;
        }
    }
}
