using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Cryptography;
using Xunit;

namespace EdgeManager.Tests
{
    /// <summary>
    /// Les variables d'environnement du stand-in sont celles du processus : les tests du moteur
    /// tournent l'un après l'autre, seuls.
    /// </summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection { }

    /// <summary>
    /// Un poste de remplacement (stubs/Windows.psm1) sous un dossier temporaire. Le moteur y tourne
    /// comme dans Engine.Run (script de l'exe, vrai EngineBridge), sans la stratégie d'exécution,
    /// propre à Windows.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "em-engine-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();
        private static readonly string Stub = Path.Combine(RepoRoot(), "stubs", "Windows.psm1");

        /// <summary>Edge Stable et WebView2 installés, deux raccourcis, une stratégie du propriétaire, Firefox par défaut.</summary>
        public const string Edge = @"
            Key 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{56EB18F8-B008-4CBD-B6D2-8C97FE7E9062}' @{ pv = '131.0.2903.86' }
            Key 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}' @{ pv = '131.0.2903.70' }
            File ${env:ProgramFiles(x86)} 'Microsoft/Edge/Application/msedge.exe' 'MZ'
            File $env:PUBLIC 'Desktop/Microsoft Edge.lnk' 'public'
            File $env:APPDATA 'Microsoft/Windows/Start Menu/Programs/Microsoft Edge.lnk' 'user'
            Key 'HKLM:\SOFTWARE\Policies\Microsoft\Edge' @{ StartupBoostEnabled = 1 }
            Key 'HKCU:\SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice' @{ ProgId = 'FirefoxURL-308046B0AF4A39CB' }";

        /// <summary>Services, tâches Edge Update et fichier hosts, pour le profil strict.</summary>
        public const string Updater = @"
            Key 'HKLM:\SYSTEM\CurrentControlSet\Services\edgeupdate' @{ Start = 2 }
            Key 'HKLM:\SYSTEM\CurrentControlSet\Services\edgeupdatem' @{ Start = 3 }
            Key 'HKLM:\SYSTEM\CurrentControlSet\Services\MicrosoftEdgeElevationService' @{ Start = 3 }
            File $env:SystemRoot 'System32/Tasks/MicrosoftEdgeUpdateTaskMachineCore' '<Task><Settings><Enabled>true</Enabled></Settings></Task>'
            File $env:SystemRoot 'System32/Tasks/MicrosoftEdgeUpdateTaskMachineUA' '<Task><Settings></Settings></Task>'
            File $env:SystemRoot 'System32/drivers/etc/hosts' ""# hosts`r`n127.0.0.1 localhost""";

        private const string Helpers = @"
            $ErrorActionPreference = 'Stop'
            function Key($k, $v) { if (-not (Test-Path $k)) { New-Item $k -Force | Out-Null }; foreach ($n in $v.Keys) { Set-ItemProperty $k $n $v[$n] } }
            function File($base, $rel, $text) { $f = Join-Path $base $rel; New-Item (Split-Path $f) -ItemType Directory -Force | Out-Null; Set-Content -LiteralPath $f $text -NoNewline }
            New-Item $env:ProgramFiles -ItemType Directory -Force | Out-Null
            New-Item $env:ProgramData -ItemType Directory -Force | Out-Null
";

        public StandIn(params string[] layout)
        {
            Environment.SetEnvironmentVariable("EDGEMANAGER_STANDIN", Root);
            Admin = true;
            Ps(Helpers + string.Join("\n", layout));
        }

        public bool Admin { set { Environment.SetEnvironmentVariable("EDGEMANAGER_STANDIN_ADMIN", value ? null : "0"); } }

        public string At(params string[] parts) { return Path.Combine(new[] { Root }.Concat(parts).ToArray()); }

        /// <summary>PowerShell sur le poste de remplacement (pose d'éléments, lecture du registre).</summary>
        public Collection<PSObject> Ps(string script)
        {
            using (var rs = Open())
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = rs;
                var output = ps.AddScript(Helpers + script).Invoke();
                if (ps.HadErrors) throw new InvalidOperationException(string.Join("\n", ps.Streams.Error));
                return output;
            }
        }

        public string Reg(string key, string name)
        {
            var o = Ps(string.Format("(Get-ItemProperty -Path '{0}' -Name '{1}' -ErrorAction SilentlyContinue).'{1}'", key, name));
            return o.Count == 0 || o[0] == null ? null : o[0].ToString();
        }

        /// <summary>Ce que fait Engine.Run, à la stratégie d'exécution près.</summary>
        public EngineResult Run(string action, IDictionary<string, object> parameters = null)
        {
            var result = new EngineResult();
            var bridge = new EngineBridge();
            bridge.LogReceived += (level, text) => { lock (Log) Log.Add(level + " " + text); };
            try
            {
                using (var rs = Open())
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = rs;
                    ps.AddScript(Engine.Script).AddParameter("Action", action).AddParameter("Bridge", bridge);
                    if (parameters != null)
                        foreach (var kv in parameters) ps.AddParameter(kv.Key, kv.Value);
                    ps.Streams.Error.DataAdded += (s, e) => { var err = ps.Streams.Error[e.Index].ToString(); lock (result.Errors) result.Errors.Add(err); bridge.Log("WARN", err); };
                    result.Output = ps.Invoke();
                }
            }
            catch (Exception ex) { result.Error = ex; }
            return result;
        }

        public StatusModel Status()
        {
            var r = Run("Status");
            Assert.Null(r.Error);
            return StatusModel.From(r.Find("Overall"));
        }

        public ActionResult Act(string action, IDictionary<string, object> parameters = null)
        {
            return ActionResult.From(Run(action, parameters));
        }

        /// <summary>Chaque dossier et fichier du poste, avec l'empreinte de son contenu (hors journal et cache DNS).</summary>
        public List<string> Snapshot()
        {
            return Directory.GetFileSystemEntries(Root, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(Root.Length))
                .Where(p => !p.StartsWith("/ProgramData/EdgeManager") && p != "/dns-cache" && p != "/restore-points.log")
                .Select(p => File.Exists(Root + p) ? p + " " + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Root + p))) : p + "/")
                .OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        private static Runspace Open()
        {
            var rs = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());
            rs.Open();
            using (var ps = PowerShell.Create()) { ps.Runspace = rs; ps.AddCommand("Import-Module").AddParameter("Name", Stub).Invoke(); }
            return rs;
        }

        public static string RepoRoot()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "src", "EdgeManager.csproj"))) d = d.Parent;
            return d.FullName;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
