using System.Threading;
using System.Windows;

namespace EdgeManager
{
    /// <summary>Démarrage de la fenêtre principale, une seule à la fois.</summary>
    public static class Gui
    {
        private const string InstanceName = @"Local\EdgeManager.Gui";
        private static Mutex Instance;

        /// <summary>Prend la place de l'instance unique ; faux si une autre fenêtre est déjà ouverte.</summary>
        public static bool ClaimInstance()
        {
            bool created;
            var m = new Mutex(true, InstanceName, out created);
            if (created) Instance = m; else m.Dispose();
            return created;
        }

        public static void ReleaseInstance()
        {
            if (Instance == null) return;
            Instance.ReleaseMutex();
            Instance.Dispose();
            Instance = null;
        }

        /// <summary>Ouvre la fenêtre (en lecture seule sans droits administrateur) et attend sa fermeture.</summary>
        public static int Run()
        {
            // Une seconde ouverture laisse la première fenêtre telle quelle et s'arrête.
            if (!ClaimInstance()) return 0;
            try
            {
                var settings = Settings.Load();
                var app = new Application();
                Theme.Init(app);
                Theme.Apply(settings.Theme);
                var controller = new MainController(settings, !Elevation.IsElevated);
                return app.Run(controller.Window);
            }
            finally { ReleaseInstance(); }
        }
    }
}
