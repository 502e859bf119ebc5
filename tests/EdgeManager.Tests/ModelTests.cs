using System.Linq;
using System.Management.Automation;
using EdgeManager;
using Xunit;

namespace EdgeManager.Tests
{
    /// <summary>Lecture des objets du moteur (StatusModel, ActionResult, PSX) tels qu'un runspace PowerShell les rend.</summary>
    public class ModelTests
    {
        private static System.Collections.ObjectModel.Collection<PSObject> Ps(string script)
        {
            using (var ps = PowerShell.Create()) return ps.AddScript(script).Invoke();
        }

        [Fact]
        public void Status_reads_nested_objects_lists_and_numeric_text()
        {
            var r = new EngineResult { Output = Ps(@"
                'texte libre'
                [pscustomobject]@{ Overall = 'Protected'; IsAdmin = 'True'; EdgeProcesses = '3'; BlockMode = 'Redirect'
                    Edge = [pscustomobject]@{ Installed = $true; Version = '131.0.2903.70'; Channels = 'Stable' }
                    DefaultBrowser = [pscustomobject]@{ Name = 'Firefox'; IsEdge = 'False' }
                    Modules = [pscustomobject]@{ Id = 'Block'; Title = 'Blocage'; State = 'Applied'; Detail = 'Redirection' }
                    AppliedModules = 'Block'
                    Legacy = @([pscustomobject]@{ Id = 'Asr'; Description = 'Stratégie ASR vide'; Ambiguous = 'false' }, $null) }") };
            var s = StatusModel.From(r.Find("Overall"));
            Assert.Equal("texte libre", r.FirstString());
            Assert.True(s.Protected);
            Assert.True(s.IsAdmin);
            Assert.Equal(3, s.EdgeProcesses);
            Assert.True(s.EdgeInstalled);
            Assert.Equal("131.0.2903.70", s.EdgeVersion);
            Assert.Equal("Firefox", s.DefaultBrowserName);
            Assert.False(s.DefaultIsEdge);
            // WebView2 absent : valeurs vides, sans exception.
            Assert.False(s.WebView2Installed);
            Assert.Equal("", s.WebView2Version);
            // Un seul module au lieu d'une liste, une chaîne au lieu d'un tableau, une entrée nulle ignorée.
            Assert.True(s.Module("Block").IsApplied);
            Assert.Equal("NotApplied", s.Module("Hosts").State);
            Assert.Equal(new[] { "Block" }, s.AppliedModules);
            Assert.Single(s.Legacy);
            Assert.False(s.Legacy[0].Ambiguous);
        }

        [Fact]
        public void Status_of_nothing_is_empty_and_never_null()
        {
            var s = StatusModel.From(null);
            Assert.False(s.Protected);
            Assert.Empty(s.Modules);
            var o = Ps("[pscustomobject]@{ Overall = 'NotProtected'; EdgeProcesses = 'abc'; Edge = $null }")[0];
            s = StatusModel.From(o);
            Assert.Equal(0, s.EdgeProcesses);
            Assert.Equal("", s.EdgeVersion);
            Assert.Equal("", s.BlockMode);
        }

        [Fact]
        public void Action_result_reads_the_last_results_object_and_its_lines()
        {
            var a = ActionResult.From(new EngineResult { Output = Ps(@"
                [pscustomobject]@{ Results = @() ; ExitCode = 1 }
                [pscustomobject]@{ Action = 'Disable'; Success = $false; ExitCode = 2; Errors = 1
                    Results = @([pscustomobject]@{ Module = 'Policies'; Title = 'Stratégies'; Status = 'OK'; Message = 'Appliqué' },
                                [pscustomobject]@{ Module = 'Hosts'; Title = 'Blocage réseau'; Status = 'ERROR'; Message = 'Accès refusé' }) }") });
            Assert.Equal("Disable", a.Action);
            Assert.Equal(2, a.ExitCode);
            Assert.Equal(new[] { "OK", "ERROR" }, a.Lines.Select(l => l.Status));
        }

        [Theory]
        [InlineData("Ce moteur doit être exécuté en tant qu'Administrateur.", 3)]
        [InlineData("Le fichier est introuvable.", 1)]
        public void Action_result_of_an_engine_error(string message, int exitCode)
        {
            var a = ActionResult.From(new EngineResult { Error = new System.Exception(message) });
            Assert.False(a.Success);
            Assert.Equal(exitCode, a.ExitCode);
            Assert.Equal("ERROR", a.Lines.Single().Status);
        }

        [Fact]
        public void Action_result_without_a_results_object_is_a_failure()
        {
            var a = ActionResult.From(new EngineResult { Output = Ps("'rien'") });
            Assert.False(a.Success);
            Assert.Equal(1, a.ExitCode);
            Assert.Equal(1, a.Errors);
        }
    }
}
