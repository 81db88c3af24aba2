using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PriviLin.Core;
using PriviLin.UI;

namespace PriviLin
{
    static class Program
    {
        /// <summary>
        /// PriviLin.exe [send a.pdf b.pdf | sendword a.pdf | imprimer pdf nom application | fetch |
        /// settings | quit | --tray] [--dev]. Une seule instance par utilisateur : un second
        /// lancement lui passe sa ligne de commande et s'arrête.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Paths.EnsureDirs();
            Application.EnableVisualStyles();

            string message = Ipc.Pack(args.FirstOrDefault() ?? "", args.Skip(1).ToArray());
            using (var mutex = new Mutex(true, Paths.MutexName, out bool primary))
            {
                // Sous Mono le mutex nommé n'est pas vu des autres processus : l'instance qui
                // tourne est alors reconnue à son canal, qui répond.
                if (!primary) { Ipc.Send(message); return; }
                if (Ipc.Send(message, 300)) return;

                if (Integration.LegacyInstalled)
                {
                    Application.Run(new LegacyForm());
                    if (Integration.LegacyInstalled) return;
                }

                var settings = Json.Load<AppSettings>(Paths.SettingsFile);
                var connection = SecretStore.Load();
                string[] command = Integration.LaunchedAtStartup() ? new[] { "--tray" } : args;
                if (settings == null || connection == null)
                {
                    string env = args.Contains("--dev") ? "DEV" : "PROD";
                    using (var wizard = new SetupWizard(env, connection, settings ?? Integration.LegacySettings()))
                    {
                        Application.Run(wizard);
                        if (!wizard.Completed) return;
                        connection = wizard.ResultConnection;
                        settings = wizard.ResultSettings;
                    }
                    command = new[] { "welcome" };
                }

                var tray = new TrayContext(connection, settings);
                tray.Handle(command);
                Application.Run(tray);
                if (!tray.RestartRequested) return;
            }
            // Poste déconnecté : l'assistant redemande le code établissement.
            Process.Start(Application.ExecutablePath, string.Join(" ", args.Where(a => a == "--dev")));
        }
    }
}
