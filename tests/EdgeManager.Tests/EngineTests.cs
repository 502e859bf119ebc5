using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EdgeManager.Tests
{
    /// <summary>Engine.ps1 tiré de l'exe, sur le poste de remplacement, lu comme la fenêtre le lit.</summary>
    [Collection("Engine")]
    public class EngineTests
    {
        private const string Ifeo = @"HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\msedge.exe";
        private const string Services = @"HKLM:\SYSTEM\CurrentControlSet\Services\";

        private static Dictionary<string, object> P(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        private static void Done(ActionResult r, int code = 0)
        {
            Assert.True(r.ExitCode == code, string.Join("\n", r.Lines.Select(l => l.Status + " " + l.Title + " : " + l.Message)));
        }

        [Fact]
        public void A_machine_with_Edge_is_scanned_as_not_protected_without_elevation_and_left_unchanged()
        {
            using (var m = new StandIn(StandIn.Edge))
            {
                m.Admin = false;
                var before = m.Snapshot();
                var s = m.Status();
                Assert.False(s.IsAdmin);
                Assert.Equal("NotProtected", s.Overall);
                Assert.True(s.EdgeInstalled);
                Assert.Equal("131.0.2903.86", s.EdgeVersion);
                Assert.Equal("Stable", s.EdgeChannels);
                Assert.Equal("131.0.2903.70", s.WebView2Version);
                Assert.Equal("Mozilla Firefox", s.DefaultBrowserName);
                Assert.False(s.DefaultIsEdge);
                Assert.Equal(ModuleInfo.Ids, s.Modules.Select(x => x.Id));
                Assert.All(new[] { "Policies", "Block", "Shortcuts" }, id => Assert.Equal("NotApplied", s.Module(id).State));
                Assert.Equal("", s.BlockMode);
                Assert.Equal("", s.LastApplied);
                Assert.Empty(s.AppliedModules);
                Assert.Equal(m.At("ProgramData", "EdgeManager", "Logs", "EdgeManager.log"), s.LogFile);
                Assert.Equal(m.At("ProgramData", "EdgeManager", "Backup"), s.BackupDir);
                Assert.Equal(before, m.Snapshot());
            }
        }

        [Fact]
        public void Recommended_disable_with_redirection_protects_and_full_enable_gives_everything_back()
        {
            using (var m = new StandIn(StandIn.Edge))
            {
                var exe = m.At("EdgeManager.exe");
                File.WriteAllText(exe, "redirecteur");
                var before = m.Snapshot();
                Done(m.Act("Disable", P("Modules", ModuleInfo.Recommendeds, "RedirectorSource", exe, "SearchEngine", "google")));

                var s = m.Status();
                Assert.Equal("Protected", s.Overall);
                Assert.Equal("Redirect", s.BlockMode);
                Assert.Equal(ModuleInfo.Recommendeds, s.AppliedModules);
                Assert.All(ModuleInfo.Recommendeds, id => Assert.Equal("Applied", s.Module(id).State));
                Assert.True(DateTime.TryParseExact(s.LastApplied, "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out _));
                var copy = m.At("Program Files", "EdgeManager", "Redirector", "EdgeManager.exe");
                Assert.Equal("\"" + copy + "\" --edge-redirect", m.Reg(Ifeo, "Debugger"));
                Assert.Equal("redirecteur", File.ReadAllText(copy));
                Assert.Equal("google", m.Reg(@"HKLM:\SOFTWARE\EdgeManager", "SearchEngine"));
                Assert.Equal("google", s.SearchEngine);
                Assert.Equal("0", m.Reg(@"HKLM:\SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled"));
                Assert.Equal("0", m.Reg(@"HKLM:\SOFTWARE\Policies\Microsoft\EdgeUpdate", "Update{2CD8A007-E189-409D-A2C8-9AF4EF3C72AA}"));
                Assert.Null(m.Reg(@"HKLM:\SOFTWARE\Policies\Microsoft\EdgeUpdate", "Update{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"));
                Assert.False(File.Exists(m.At("Users", "Public", "Desktop", "Microsoft Edge.lnk")));
                Assert.Equal(new[] { "public", "user" }, Directory.GetFiles(s.BackupDir, "Microsoft Edge.lnk", SearchOption.AllDirectories).Select(File.ReadAllText).OrderBy(t => t));
                Assert.Contains(m.Log, l => l.StartsWith("STEP "));
                Assert.Contains("Raccourcis", File.ReadAllText(s.LogFile));

                Done(m.Act("Enable"));
                Assert.Equal(before, m.Snapshot());
                Assert.False(Directory.Exists(s.BackupDir));
                s = m.Status();
                Assert.Equal("NotProtected", s.Overall);
                Assert.Empty(s.AppliedModules);
                Assert.Equal("", s.LastApplied);
            }
        }

        [Fact]
        public void Block_reports_a_deleted_redirector_as_broken_and_goes_silent_without_one()
        {
            using (var m = new StandIn(StandIn.Edge))
            {
                var exe = m.At("EdgeManager.exe");
                File.WriteAllText(exe, "redirecteur");
                Done(m.Act("Disable", P("Modules", new[] { "Block" }, "RedirectorSource", exe, "SearchEngine", "qwant")));
                File.Delete(m.At("Program Files", "EdgeManager", "Redirector", "EdgeManager.exe"));
                var s = m.Status();
                Assert.Equal("Broken", s.BlockMode);
                Assert.Equal("Partial", s.Module("Block").State);

                Done(m.Act("Disable", P("Modules", new[] { "Block" })));
                s = m.Status();
                Assert.Equal("Silent", s.BlockMode);
                Assert.True(s.Module("Block").IsApplied);
                Assert.Equal("Partial", s.Overall);
                Assert.Equal("", s.SearchEngine);
                Assert.False(Directory.Exists(m.At("Program Files", "EdgeManager", "Redirector")));
                Assert.DoesNotContain("--edge-redirect", m.Reg(Ifeo, "Debugger"));
            }
        }

        [Fact]
        public void Disable_without_elevation_is_refused_with_exit_code_3()
        {
            using (var m = new StandIn(StandIn.Edge))
            {
                m.Admin = false;
                var before = m.Snapshot();
                var r = m.Act("Disable", P("Modules", ModuleInfo.Recommendeds));
                Assert.Equal(3, r.ExitCode);
                Assert.False(r.Success);
                Assert.Equal(before, m.Snapshot());
            }
        }

        [Fact]
        public void Strict_disable_then_a_selected_enable_restores_only_the_services()
        {
            using (var m = new StandIn(StandIn.Edge, StandIn.Updater))
            {
                Done(m.Act("Disable", P("Modules", ModuleInfo.Ids, "RestorePoint", true)));
                Assert.Single(File.ReadAllLines(m.At("restore-points.log")));
                var s = m.Status();
                Assert.Equal("Protected", s.Overall);
                Assert.All(ModuleInfo.Ids, id => Assert.Equal("Applied", s.Module(id).State));
                Assert.Equal("4", m.Reg(Services + "edgeupdate", "Start"));

                Done(m.Act("Enable", P("Modules", new[] { "Services" })));
                Assert.Equal("2", m.Reg(Services + "edgeupdate", "Start"));
                Assert.Equal("3", m.Reg(Services + "MicrosoftEdgeElevationService", "Start"));
                s = m.Status();
                Assert.Equal("NotApplied", s.Module("Services").State);
                Assert.Equal(ModuleInfo.Ids.Where(id => id != "Services"), s.AppliedModules);
                Assert.All(new[] { "Policies", "Block", "Shortcuts", "Tasks", "Hosts" }, id => Assert.Equal("Applied", s.Module(id).State));
                Assert.Equal("Protected", s.Overall);
            }
        }

        [Fact]
        public void Hosts_block_is_marked_backed_up_and_removed_leaving_the_file_as_it_was()
        {
            using (var m = new StandIn(StandIn.Updater))
            {
                var hosts = m.At("Windows", "System32", "drivers", "etc", "hosts");
                var original = File.ReadAllBytes(hosts);
                Done(m.Act("Disable", P("Modules", new[] { "Hosts" })));
                var text = File.ReadAllText(hosts);
                Assert.Contains("# >>> EdgeManager", text);
                Assert.Contains(" msedge.api.cdp.microsoft.com\r\n", text);
                Assert.EndsWith("127.0.0.1 localhost", text);
                Assert.Equal(original, File.ReadAllBytes(m.At("ProgramData", "EdgeManager", "Backup", "hosts.bak")));
                Assert.Equal("Applied", m.Status().Module("Hosts").State);

                Done(m.Act("Enable", P("Modules", new[] { "Hosts" })));
                Assert.Equal(original, File.ReadAllBytes(hosts));
                Assert.Equal("NotApplied", m.Status().Module("Hosts").State);
            }
        }

        [Fact]
        public void Repair_removes_residues_of_version_2_and_leaves_an_ambiguous_one()
        {
            using (var m = new StandIn(@"
                Key 'HKLM:\SOFTWARE\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\ASR' @{ ExploitGuard_ASR_Rules = 1 }
                Key 'HKLM:\SOFTWARE\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\ASR\Rules' @{}
                Key 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\SrpV2\Exe\a61c8b2c-a319-4cd0-9690-d2177cad7b51' @{ Value = '<FilePathRule Action=""Deny""><FilePathCondition Path=""%PROGRAMFILES%\Microsoft\Edge\Application\msedge.exe"" /></FilePathRule>' }
                Key 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\SrpV2\Exe\921cc481-6e17-4653-8f75-050b80acca20' @{ Value = '<FilePathRule Action=""Allow""><FilePathCondition Path=""%WINDIR%\*"" /></FilePathRule>' }
                Key 'HKLM:\SYSTEM\CurrentControlSet\Services\AppIDSvc' @{ Start = 2 }"))
            {
                var s = m.Status();
                Assert.Equal(new[] { "AsrEmpty", "AppLocker", "AppIDSvc" }, s.Legacy.Select(l => l.Id));
                Assert.Equal(new[] { "AppIDSvc" }, s.Legacy.Where(l => l.Ambiguous).Select(l => l.Id));

                var r = m.Act("Repair");
                Done(r);
                Assert.Equal(3, r.Lines.Count);
                Assert.False(Directory.Exists(m.At("Registry", "HKLM", "SOFTWARE", "Policies", "Microsoft", "Windows Defender", "Windows Defender Exploit Guard", "ASR")));
                Assert.False(Directory.Exists(m.At("Registry", "HKLM", "SOFTWARE", "Policies", "Microsoft", "Windows", "SrpV2", "Exe", "a61c8b2c-a319-4cd0-9690-d2177cad7b51")));
                Assert.True(Directory.Exists(m.At("Registry", "HKLM", "SOFTWARE", "Policies", "Microsoft", "Windows", "SrpV2", "Exe", "921cc481-6e17-4653-8f75-050b80acca20")));
                Assert.Equal("2", m.Reg(Services + "AppIDSvc", "Start"));
                Assert.Equal(new[] { "AppIDSvc" }, m.Status().Legacy.Select(l => l.Id));
            }
        }

        [Fact]
        public void CleanUserData_deletes_the_profile_of_every_channel_and_nothing_else()
        {
            using (var m = new StandIn(@"
                File $env:LOCALAPPDATA 'Microsoft/Edge/User Data/Default/Bookmarks' '{}'
                File $env:LOCALAPPDATA 'Microsoft/Edge Beta/User Data/Default/History' 'x'
                File $env:LOCALAPPDATA 'Microsoft/Edge/Application/msedge.exe' 'MZ'"))
            {
                var r = m.Act("CleanUserData");
                Done(r);
                Assert.Equal(2, r.Lines.Count);
                Assert.False(Directory.Exists(m.At("Users", Environment.UserName, "AppData", "Local", "Microsoft", "Edge", "User Data")));
                Assert.False(Directory.Exists(m.At("Users", Environment.UserName, "AppData", "Local", "Microsoft", "Edge Beta", "User Data")));
                Assert.True(File.Exists(m.At("Users", Environment.UserName, "AppData", "Local", "Microsoft", "Edge", "Application", "msedge.exe")));
            }
        }

        [Fact]
        public void A_failing_step_gives_exit_code_2_and_the_other_modules_are_applied()
        {
            // Fichier hosts illisible, restauration système coupée par stratégie.
            using (var m = new StandIn(StandIn.Edge, @"
                New-Item (Join-Path $env:SystemRoot 'System32/drivers/etc/hosts') -ItemType Directory -Force | Out-Null
                Key 'HKLM:\SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore' @{ DisableSR = 1 }"))
            {
                var r = m.Act("Disable", P("Modules", new[] { "Policies", "Hosts" }, "RestorePoint", true));
                Done(r, 2);
                Assert.Equal(1, r.Errors);
                Assert.Equal("ERROR", r.Lines.Single(l => l.Module == "Hosts").Status);
                Assert.Contains(m.Log, l => l.StartsWith("WARN Point de restauration"));
                var s = m.Status();
                Assert.Equal(new[] { "Policies" }, s.AppliedModules);
                Assert.Equal("Applied", s.Module("Policies").State);
            }
        }
    }
}
