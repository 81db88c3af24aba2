/*
 * Builds a plain-text support report, writes it to the user's desktop, and returns its path, or
 * null if anything fails. Create writes a header, machine and version details, the connection from
 * SecretStore, the optional Context lines, the Word integration state, and the last lines of up to
 * three log files. Optional sections sit in their own try blocks, so a failure there drops only
 * that section. Tail reads each log and passes every line through Clean, which masks tokens
 * matching a key pattern. CreateAndShow runs Create and then opens Explorer on the file, and Hint
 * turns the path or null into text to append to a message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PriviLin.Core
{
    /// <summary>
    /// Fiche d'assistance (v1.2.1) : un seul fichier texte sur le Bureau, que l'utilisateur joint à un e-mail.
    /// Il décrit le poste, la version, la connexion et les dernières lignes des journaux ; les clés
    /// reconnues y sont masquées.
    /// </summary>
    public static class SupportReport
    {
        public const string FileName = "Privilin - demande d'assistance.txt";

        /// <summary>
        /// Bureau réel de l'utilisateur : GetFolderPath suit une éventuelle redirection d'Explorer
        /// (OneDrive, GPO) que le chemin codé en dur ignorerait.
        /// </summary>
        public static string FilePath
        {
            get
            {
                // If the desktop lookup throws, or returns an empty or missing folder, the
                // Personal (Documents) folder is used instead, without checking that it exists.
                string dir = null;
                try { dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } catch { }
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                return Path.Combine(dir, FileName);
            }
        }

        /// <summary>
        /// Lignes supplémentaires fournies par l'application, ajoutées telles quelles à la fiche.
        /// </summary>
        public static Func<string> Context;

        public static string Create(string problem, string shownMessage)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("DEMANDE D'ASSISTANCE - PRIVILIN POUR WINDOWS");
                sb.AppendLine("Joignez ce fichier à un e-mail adressé à assistance@support.example.");
                sb.AppendLine("Vous pouvez ajouter quelques mots : ce que vous faisiez, depuis quand, sur quel poste.");
                sb.AppendLine(new string('=', 70));
                sb.AppendLine("Date              : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                sb.AppendLine("Problème          : " + problem);
                if (!string.IsNullOrWhiteSpace(shownMessage))
                    sb.AppendLine("Message affiché   : " + Clean(shownMessage).Replace("\n", "\n                    "));
                sb.AppendLine("Version           : Privilin 1.2.1" + (Paths.IsPackaged ? " (Microsoft Store)" : " (hors paquet)"));
                sb.AppendLine("Windows           : " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64 bits" : " 32 bits"));
                sb.AppendLine("Poste / compte    : " + Environment.MachineName + " / " + Environment.UserName);
                try
                {
                    var c = SecretStore.Load();
                    if (c != null)
                        sb.AppendLine("Connexion         : " + c.Clinic + ", poste « " + c.Device + " », " + c.EnvLabel + ", activé le " + c.ActivatedAt);
                    else
                        sb.AppendLine("Connexion         : poste non activé");
                }
                catch { }
                try
                {
                    // A null Context adds nothing; TrimEnd drops trailing newlines because
                    // AppendLine adds its own.
                    var extra = Context?.Invoke();
                    if (!string.IsNullOrEmpty(extra)) sb.AppendLine(extra.TrimEnd());
                }
                catch { }
                try
                {
                    sb.AppendLine("Word              : " + (Integration.WordInstalled ? "installé" : "absent") +
                                  ", menu Privilin " + (Integration.WordMenuInstalled ? (Integration.WordMenuUpToDate ? "à jour" : "ancienne version") : "absent"));
                    sb.AppendLine("Ancienne v1.0     : " + (Integration.LegacyInstalled ? "encore présente" : "non"));
                }
                catch { }
                sb.AppendLine(new string('=', 70));
                sb.AppendLine("Dernières lignes du journal :");
                // The main log section is always written, since Tail returns "(vide)" for a
                // missing file, while the printer and install sections are skipped entirely when
                // their files are absent.
                foreach (var line in Tail(Paths.LogFile, 40)) sb.AppendLine("  " + line);
                if (File.Exists(Paths.PrinterLogFile))
                {
                    sb.AppendLine("Journal de l'imprimante Privilin :");
                    foreach (var line in Tail(Paths.PrinterLogFile, 40)) sb.AppendLine("  " + line);
                }
                if (File.Exists(Paths.InstallLogFile))
                {
                    sb.AppendLine("Journal d'installation :");
                    foreach (var line in Tail(Paths.InstallLogFile, 15)) sb.AppendLine("  " + line);
                }

                var path = FilePath;
                // The UTF-8 byte order mark lets text editors detect the encoding of the accented
                // text; any earlier report with the same name is overwritten.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                Log.Write("Fiche d'assistance créée : " + problem);
                return path;
            }
            catch (Exception ex)
            {
                // Any failure, including the write itself, returns null, which Hint and
                // CreateAndShow treat as no file created.
                Log.Write("Fiche d'assistance impossible : " + ex.Message);
                return null;
            }
        }

        public static string Hint(string path)
        {
            return path != null
                ? "\n\nUn fichier « " + FileName + " » a été créé sur votre Bureau : joignez-le à un e-mail pour assistance@support.example."
                : "\n\nÉcrivez à assistance@support.example en décrivant le problème.";
        }

        public static string CreateAndShow(string problem, string shownMessage)
        {
            var path = Create(problem, shownMessage);
            if (path != null)
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            return path;
        }

        private static string Clean(string s)
        {
            // The pattern matches "sv_", digits, an underscore, then at least 20 letters, digits,
            // underscores or hyphens; a remainder of 19 characters is left visible. Null input
            // becomes an empty string.
            s = Regex.Replace(s ?? "", @"sv_\d+_[A-Za-z0-9_-]{20,}", "[clé masquée]");
            return s.Replace("\r", "");
        }

        private static string[] Tail(string file, int n)
        {
            try
            {
                if (!File.Exists(file)) return new[] { "(vide)" };
                string[] lines;
                // FileShare.ReadWrite allows reading a log that another handle still has open for
                // writing.
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                    lines = sr.ReadToEnd().Split('\n');
                return lines.Select(l => Clean(l.TrimEnd())).Where(l => l.Length > 0).Reverse().Take(n).Reverse().ToArray();
            }
            catch (Exception ex) { return new[] { "(illisible : " + ex.Message + ")" }; }
        }
    }
}
