using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PriviLin.Core
{
    /// <summary>Les dossiers et tubes utilises par toute l'application.</summary>
    public static class Paths
    {
        // Le numéro de version unique, affiché partout où il en faut un.
        public const string Version = "1.2.1";

        public const string AppName = "Privilin";
        // Une seule adresse de support, utilisée partout.
        public const string SupportContact = "assistance@support.example";
        public const string PrinterName = "Envoyer à Privilin";
        // Nom du logiciel dans les Programmes et fonctionnalites : il ne doit pas
        // changer d'une version a l'autre.
        public const string LegacyUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PriviLin";
        public static readonly string[] PrinterNames = { "Envoyer à Privilin", "Privilin" };

        // Détection MSIX : on interroge l'API Win32 directement.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref int length, System.Text.StringBuilder name);

        /// <summary>
        /// Cached after the first call; null means not yet checked.
        /// </summary>
        private static bool? _packaged;

        public static string ExeDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string ExePath
        {
            get { return System.Windows.Forms.Application.ExecutablePath; }
        }

        /// <summary>Gabarit Word livre avec l'application, dans le kit.</summary>
        public static string PackagedDotm
        {
            get { return Path.Combine(ExeDir, "Assets", "PriviLin-Word.dotm"); }
        }

        public static string LocalDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriviLin"); }
        }

        public static string OutboxDir
        {
            get { return Path.Combine(LocalDir, "outbox"); }
        }

        public static string InboxDir
        {
            get { return Path.Combine(LocalDir, "inbox"); }
        }

        // Le heartbeat est toujours sous LOCALAPPDATA.
        public static string HeartbeatFile
        {
            get { return Path.Combine(LocalDir, "running.txt"); }
        }

        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PriviLin"); }
        }

        public static string SettingsFile
        {
            get { return Path.Combine(DataDir, "reglages.json"); }
        }

        public static string HistoryFile
        {
            get { return Path.Combine(DataDir, "historique.json"); }
        }

        public static string LegacySettingsFile
        {
            get { return Path.Combine(DataDir, "settings.json"); }
        }

        /// <summary>La connexion au relais, ecrite par l'assistant d'activation. Separee
        /// de reglages.json a dessein.</summary>
        public static string ConnectionFile
        {
            get { return Path.Combine(DataDir, "connexion.dat"); }
        }

        public static string LogFile
        {
            get { return Path.Combine(DataDir, "privilin.log"); }
        }

        // Packagée, le process s'exécute en conteneur : l'AppData qu'il voit est le
        // virtualisé. On montre le vrai chemin, celui sous LocalCache\Roaming.
        public static string DataDirForExplorer
        {
            get
            {
                if (IsPackaged)
                {
                    try
                    {
                        // Only the packaged case looks under LocalCacheFolder; if that folder does
                        // not exist yet, the virtualised DataDir is returned.
                        string pkg = Path.Combine(
                            Windows.Storage.ApplicationData.Current.LocalCacheFolder.Path,
                            "Roaming", "PriviLin");
                        if (Directory.Exists(pkg)) return pkg;
                    }
                    catch { /* ni WinRT ni package : le dossier direct */ }
                }
                return DataDir;
            }
        }

        public static string InstallLogFile
        {
            get { return Path.Combine(DataDir, "install.log"); }
        }

        /// <summary>Composant réduit qui reçoit les jobs de l'imprimante Windows.</summary>
        public static string PrinterLauncher
        {
            get { return Path.Combine(ExeDir, "PriviLinImpression.exe"); }
        }

        /// <summary>Journal des ouvertures par l'imprimante, en clair.</summary>
        public static string PrinterLogFile
        {
            get { return Path.Combine(LocalDir, "imprimante.log"); }
        }

        /// <summary>Dossier où l'installeur pose le gabarit Word.</summary>
        public static string WordStartupDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Word\STARTUP"); }
        }

        public static string WordDotmTarget
        {
            get { return Path.Combine(WordStartupDir, "PriviLin-Word.dotm"); }
        }

        /// <summary>L'exécutable 1.x.</summary>
        public static string LegacyExe
        {
            get { return Path.Combine(LocalDir, "PriviLin.exe"); }
        }

        public static string DefaultReceptionFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Privilin - documents signés"); }
        }

        public static string UserKey
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                string raw = Environment.UserDomainName + "_" + Environment.UserName;
                // Every character that is not a letter or digit becomes '_', so the key is usable
                // in mutex and pipe names; "CLINIQUE\\a.b" style parts like "DOM" and "j.m" give
                // "DOM_j_m".
                foreach (char c in raw) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
                return sb.ToString();
            }
        }

        public static string MutexName
        {
            // The Local\ prefix scopes the mutex to the session; adding the user key gives one
            // primary instance per user.
            get { return @"Local\PriviLin11_Primary_" + UserKey; }
        }

        public static string PipeName
        {
            get { return "PriviLin11_" + UserKey; }
        }

        public static bool IsPackaged
        {
            get
            {
                // Called with a zero length and no buffer: only the return code matters, so no
                // name is ever read.
                if (!_packaged.HasValue)
                {
                    try
                    {
                        int n = 0;
                        // ERROR_INSUFFICIENT_BUFFER(122) : a l'interieur du conteneur.
                        _packaged = GetCurrentPackageFullName(ref n, null) != 15700; // APPMODEL_ERROR_NO_PACKAGE
                    }
                    catch { _packaged = false; }
                }
                // Any exception in the call, such as the function being missing on an older
                // system, counts as not packaged.
                return _packaged.Value;
            }
        }

        public static void EnsureDirs()
        {
            // CreateDirectory does nothing if the folder exists, so this can be called on every
            // start.
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(LocalDir);
        }

        // Pour nommer le fichier reçu « Nom VÉTÉRINAIRE - Titre du document ».
        public static string SafeFileName(string s)
        {
            // Null, blank, or a name made empty by trimming all become "Document".
            if (string.IsNullOrWhiteSpace(s)) return "Document";
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            s = s.Trim();
            // Cut to 150 characters and trimmed again, since the cut can leave trailing spaces.
            if (s.Length > 150) s = s.Substring(0, 150).Trim();
            return s.Length == 0 ? "Document" : s;
        }

        public static string UniquePath(string folder, string fileName)
        {
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            string path = Path.Combine(folder, fileName);
            // Numbering starts at 2, so the copies are "Titre.pdf", then "Titre (2).pdf", "Titre
            // (3).pdf".
            int n = 2;
            while (File.Exists(path)) path = Path.Combine(folder, baseName + " (" + n++ + ")" + ext);
            return path;
        }
    }
}
