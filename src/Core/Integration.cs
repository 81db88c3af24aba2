/*
 * Windows-side helpers for a packaged desktop app, plus the small services they rely on.
 * Integration toggles the logon startup task, copies or deletes a Word template under retry and
 * stop rules, detects and removes a virtual printer through winspool, and gathers all of this into
 * one status list. Ipc lets a second launch pass a newline-joined command to the running instance
 * over a named pipe. Json reads and writes settings with DataContractJsonSerializer, and Vet is
 * one such serializable record. Log appends timestamped lines to two files under one shared lock,
 * and nearly every failure elsewhere is swallowed and reported through it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;

namespace PriviLin.Core
{
    // Tout ce qui touche à Windows lui-même : démarrage avec la session, surfaces
    // d'intégration, imprimante virtuelle.
    public static class Integration
    {
        /// <summary>
        /// Must match the startup task id declared in the package manifest, because
        /// StartupTask.GetAsync looks the task up by this string.
        /// </summary>
        public const string StartupTaskId = "PriviLinTray";

        // ---------- démarrage avec Windows ----------

        public static async Task<StartupTaskState?> SetStartup(bool on)
        {
            // Startup tasks exist only for packaged apps, so an unpackaged run returns null
            // without touching the API; null also signals any exception below.
            if (!Paths.IsPackaged) return null;
            try
            {
                var task = await StartupTask.GetAsync(StartupTaskId);
                if (on)
                {
                    // The user or a policy can refuse the request, so the returned state may be
                    // DisabledByUser or DisabledByPolicy rather than Enabled; it is returned as is
                    // for the caller to show.
                    var state = await task.RequestEnableAsync();
                    Log.Write("Démarrage avec Windows : " + state);
                    return state;
                }
                // Disable is synchronous, so the State read right after already reflects it.
                task.Disable();
                Log.Write("Démarrage avec Windows désactivé");
                return task.State;
            }
            catch (Exception ex) { Log.Write("Tâche de démarrage : " + ex.Message); return null; }
        }

        /// <summary>
        /// Null means either unpackaged or unreadable; GetStatus tells the two apart with
        /// Paths.IsPackaged.
        /// </summary>
        public static async Task<StartupTaskState?> StartupState()
        {
            if (!Paths.IsPackaged) return null;
            try { return (await StartupTask.GetAsync(StartupTaskId)).State; }
            catch (Exception ex) { Log.Write("Tâche de démarrage illisible : " + ex.Message); return null; }
        }

        // L'application a-t-elle été lancée en tâche d'ouverture de session ?
        public static bool LaunchedAtStartup()
        {
            if (!Paths.IsPackaged) return false;
            try
            {
                // Only a launch triggered by the logon startup task has kind StartupTask; any
                // failure to read activation data counts as a normal launch.
                var args = AppInstance.GetActivatedEventArgs();
                return args != null && args.Kind == ActivationKind.StartupTask;
            }
            catch { return false; }
        }

        public static void OpenStartupSettings()
        {
            // ms-settings URIs open only through the shell, hence UseShellExecute; failures are
            // ignored.
            try { Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true }); }
            catch { }
        }

        // ---------- intégration de Word ----------

        public static bool WordInstalled
        {
            get
            {
                try
                {
                    // Two independent probes: the machine-wide App Paths entry, then the per-user
                    // Office 16.0 Word key; either one existing is enough, and a registry error
                    // means false.
                    using (var k = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe"))
                        if (k != null) return true;
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Word"))
                        if (k != null) return true;
                }
                catch { }
                return false;
            }
        }

        // Le paquet Store fournit-il un modèle à installer ?
        public static bool WordMenuAvailable => File.Exists(Paths.PackagedDotm);

        /// <summary>
        /// Checks only that the file exists; WordMenuUpToDate compares contents.
        /// </summary>
        public static bool WordMenuInstalled => File.Exists(Paths.WordDotmTarget);

        // L'installation classique d'une version précédente est-elle toujours là ?
        public static bool LegacyInstalled => LegacyRegistered || File.Exists(Paths.LegacyExe);

        // Enregistrée dans Programmes et fonctionnalités (installation classique).
        public static bool LegacyRegistered
        {
            get
            {
                try
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PriviLin"))
                        return k != null;
                }
                catch { return false; }
            }
        }

        // Lit la configuration de l'installation classique pour la reprendre ;
        // la suppression après téléchargement et le menu Word sont remis à zéro.
        public static AppSettings LegacySettings()
        {
            // Load returns null when the file is missing or unreadable, and that null is passed
            // straight back.
            var s = Json.Load<AppSettings>(Paths.LegacySettingsFile);
            if (s != null)
            {
                // These two settings are deliberately not carried over; a null WordMenu leaves the
                // menu choice unanswered, since RefreshWordMenuIfNeeded acts only on true.
                s.DeleteAfterDownload = false;
                s.WordMenu = null;
            }
            return s;
        }

        public static void OpenPrinterSettings()
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:printers") { UseShellExecute = true }); } catch { }
        }

        // Les processus WINWORD en cours, détaillés dans le journal
        // d'installation si demandé.
        private static List<Process> WordProcesses(bool log)
        {
            // Process names are matched without extension, so every running Word instance is
            // returned, with or without a window.
            var procs = Process.GetProcessesByName("WINWORD").ToList();
            if (log)
                foreach (var p in procs)
                {
                    string title = ""; string started = "?";
                    // Reading the title or start time of another process can throw, for example
                    // when it has just exited or access is denied, so the defaults "" and "?" are
                    // kept.
                    try { title = p.MainWindowTitle; started = p.StartTime.ToString("HH:mm:ss"); } catch { }
                    Log.Install("  WINWORD pid=" + p.Id + " fenêtre=" + (p.MainWindowHandle != IntPtr.Zero)
                        + " titre=\"" + title + "\" démarré=" + started);
                }
            return procs;
        }

        /// <summary>
        /// A main window is taken as the sign that the user is working in Word; windowless
        /// instances are candidates for StopBackgroundWord instead.
        /// </summary>
        public static bool WordWindowOpen
            => WordProcesses(false).Any(p => p.MainWindowHandle != IntPtr.Zero);

        public static bool WordMenuUpToDate
        {
            get
            {
                try
                {
                    // A missing file on either side means "not up to date", which makes GetStatus
                    // and RefreshWordMenuIfNeeded treat the menu as needing work.
                    if (!WordMenuInstalled || !WordMenuAvailable) return false;
                    var installed = new FileInfo(Paths.WordDotmTarget);
                    var available = new FileInfo(Paths.PackagedDotm);
                    // The length test avoids reading both files when sizes differ; only equal
                    // lengths lead to a full byte comparison.
                    return installed.Length == available.Length
                        && File.ReadAllBytes(installed.FullName)
                              .SequenceEqual(File.ReadAllBytes(available.FullName));
                }
                catch { return true; }
            }
        }

        // Copie le modèle du paquet dans le dossier de démarrage de Word.
        // La copie écrase toujours la cible : c'est ainsi qu'une mise à jour du
        // menu remplace le fichier installé.
        // Quand la copie échoue et qu'une fenêtre Word est ouverte, on propose
        // de réessayer ; sinon les Word sans fenêtre sont arrêtés au besoin.
        public static string InstallWordMenu(Func<bool> askRetry)
        {
            // Returns null on success, otherwise a French message for the user.
            if (!WordMenuAvailable) return "modèle Word absent de cette version";
            Directory.CreateDirectory(Paths.WordStartupDir);
            Directory.CreateDirectory(Paths.InboxDir);
            // At most five attempts. Example with a locked file and no Word window: each failure
            // stops windowless Word instances older than a minute, waits one second, and after the
            // fifth the result is "fichier verrouillé".
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    File.Copy(Paths.PackagedDotm, Paths.WordDotmTarget, overwrite: true);
                    // Clears attributes such as read-only that File.Copy carries over from the
                    // package copy, so later overwrites and RemoveWordMenu can change the file.
                    File.SetAttributes(Paths.WordDotmTarget, FileAttributes.Normal);
                    Log.Install("Menu Word copié (tentative " + attempt + ") : " + Paths.WordDotmTarget);
                    return null;
                }
                catch (Exception ex)
                {
                    Log.Install("Menu Word : copie impossible (tentative " + attempt + ") : " + ex.Message);
                    var procs = WordProcesses(true);
                    // With a visible Word window nothing is killed: askRetry decides, and a true
                    // answer retries immediately but still uses up one of the five attempts.
                    if (procs.Any(p => p.MainWindowHandle != IntPtr.Zero))
                    {
                        // A null askRetry, as passed by RefreshWordMenuIfNeeded, means never
                        // prompt: the first failure with Word open returns the message.
                        if (askRetry != null && askRetry()) continue;
                        return "Word est ouvert. Fermez-le puis réessayez depuis le tableau de bord.";
                    }
                    StopBackgroundWord(procs);
                    Thread.Sleep(1000);
                }
            }
            return "fichier verrouillé";
        }

        public static string RemoveWordMenu(Func<bool> askRetry)
        {
            // An absent template already counts as removed and returns null.
            if (!File.Exists(Paths.WordDotmTarget)) return null;
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    // Read-only must be cleared first, since File.Delete refuses read-only files.
                    File.SetAttributes(Paths.WordDotmTarget, FileAttributes.Normal);
                    File.Delete(Paths.WordDotmTarget);
                    Log.Install("Menu Word retiré");
                    return null;
                }
                catch (Exception ex)
                {
                    Log.Install("Menu Word : suppression impossible (tentative " + attempt + ") : " + ex.Message);
                    // Same retry rules as InstallWordMenu: prompt when a Word window is open,
                    // otherwise stop old windowless Word and wait a second.
                    var procs = WordProcesses(true);
                    if (procs.Any(p => p.MainWindowHandle != IntPtr.Zero))
                    {
                        if (askRetry != null && askRetry()) continue;
                        return "Word est ouvert. Fermez-le puis réessayez.";
                    }
                    StopBackgroundWord(procs);
                    Thread.Sleep(1000);
                }
            }
            return "fichier verrouillé";
        }

        // WINWORD sans fenêtre et lancé depuis plus d'une minute : on l'arrête,
        // et l'appelant relance l'opération.
        private static void StopBackgroundWord(IEnumerable<Process> procs)
        {
            // Only windowless instances are considered, so a Word the user can see is never killed
            // here.
            foreach (var p in procs.Where(p => p.MainWindowHandle == IntPtr.Zero))
            {
                double age = 0;
                // If the start time cannot be read, age stays 0 and the process is left alone by
                // the 60-second rule.
                try { age = (DateTime.Now - p.StartTime).TotalSeconds; } catch { }
                if (age < 60)
                {
                    Log.Install("  Word sans fenêtre pid=" + p.Id + " trop récent (" + (int)age + " s) : laissé tranquille");
                    continue;
                }
                Log.Install("  arrêt du Word en arrière-plan pid=" + p.Id);
                // Waits up to five seconds for exit so the file lock is likely released before the
                // caller's next attempt.
                try { p.Kill(); p.WaitForExit(5000); }
                catch (Exception ex) { Log.Install("  échec : " + ex.Message); }
            }
        }

        public static void RefreshWordMenuIfNeeded(AppSettings s)
        {
            try
            {
                // Runs only when the user opted in (WordMenu exactly true), Word and the packaged
                // template exist, the installed copy differs, and no Word window is open, so the
                // silent update never has to prompt.
                if (s.WordMenu == true && WordInstalled && WordMenuAvailable
                    && !WordMenuUpToDate && !WordWindowOpen)
                {
                    // A null askRetry keeps this path silent; any failure message is only logged.
                    string why = InstallWordMenu(null);
                    Log.Write(why == null ? "Menu Word mis à jour"
                                          : "Menu Word non mis à jour : " + why);
                }
            }
            catch (Exception ex) { Log.Write("Menu Word : " + ex.Message); }
        }

        // ---------- imprimante virtuelle ----------
        //
        // Numéro de build de Windows (26100 = Windows 11 24H2).
        public static int WindowsBuild
        {
            get
            {
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        int b;
                        // CurrentBuild is stored as a string; a missing key, missing value or
                        // non-numeric text gives 0, which makes PrinterSupported false.
                        return int.TryParse(k?.GetValue("CurrentBuild") as string, out b) ? b : 0;
                    }
                }
                catch { return 0; }
            }
        }

        // L'imprimante n'est prise en charge qu'à partir de Windows 11 24H2.
        public static bool PrinterSupported => WindowsBuild >= 26100;

        /// <summary>
        /// Mirrors the Win32 PRINTER_DEFAULTS layout: data type pointer, DEVMODE pointer, then the
        /// requested access mask; both pointers stay zero here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_DEFAULTS { public IntPtr pDatatype, pDevMode; public int DesiredAccess; }
        private const int PRINTER_ACCESS_ADMINISTER = 0x00000004;
        private const int PRINTER_ACCESS_USE = 0x00000008;
        /// <summary>
        /// Standard rights plus administer and use, the same mask as Win32 PRINTER_ALL_ACCESS;
        /// DeletePrinter needs a handle opened with delete rights.
        /// </summary>
        private const int PRINTER_ACCESS_ALL = 0x000F0000 | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a call returned false.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr handle, ref PRINTER_DEFAULTS defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool DeletePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);

        // Une imprimante Privilin figure-t-elle parmi les imprimantes installées ?
        public static bool PrinterInstalled
        {
            get
            {
                // An error while enumerating installed printers counts as not installed.
                try { foreach (string p in PrinterSettings.InstalledPrinters) if (InstalledPrinterName(p) != null) return true; }
                catch { }
                return false;
            }
        }

        // Le nom de Paths.PrinterNames qui correspond à p, ou null.
        private static string InstalledPrinterName(string p)
        {
            // Comparison ignores case, and the result is the entry from Paths.PrinterNames, not p;
            // PrinterActualName returns p, spelled as Windows has it.
            return Array.Find(Paths.PrinterNames, n => string.Equals(p, n, StringComparison.OrdinalIgnoreCase));
        }

        // Tente de retirer l'imprimante ; en cas de refus, renvoie la marche à
        // suivre dans les paramètres de Windows.
        public static string RemovePrinter()
        {
            try
            {
                // Both pointers left zero means default data type and device mode.
                var d = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ACCESS_ALL };
                IntPtr h;
                // When no known name is found among installed printers, the fixed default name is
                // tried, and OpenPrinter then simply fails.
                if (OpenPrinter(PrinterActualName ?? "Envoyer à Privilin", out h, ref d))
                {
                    try
                    {
                        // The handle is closed in finally whether or not the deletion succeeded.
                        if (DeletePrinter(h)) { Log.Write("Imprimante Privilin retirée"); return null; }
                        Log.Write("Retrait de l'imprimante refusé par Windows (erreur "
                            + Marshal.GetLastWin32Error() + ")");
                    }
                    finally { ClosePrinter(h); }
                }
                else Log.Write("Imprimante Privilin inaccessible (erreur " + Marshal.GetLastWin32Error() + ")");
            }
            catch (Exception ex) { Log.Write("Retrait de l'imprimante : " + ex.Message); }
            // Every failure path, including exceptions, ends with these manual steps naming the
            // printer as Windows lists it; OpenPrinterSettings opens that settings page.
            return "Windows n'a pas laissé Privilin retirer l'imprimante lui-même. Dans la "
                + "fenêtre « Imprimantes et scanners » qui s'ouvre, cliquez sur « " + (PrinterActualName ?? "Envoyer à Privilin")
                + " », puis sur « Supprimer ».";
        }

        /// <summary>
        /// The first installed printer matching any name in Paths.PrinterNames, or null when there
        /// is none or enumeration fails.
        /// </summary>
        public static string PrinterActualName
        {
            get
            {
                try { foreach (string p in PrinterSettings.InstalledPrinters) if (InstalledPrinterName(p) != null) return p; }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Values returned by PrinterState, which GetStatus turns into user text.
        /// </summary>
        public enum PrinterStatus { Installed, Removed, Unsupported, NotPackaged }

        /// <summary>
        /// The order of checks sets priority. Example: an unpackaged run on build 26100 gives
        /// NotPackaged, and a packaged run on build 22631 gives Unsupported even if a printer with
        /// a matching name exists.
        /// </summary>
        public static PrinterStatus PrinterState()
        {
            if (!Paths.IsPackaged || !File.Exists(Paths.PrinterLauncher)) return PrinterStatus.NotPackaged;
            if (!PrinterSupported) return PrinterStatus.Unsupported;
            if (!PrinterInstalled) return PrinterStatus.Removed;
            return PrinterStatus.Installed;
        }

        // ---------- reprise des impressions ----------
        //
        // Relance le lanceur de l'imprimante pour reprendre les impressions en attente.
        public static void ResumePrints()
        {
            try
            {
                // Same preconditions as PrinterState except that the printer need not be
                // installed; otherwise it silently does nothing.
                if (!Paths.IsPackaged || !File.Exists(Paths.PrinterLauncher) || !PrinterSupported) return;
                // Starts the launcher with "--reprise", with no shell and no window, and does not
                // wait for it.
                Process.Start(new ProcessStartInfo(Paths.PrinterLauncher, "--reprise")
                {
                    UseShellExecute = false, CreateNoWindow = true
                });
            }
            catch (Exception ex) { Log.Write("Reprise des impressions : " + ex.Message); }
        }

        // ---------- état des intégrations ----------

        public static async Task<List<ComponentStatus>> GetStatus(AppSettings settings)
        {
            // Always six entries in a fixed order: program, startup, PDF context menu, Word menu,
            // printer, reception folder.
            var list = new List<ComponentStatus>();
            list.Add(new ComponentStatus { Name = "Programme", Ok = true,
                Detail = "version 1.2.1" + (Paths.IsPackaged ? ", Microsoft Store (mises à jour automatiques)" : ", hors paquet (développement)") });

            var st = await StartupState();
            string stDetail;
            switch (st)
            {
                case StartupTaskState.Enabled: stDetail = "activé"; break;
                case StartupTaskState.DisabledByUser: stDetail = "désactivé dans les paramètres Windows (Applications > Démarrage)"; break;
                case StartupTaskState.DisabledByPolicy: stDetail = "bloqué par une stratégie de l'entreprise"; break;
                // Null from StartupState: packaged means reading failed, unpackaged means the task
                // only exists once packaged.
                case null: stDetail = Paths.IsPackaged ? "état inconnu" : "géré par le paquet Store"; break;
                default: stDetail = "désactivé"; break;
            }
            list.Add(new ComponentStatus { Name = "Démarrage avec Windows", Ok = st == StartupTaskState.Enabled, Detail = stDetail });

            list.Add(new ComponentStatus {
                Name = "Clic droit sur les PDF", Ok = Paths.IsPackaged,
                Detail = Paths.IsPackaged ? "« Envoyer à signer (Privilin) », intégré à Windows" : "disponible seulement dans la version installée"});

            bool wordInstalled = WordInstalled;
            string wordDetail;
            if (!wordInstalled) wordDetail = "Word n'est pas installé sur ce poste";
            else if (!WordMenuInstalled) wordDetail = "non installé";
            else if (!WordMenuUpToDate) wordDetail = "installé (nouvelle version du menu : cliquez sur Mettre à jour)";
            else wordDetail = "onglet Accueil, tout à droite";
            // Ok ignores freshness, so an outdated menu still shows as Ok and only its detail asks
            // for an update.
            list.Add(new ComponentStatus { Name = "Menu Word", Ok = wordInstalled && WordMenuInstalled, Detail = wordDetail });

            var pstate = PrinterState();
            list.Add(new ComponentStatus {
                Name = "Imprimante Privilin", Ok = pstate == PrinterStatus.Installed,
                Detail = pstate == PrinterStatus.NotPackaged ? "disponible seulement dans la version installée"
                    : pstate == PrinterStatus.Unsupported ? "Windows 11 version 24H2 ou plus récente nécessaire"
                    : pstate == PrinterStatus.Removed ? "retirée de ce poste"
                    : "« Privilin » dans la liste des imprimantes"});

            bool folderOk = false;
            // Directory.Exists returns false for a null or invalid path; any other exception also
            // leaves folderOk false.
            try { folderOk = Directory.Exists(settings.ReceptionFolder); } catch { }
            list.Add(new ComponentStatus { Name = "Dossier de réception", Ok = folderOk,
                Detail = settings.ReceptionFolder + (folderOk ? "" : " (sera créé à la première réception)") });
            return list;
        }
    }

    // ---------- IPC : second lancement ----------

    public static class Ipc
    {
        // Un message = commande et arguments séparés par '\n'.
        public static string Pack(string command, params string[] args)
        {
            // Example: Pack("open", "a.pdf", "b.pdf") gives "open\na.pdf\nb.pdf". Arguments must
            // not contain '\n', or Unpack will split them into extra parts.
            var sb = new StringBuilder(command);
            foreach (var a in args) sb.Append('\n').Append(a);
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes an empty string, so the result always has at least one element: [""].
        /// </summary>
        public static string[] Unpack(string msg) => (msg ?? "").Split('\n');

        public static bool Send(string message, int timeoutMs = 3000)
        {
            try
            {
                // "." is the local machine; the client only writes, matching the In-only server.
                using (var client = new NamedPipeClientStream(".", Paths.PipeName, PipeDirection.Out))
                {
                    // Throws if no server accepts within timeoutMs; the catch turns that into
                    // false, which tells the caller no instance is listening.
                    client.Connect(timeoutMs);
                    var data = Encoding.UTF8.GetBytes(message);
                    client.Write(data, 0, data.Length);
                    // Disposing the client right after closes the pipe, and that close is what
                    // ends the server's CopyTo, marking the end of the message.
                    client.Flush();
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the started thread, which loops until the process exits.
        /// </summary>
        public static Thread StartServer(Action<string> onMessage)
        {
            var t = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // Allows one server instance at a time; a fresh pipe is created for each
                        // connection, so messages are handled one after another on this thread.
                        using (var server = new NamedPipeServerStream(Paths.PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte))
                        {
                            server.WaitForConnection();
                            using (var ms = new MemoryStream())
                            {
                                // Reads until the client closes, so one message is the whole
                                // content of one connection.
                                server.CopyTo(ms);
                                var msg = Encoding.UTF8.GetString(ms.ToArray());
                                // Empty messages are dropped; onMessage runs on this background
                                // thread, not the UI thread.
                                if (msg.Length > 0) onMessage(msg);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Canal de communication : " + ex.Message);
                        // The pause keeps the loop from spinning if creating or reading the pipe
                        // keeps failing.
                        Thread.Sleep(500);
                    }
                }
            }) { IsBackground = true, Name = "PriviLin-IPC" };
            // IsBackground lets the process exit while this thread is blocked in
            // WaitForConnection.
            t.Start();
            return t;
        }
    }

    // ---------- JSON sans dépendance externe ----------

    public static class Json
    {
        /// <summary>
        /// Output shape follows the [DataContract]/[DataMember] attributes of T; bytes are decoded
        /// as UTF-8.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T Deserialize<T>(string json) where T : class
        {
            // Blank input gives null instead of a serializer error; malformed JSON still throws,
            // which Load catches.
            if (string.IsNullOrWhiteSpace(json)) return null;
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)ser.ReadObject(ms);
        }

        public static T Load<T>(string file) where T : class
        {
            try
            {
                // A missing file and a read or parse error both give null; only the error is
                // logged.
                return File.Exists(file) ? Deserialize<T>(File.ReadAllText(file, Encoding.UTF8)) : null;
            }
            catch (Exception ex) { Log.Write("Lecture impossible de " + file + " : " + ex.Message); return null; }
        }

        public static void Save<T>(string file, T value)
        {
            // Creates the parent folder first, so a first save into a new folder works.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var tmp = file + ".tmp";
            // Writes UTF-8 without a byte order mark to a .tmp file first, so a failed write
            // leaves the existing file intact.
            File.WriteAllText(tmp, Serialize(value), new UTF8Encoding(false));
            // File.Move fails if the target already exists, so an existing file is swapped with
            // File.Replace instead.
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }

        // Chaîne JSON pour les fragments écrits à la main.
        public static string Str(string s)
        {
            // Example: a"b followed by a newline becomes "a\"b\n" with its surrounding quotes;
            // null becomes "".
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }

    // ---------- identité d'un vétérinaire ----------

    [DataContract]
    public class Vet
    {
        /// <summary>
        /// Order fixes the sequence in which DataContractJsonSerializer writes the members.
        /// </summary>
        [DataMember(Order = 1)] public string FirstName { get; set; }
        [DataMember(Order = 2)] public string LastName { get; set; }
        [DataMember(Order = 3)] public string Ordinal { get; set; }
        [DataMember(Order = 4)] public string Email { get; set; }

        /// <summary>
        /// Trim drops the separating space when one part is missing: a null FirstName with LastName
        /// "X" gives "X".
        /// </summary>
        public string FullName { get { return (FirstName + " " + LastName).Trim(); } }
        /// <summary>
        /// Built on FullName, with Ordinal appended as given, even when it is null or empty.
        /// </summary>
        public string Display { get { return "Dr " + FullName + " (n° " + Ordinal + ")"; } }
        public override string ToString() { return Display; }
    }

    // ---------- journal ----------
    // Deux journaux distincts : celui de l'application et celui de
    // l'installation des intégrations.

    public static class Log
    {
        /// <summary>
        /// One lock for both files, so the application and install logs never write at the same
        /// time.
        /// </summary>
        private static readonly object Gate = new object();
        public static void Write(string message)
        {
            Append(Paths.LogFile, message);
        }

        public static void Install(string message)
        {
            Append(Paths.InstallLogFile, message);
        }

        private static void Append(string file, string message)
        {
            try
            {
                lock (Gate)
                {
                    // Creates the log folder on first use.
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    // Au-delà de 2 Mo ou après 3 mois, le journal repart de zéro.
                    var info = new FileInfo(file);
                    // 2097152 bytes is 2 MiB; a file larger than that, or created more than three
                    // months ago, is deleted and started again.
                    if (info.Exists && (info.Length > 2097152L
                        || info.CreationTime < DateTime.Now.AddMonths(-3))) { info.Delete(); info.Refresh(); }
                    // The creation time is set explicitly so the three-month check counts from
                    // this restart.
                    if (!info.Exists) { File.WriteAllText(file, ""); File.SetCreationTime(file, DateTime.Now); }
                    // Each line is a local timestamp, two spaces, then the message, written in
                    // UTF-8 without a byte order mark.
                    File.AppendAllText(file,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
