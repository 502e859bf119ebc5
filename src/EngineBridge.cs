using System;

namespace EdgeManager
{
    /// <summary>
    /// Pont entre le script PowerShell (thread d'exécution) et le code .NET de l'application.
    /// Le moteur appelle Log/Progress ; ces appels sont relayés vers l'interface par des événements.
    /// </summary>
    public sealed class EngineBridge
    {
        public event Action<string, string> LogReceived;    // (niveau, message)
        public event Action<int, string> ProgressChanged;   // (pourcentage, libellé)

        public void Log(string level, string message)
        {
            // Copying the event to a local means an unsubscribe between the null check and the
            // call cannot cause a null call.
            var h = LogReceived; if (h != null) h(level ?? "INFO", message ?? "");
        }

        public void Progress(int percent, string text)
        {
            // The percentage is clamped to 0 through 100, so 130 is sent as 100 and -5 as 0.
            var h = ProgressChanged; if (h != null) h(Math.Max(0, Math.Min(100, percent)), text ?? "");
        }
    }
}
