using System;
using System.IO;
using EdgeManager;
using Xunit;

namespace EdgeManager.Tests
{
    /// <summary>
    /// La ligne de commande par son point d'entrée. Ici Engine.Run ne peut pas ouvrir son runspace
    /// (la stratégie d'exécution qu'il fixe n'existe que sous Windows) : on lit ce qu'elle fait de cet échec.
    /// </summary>
    [Collection("Console")]
    public class CommandLineTests
    {
        private static int Run(out string text, params string[] args)
        {
            var previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { return CommandLine.Run(args); }
            finally { Console.SetOut(previous); text = writer.ToString(); }
        }

        [Fact]
        public void Commands_report_engine_failures_and_wrong_arguments()
        {
            string text;
            Assert.Equal(1, Run(out text, "/status", "/json", "/out:" + Path.Combine(Path.GetTempPath(), "em-status.json")));
            Assert.Contains("Analyse impossible", text);

            Assert.Equal(1, Run(out text, "/disable", "/strict"));
            Assert.Contains("[ERREUR] Moteur", text);

            Assert.Equal(1, Run(out text, "/enable", "/silent"));
            Assert.Equal("", text);

            Assert.Equal(1, Run(out text, "/disable", "/modules:Policies,Navigateur"));
            Assert.StartsWith("Module inconnu : Navigateur", text);

            Assert.Equal(1, Run(out text, "/restaurer"));
            Assert.StartsWith("Commande inconnue : /restaurer", text);
        }
    }
}
