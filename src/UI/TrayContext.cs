/*
 * Runs the app's notification-area side on the UI thread: a tray icon and menu, several WinForms
 * timers, and an Engine that does the actual checking and sending. Commands from the IPC server
 * and from .req files dropped in an inbox folder are posted through the hidden control _ui to the
 * UI thread, then dispatched by Handle. Files to send wait in _pendingFiles, _pendingWordFiles and
 * _pendingPrints, all guarded by a lock on _pendingFiles, and the _collect timer drains them. The
 * _sendDialogOpen flag keeps a single send dialog at a time and re-queues later requests.
 * Disconnection and Quit stop the timers, remove the watcher and icon, and end the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using PriviLin.Core;

namespace PriviLin.UI
{
    /// <summary>
    /// The instance lives as long as the message loop that runs it; ExitThread in Quit ends that
    /// loop and the application context with it.
    /// </summary>
    public class TrayContext : ApplicationContext, IHost
    {
        /// <summary>
        /// Base poll period of 90 000 ms. A successful send resets _poll to it so the next check
        /// comes soon, and it matches the shortest step of NextPollInterval.
        /// </summary>
        const int PollIntervalMs = 90 * 1000;
        /// <summary>
        /// RaiseChanged rewrites the tooltip with the pending count, and the BalloonTipClicked
        /// handler chooses between _balloonAction, _balloonPath and the dashboard.
        /// </summary>
        NotifyIcon _tray = new NotifyIcon();
        /// <summary>
        /// Drives CheckNow(false). CheckNow itself stops the timer when nothing is pending, or
        /// re-arms it with the interval from NextPollInterval.
        /// </summary>
        System.Windows.Forms.Timer _poll = new System.Windows.Forms.Timer { Interval = PollIntervalMs };
        /// <summary>Regroupe les fichiers PDF sélectionnés dans l'explorateur.</summary>
        System.Windows.Forms.Timer _collect = new System.Windows.Forms.Timer { Interval = 1500 };
        /// <summary>Fil de l'interface, pour remonter les événements venus d'autres fils
        /// (surveillance du dossier de réception, relais) sans bloquer le bureau.</summary>
        Control _ui = new Control();
        /// <summary>
        /// Kept in a field so Quit can remove this exact delegate from the static
        /// SystemEvents.PowerModeChanged event. A static event keeps its subscribers reachable
        /// until they are removed.
        /// </summary>
        readonly Microsoft.Win32.PowerModeChangedEventHandler _powerHandler;
        /// <summary>
        /// Explorer files waiting for the next _collect tick; Handle adds paths only if they are
        /// not already present (case-insensitive). The list also serves as the lock object for
        /// _pendingWordFiles and _pendingPrints.
        /// </summary>
        List<string> _pendingFiles = new List<string>();
        /// <summary>
        /// Word files waiting their turn. FlushCollectedFiles sends one per tick and puts the rest
        /// back, and each is sent with deleteAfter set so its outbox folder is removed afterwards.
        /// </summary>
        List<string> _pendingWordFiles = new List<string>();
        /// <summary>Surveillance de la boîte de dépôt : le menu Word y dépose un fichier .req
        /// pour demander l'envoi d'un PDF.</summary>
        FileSystemWatcher _inboxWatcher;
        /// <summary>
        /// At most one dashboard at a time. FormClosed resets the field to null so ShowDashboard
        /// builds a new one next time.
        /// </summary>
        DashboardForm _dashboard;

        /// <summary>
        /// Created once in the constructor; settings, service, pending counts, checks and sends are
        /// all reached through it.
        /// </summary>
        public Engine Engine { get; private set; }
        /// <summary>
        /// Updated after every CheckNow, even when the engine threw. The support report shows it as
        /// dd/MM HH:mm, or "-" before the first check.
        /// </summary>
        public DateTime? LastCheck { get; private set; }
        /// <summary>
        /// Raised only from RaiseChanged; exceptions thrown by subscribers are swallowed there.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Ticks every 5 s to scan the inbox; every sixth tick, about every 30 s, also rewrites the
        /// heartbeat file.
        /// </summary>
        System.Windows.Forms.Timer _heartbeat = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// Post-incremented and tested modulo 6, so the heartbeat is written on ticks 0, 6, 12 and
        /// so on.
        /// </summary>
        int _heartbeatTicks;
        /// <summary>Une boîte de dialogue d'envoi est ouverte : on n'en ouvre pas une seconde par
        /// dessus, on garde le fichier en attente et on refait l'essai un peu plus tard.</summary>
        bool _sendDialogOpen;
        /// <summary>
        /// Passed to UiKit.OpenFolder when the balloon is clicked, but only while _balloonAction is
        /// null. Each balloon sets or clears it so a click matches the balloon it belongs to.
        /// </summary>
        string _balloonPath;
        /// <summary>
        /// One-shot click handler for the current balloon, used only by the update balloon. It is
        /// taken and cleared before it runs, so a second click falls back to the path or the
        /// dashboard.
        /// </summary>
        Action _balloonAction;
        /// <summary>
        /// Word/Outlook follow-up timer. It is never started here; CheckOffice sets its period to 3
        /// or 15 minutes and starts it only while the engine reports a pending document.
        /// </summary>
        System.Windows.Forms.Timer _office = new System.Windows.Forms.Timer { Interval = 180000 };
        /// <summary>
        /// The first update check fires two minutes after start, and its handler then stretches the
        /// period to 12 hours.
        /// </summary>
        System.Windows.Forms.Timer _updates = new System.Windows.Forms.Timer { Interval = 120000 };
        /// <summary>Une version publiée sur le Store est disponible.</summary>
        public bool UpdateAvailable { get { return UpdateVersion != null; } }
        /// <summary>
        /// Null until CheckUpdates finds a version; UpdateAvailable is derived from this value.
        /// </summary>
        public string UpdateVersion { get; private set; }
        /// <summary>
        /// Re-entry guard for InstallUpdate, also exposed to listeners through RaiseChanged.
        /// </summary>
        public bool UpdateInstalling { get; private set; }
        /// <summary>Le poste a été déconnecté : l'application doit être relancée.</summary>
        public bool RestartRequested { get; private set; }
        /// <summary>
        /// True when the process was started with the --apercu-maj argument. The update check then
        /// fires after 3 s and uses a fixed version instead of querying the store.
        /// </summary>
        static readonly bool PreviewUpdate = Environment.GetCommandLineArgs().Any(x => x == "--apercu-maj");

        /// <summary>Impressions reçues pendant qu'une fenêtre d'envoi était ouverte, traitées
        /// ensuite une par une.</summary>
        Queue<string[]> _pendingPrints = new Queue<string[]>();
        /// <summary>
        /// Set when a disconnection starts and never cleared in this class, since every
        /// disconnection ends in Quit. While set, SendFiles, SendPrinted and OnDisconnected start
        /// nothing new.
        /// </summary>
        bool _disconnecting;
        /// <summary>Un seul traitement de la boîte de dépôt à la fois.</summary>
        bool _processingInbox;
        /// <summary>Un seul contrôle du suivi Word/Outlook à la fois.</summary>
        bool _officeBusy;
        /// <summary>
        /// Stays hidden until CheckUpdates finds a version; its text then shows that version.
        /// </summary>
        ToolStripMenuItem _updateItem;
        /// <summary>
        /// Blocks a second vet-migration prompt while one is on screen, because SyncVets is reached
        /// from startup, the dashboard, settings and each send.
        /// </summary>
        bool _vetPrompt;

        /// <summary>
        /// Order matters: the control handle comes first so BeginInvoke works, then the engine,
        /// menu, timers, IPC server, power hook, outbox cleanup and inbox. The first checks are
        /// queued last.
        /// </summary>
        public TrayContext(Connection service, AppSettings settings)
        {
            // Forces the hidden control to create its window handle on this thread. BeginInvoke
            // from other threads needs that handle and throws without one.
            _ui.CreateControl();

            Engine = new Engine(service, settings);

            // A delegate rather than a string, so each support report shows the counts and folder
            // as they are when the report is built.
            SupportReport.Context = () =>
                "Demandes en attente : " + Engine.PendingCount + ", dernière vérification : " +
                (LastCheck == null ? "-" : LastCheck.Value.ToString("dd/MM HH:mm")) +
                "\nVétérinaires        : " + Engine.Settings.Vets.Count +
                ", dossier de réception : " + Engine.Settings.ReceptionFolder;
            // The event may be raised off the UI thread, so the handler is posted to _ui. A
            // failure to post, such as after disposal, is ignored.
            Engine.Disconnected += delegate(string msg)
            {
                // BeginInvoke only queues the call, so the engine's thread does not wait for the
                // message box shown during disconnection.
                try { _ui.BeginInvoke(new Action(() => OnDisconnected(msg))); } catch { }
            };

            _tray.Icon = UiKit.AppIcon;
            // The tooltip marks a non-production service with [test]; RaiseChanged rebuilds the
            // same prefix later.
            _tray.Text = "Privilin" + (service.IsProd ? "" : " [test]");
            var menu = new ContextMenuStrip();
            // Shown in bold because it is the same action a double-click on the icon triggers.
            menu.Items.Add("Tableau de bord", null, delegate { ShowDashboard(); }).Font = UiKit.Bold;
            // The manual check runs in verbose mode, so it ends with a summary dialog, unlike
            // timer checks.
            menu.Items.Add("Vérifier maintenant", null, async delegate { await CheckNow(true); });
            menu.Items.Add("Ouvrir le dossier des documents signés", null,
                delegate { UiKit.OpenFolder(Engine.Settings.ReceptionFolder); });
            menu.Items.Add("Paramètres", null, delegate { ShowSettings(); });
            // Hidden until CheckUpdates reports a version; clicking it installs, like clicking the
            // update balloon.
            _updateItem = new ToolStripMenuItem("Installer la mise à jour de Privilin", null,
                async delegate { await InstallUpdate(); }) { Visible = false };
            menu.Items.Add(_updateItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quitter Privilin", null, delegate { Quit(); });
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += delegate { ShowDashboard(); };
            // A balloon click goes to the one-shot action first, then the stored folder, and
            // otherwise to the dashboard.
            _tray.BalloonTipClicked += delegate
            {
                // The action is copied and the field cleared before the call, so it runs at most
                // once even if the user clicks again during its await.
                if (_balloonAction != null) { var a = _balloonAction; _balloonAction = null; a(); }
                else if (_balloonPath != null) UiKit.OpenFolder(_balloonPath); else ShowDashboard();
            };
            _tray.Visible = true;

            // The async void handler does not hold up the timer. CheckNow re-arms or stops _poll
            // itself once the check ends.
            _poll.Tick += async delegate { await CheckNow(false); };
            // Takes effect only after CheckOffice has started _office with a computed interval.
            _office.Tick += async delegate { await CheckOffice(false); };
            _poll.Start();

            // Debounce: Handle restarts this 1.5 s timer on every send request, so several files
            // requested within that window are sent as one batch.
            _collect.Tick += delegate
            {
                // Stopped first so each tick acts once. It is restarted only to retry later while
                // a send dialog is still open.
                _collect.Stop();
                // Une fenêtre d'envoi déjà ouverte : on attend qu'elle soit fermée puis on refait
                // passer les fichiers.
                if (_sendDialogOpen) { _collect.Start(); return; }
                FlushCollectedFiles();
            };

            // The callback posts each raw message to the UI thread, where it is unpacked and
            // dispatched like any other command.
            Ipc.StartServer(msg => _ui.BeginInvoke(new Action(() => Handle(Ipc.Unpack(msg)))));

            // Au réveil de la veille, les minuteurs sont en retard : on vérifie tout de suite.
            _powerHandler = delegate(object sender, PowerModeChangedEventArgs e)
            {
                // Only the resume event matters; once the control is disposed, posting to it is no
                // longer possible.
                if (e.Mode != PowerModes.Resume || _ui.IsDisposed) return;
                // Runs the pending-request check and then the Word/Outlook check in sequence on
                // the UI thread, since the timers are late after sleep.
                try { _ui.BeginInvoke(new Action(async () => { await CheckNow(false); await CheckOffice(false); })); } catch { }
                // Les impressions en attente reprennent tout de suite.
                Integration.ResumePrints();
            };
            SystemEvents.PowerModeChanged += _powerHandler;

            // Removes outbox folders older than 24 hours before anything new is sent.
            CleanOutbox();
            // Starts the watcher and the heartbeat, then scans the inbox at once for requests
            // dropped while the app was not running.
            StartInbox();
            // Les travaux d'impression enregistrés avant un arrêt reprennent tout de suite.
            Integration.ResumePrints();
            Log.Write("Démarrage de Privilin 1.2.1 (" + service.Env + ", clinique \"" + service.Clinic +
                "\"), " + Engine.PendingCount + " demande(s) en attente");
            // Posted rather than awaited, so the constructor returns and the message loop runs
            // before the first check starts.
            _ui.BeginInvoke(new Action(async () => { await CheckNow(false); await CheckOffice(false); }));
            // Non-interactive sync, so no vet-migration prompt appears at startup; sends, settings
            // and the dashboard sync interactively.
            _ui.BeginInvoke(new Action(async () => { await SyncVets(false); }));
            // Met à jour le menu Word en arrière-plan, l'opération pouvant être lente.
            System.Threading.Tasks.Task.Run(delegate { Integration.RefreshWordMenuIfNeeded(Engine.Settings); });
            _updates.Tick += async delegate
            {
                // The first tick uses the initial delay of two minutes, or 3 s in preview; every
                // later tick waits 12 hours (43 200 000 ms).
                _updates.Interval = 12 * 60 * 60 * 1000;
                await CheckUpdates();
            };
            if (PreviewUpdate) _updates.Interval = 3000;
            _updates.Start();
        }

        /// <summary>
        /// Handles every command, whatever its source. The first element is the verb, lower-cased
        /// with the invariant culture, and the rest are arguments. An empty array gives "", which
        /// falls to the default case and opens the dashboard.
        /// </summary>
        public void Handle(string[] cmd)
        {
            string action = cmd.Length > 0 ? cmd[0].ToLowerInvariant() : "";
            // Blank arguments are dropped for the send verbs. The print verb rereads the raw list,
            // because its name and application slots may be empty without shifting the PDF path.
            var files = cmd.Skip(1).Where(a => !String.IsNullOrWhiteSpace(a)).ToArray();
            switch (action)
            {
                case "send":
                    // Locked because FlushCollectedFiles and the queuing branches of the send
                    // methods swap these lists under the same lock.
                    lock (_pendingFiles)
                        // Un fichier déjà en attente n'est pas ajouté une seconde fois.
                        foreach (var f in files)
                            if (!_pendingFiles.Contains(f, StringComparer.OrdinalIgnoreCase)) _pendingFiles.Add(f);
                    // Restarting extends the collection window to 1.5 s after the latest request.
                    _collect.Stop(); _collect.Start();
                    break;
                case "sendword":
                    // Menu Word « Envoyer le document à signer » : un seul fichier par demande.
                    if (files.Length > 0) SendFiles(new List<string> { files[0] }, "Word", deleteAfter: true);
                    break;
                case "imprimer":
                    // Impression d'un document vers Privilin : propose l'envoi à signer du PDF imprimé.
                    var printArgs = cmd.Skip(1).ToArray();
                    // Arguments are: PDF path, proposed document name, source application. The
                    // last two become null when absent.
                    if (printArgs.Length > 0 && !String.IsNullOrWhiteSpace(printArgs[0]))
                        SendPrinted(printArgs[0],
                            printArgs.Length > 1 ? printArgs[1] : null,
                            printArgs.Length > 2 ? printArgs[2] : null);
                    break;
                case "fetch":
                    // Not awaited: the command returns at once and the check finishes later on the
                    // UI thread, still showing its verbose summary.
                    CheckNow(true);
                    break;
                case "settings":
                    ShowSettings();
                    break;
                case "quit":
                    Quit();
                    break;
                case "welcome":
                    ShowDashboard();
                    // Both balloon targets are cleared so clicking this balloon opens the
                    // dashboard.
                    _balloonPath = null; _balloonAction = null;
                    _tray.ShowBalloonTip(8000, "Privilin est prêt",
                        "Clic droit sur un PDF > « Envoyer à signer (Privilin) ». L'icône près de l'horloge ouvre le tableau de bord.",
                        ToolTipIcon.Info);
                    break;
                // Recognised so that this argument does not fall into the default branch, which
                // would open the dashboard.
                case "--tray":
                    break;
                default:
                    ShowDashboard();
                    break;
            }
        }

        /// <summary>Surveille la boîte de dépôt : le menu Word y dépose un fichier .req pour
        /// demander l'envoi d'un PDF, traité comme une commande reçue.
        /// La surveillance par événement ne se déclenche pas toujours : la boîte est aussi
        /// contrôlée toutes les 5 s.</summary>
        void StartInbox()
        {
            try
            {
                // FileSystemWatcher requires an existing directory, so the folder is created
                // first.
                Directory.CreateDirectory(Paths.InboxDir);
                _inboxWatcher = new FileSystemWatcher(Paths.InboxDir, "*.req");
                // Creation and rename both count as a new request, so a .req file created under
                // another name and then renamed is also caught.
                _inboxWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                // Watcher events arrive on thread-pool threads, so they only post ProcessInbox to
                // the UI thread.
                _inboxWatcher.Created += delegate
                {
                    try { _ui.BeginInvoke(new Action(ProcessInbox)); } catch { }
                };
                _inboxWatcher.Renamed += delegate
                {
                    try { _ui.BeginInvoke(new Action(ProcessInbox)); } catch { }
                };
                _inboxWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // If the watcher cannot start, the 5 s heartbeat scan below still processes
                // requests.
                Log.Write("Surveillance de la boîte de dépôt impossible : " + ex.Message);
            }
            // This tick is the fallback scan that catches requests the watcher never reported.
            _heartbeat.Tick += delegate
            {
                ProcessInbox();
                if (_heartbeatTicks++ % 6 == 0) WriteHeartbeat();
            };
            _heartbeat.Start();
            // Writes the heartbeat at once rather than waiting up to 30 s for the sixth tick.
            WriteHeartbeat();
            ProcessInbox();
        }

        /// <summary>Signal de vie : indique que Privilin tourne et traite la boîte de dépôt.</summary>
        static void WriteHeartbeat()
        {
            // Local time in the sortable "s" format, e.g. 2000-01-02T03:04:05. Errors are ignored,
            // and the next write comes about 30 s later.
            try { File.WriteAllText(Paths.HeartbeatFile, DateTime.Now.ToString("s")); }
            catch { }
        }

        /// <summary>
        /// Reads each .req file oldest first, deletes it, and sends its non-empty trimmed lines to
        /// Handle as one command. The flag stops re-entry, which matters because Handle can show a
        /// modal message box whose loop still dispatches timer ticks and posts.
        /// </summary>
        void ProcessInbox()
        {
            if (_processingInbox) return;
            _processingInbox = true;
            try
            {
                // If the folder has vanished since startup, the finally still clears the flag.
                if (!Directory.Exists(Paths.InboxDir)) return;
                // Sorting by creation time handles the requests in the order they were dropped.
                foreach (var f in Directory.GetFiles(Paths.InboxDir, "*.req").OrderBy(File.GetCreationTime))
                {
                    string content;
                    // The file is deleted right after reading, so each request is handled once. If
                    // reading or deleting throws, the file stays and a later scan retries it.
                    try { content = File.ReadAllText(f, Encoding.UTF8); File.Delete(f); }
                    catch { continue; }   // fichier encore verrouillé par l'écrivain
                    // CR characters are removed and blank lines dropped, so
                    // "sendword\r\nC:\\a.pdf\r\n" becomes ["sendword", "C:\\a.pdf"].
                    var lines = content.Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                    if (lines.Length == 0) continue;
                    Log.Write("Demande reçue de Word : " + lines[0]);
                    // The first line is the verb and the following lines are its arguments, the
                    // same layout as an IPC command.
                    Handle(lines);
                }
            }
            catch (Exception ex) { Log.Write("Boîte de dépôt : " + ex.Message); }
            finally { _processingInbox = false; }
        }

        /// <summary>Envoie les fichiers regroupés : d'abord ceux de l'explorateur, sinon un fichier
        /// Word à la fois, puis les impressions en attente.</summary>
        void FlushCollectedFiles()
        {
            List<string> files, wordFiles;
            string[] print = null;
            lock (_pendingFiles)
            {
                // Both lists are copied and cleared under the lock, so requests arriving while
                // this batch is sent start a new batch.
                files = _pendingFiles.ToList(); _pendingFiles.Clear();
                wordFiles = _pendingWordFiles.ToList(); _pendingWordFiles.Clear();
            }
            // Les fichiers Word non envoyés restent en attente pour le tour suivant.
            if (files.Count > 0) SendFiles(files, "Explorateur", false);
            else if (wordFiles.Count > 0) SendFiles(new List<string> { wordFiles[0] }, "Word", deleteAfter: true);
            // Puts back the Word files not sent this round: all of them if Explorer files went
            // first, otherwise all but the first. With no Explorer files and Word files [a, b, c],
            // a is sent and b, c return; with Explorer [x] and Word [a], x is sent and a returns.
            if (wordFiles.Count > (files.Count > 0 ? 0 : 1))
            {
                lock (_pendingFiles) _pendingWordFiles.AddRange(wordFiles.Skip(files.Count > 0 ? 0 : 1));
            }
            // Another tick is scheduled while Word files remain, which sends one Word file every
            // 1.5 s at most.
            if (_pendingWordFiles.Count > 0) { _collect.Stop(); _collect.Start(); }
            // A print is taken only when this round took no Explorer or Word file, so each tick
            // starts at most one kind of send.
            lock (_pendingFiles)
                if (files.Count == 0 && wordFiles.Count == 0 && _pendingPrints.Count > 0)
                    // Une impression en attente ne passe qu'une fois les autres fichiers envoyés.
                    print = _pendingPrints.Dequeue();
            // The queued array holds the path, proposed name and application in the order
            // SendPrinted enqueued them.
            if (print != null) SendPrinted(print[0], print[1], print[2]);
            // Re-armed while prints remain, so the queue drains one print per tick.
            lock (_pendingFiles)
                if (_pendingPrints.Count > 0) { _collect.Stop(); _collect.Start(); }
        }

        /// <summary>Document imprimé depuis une application Windows : on demande le vétérinaire
        /// destinataire, puis on envoie le PDF à signer.</summary>
        async void SendPrinted(string pdf, string proposedName, string application)
        {
            // Set whenever the PDF is queued or skipped because of disconnection, so the finally
            // leaves the file in place for later.
            bool keepFile = false;
            try
            {
                // A missing file only logs; the finally's File.Delete then does nothing, since it
                // does not throw for a missing file.
                if (!File.Exists(pdf)) { Log.Write("Impression introuvable : " + pdf); return; }
                // Rather than open a second dialog, the print is queued and the _collect tick
                // retries after the open one closes.
                if (_sendDialogOpen)
                {
                    // Une fenêtre d'envoi est déjà ouverte : l'impression attend son tour.
                    lock (_pendingFiles) _pendingPrints.Enqueue(new[] { pdf, proposedName, application });
                    _collect.Stop(); _collect.Start();
                    keepFile = true;
                    return;
                }
                if (_disconnecting) { keepFile = true; return; }
                Log.Write("Impression reçue : \"" + (proposedName ?? Path.GetFileName(pdf)) + "\"" +
                    (String.IsNullOrEmpty(application) ? "" : " depuis " + application));
                // The flag is raised during the vet sync too, so a request arriving during that
                // await is queued instead of opening a second dialog.
                _sendDialogOpen = true;
                // Waits at most 4 s for the vet list; a slower sync finishes in the background and
                // saves then.
                try { await SyncVets(true, 4000); }
                finally { _sendDialogOpen = false; }
                if (Engine.Settings.Vets.Count == 0)
                {
                    UiKit.Message(null, "Aucun vétérinaire n'est paramétré. Ouvrez les paramètres Privilin.",
                        MessageBoxIcon.Warning, MessageBoxButtons.OK);
                    ShowSettings(); return;
                }
                // Raised again for the modal SendForm; the finally lowers it even when the form
                // throws or is cancelled.
                _sendDialogOpen = true;
                Vet vet; string title, folder; bool rememberFolder;
                try
                {
                    using (var f = new SendForm(new List<string> { pdf }, Engine.Settings, Engine.Service,
                        new PrintJob { ProposedName = proposedName, Application = application }))
                    {
                        if (f.ShowDialog() != DialogResult.OK) { Log.Write("Impression abandonnée"); return; }
                        vet = f.SelectedVet; title = f.DocumentTitle;
                        folder = f.ChosenFolder; rememberFolder = f.RememberFolder;
                        // A null DefaultDecision leaves the default unchanged. True makes the
                        // chosen vet the default, and false clears the default.
                        if (f.DefaultDecision.HasValue && vet != null)
                        {
                            Engine.Settings.DefaultVetOrdinal = f.DefaultDecision.Value ? vet.Ordinal : null;
                            Engine.Settings.FixDefault();
                            SaveSettings();
                        }
                    }
                }
                finally { _sendDialogOpen = false; }
                // With no vet chosen nothing is sent, and the finally deletes the printed file.
                if (vet == null) return;
                // Non-null only for a one-off folder. Folders are compared case-insensitively
                // after trailing backslashes are trimmed, so "D:\\Docs\\" and "d:\\docs" count as
                // the same.
                string target = null;
                // Un autre dossier choisi à l'impression devient le dossier de réception s'il est
                // retenu, sinon il ne sert que pour cet envoi.
                if (!String.IsNullOrWhiteSpace(folder) &&
                    !String.Equals(folder.TrimEnd('\\'), Engine.Settings.ReceptionFolder.TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Remembered: the folder becomes the reception folder, and target stays null
                    // so the send and the balloon both use the setting.
                    if (rememberFolder)
                    {
                        Engine.Settings.ReceptionFolder = folder;
                        SaveSettings();
                        Log.Write("Nouveau dossier de réception (choisi à l'impression) : " + folder);
                    }
                    else target = folder;
                }
                // Errors creating the destination folder are ignored here.
                try { Directory.CreateDirectory(target ?? Engine.Settings.ReceptionFolder); } catch { }
                List<SendOutcome> results;
                using (var prog = new ProgressForm("Envoi en cours..."))
                {
                    prog.Show();
                    // The single PDF is paired with the title from the dialog and tagged with the
                    // printer source; target is null unless a one-off folder was chosen.
                    results = await Engine.SendFiles(new List<string> { pdf }, vet, "Imprimante",
                        new Progress<string>(prog.SetText), new List<string> { title }, target);
                    prog.Close();
                }
                RaiseChanged();
                var r = results.FirstOrDefault();
                if (r != null && r.Ok)
                {
                    // A successful send restarts _poll at the 90 s base so the signed copy is
                    // looked for soon.
                    _poll.Stop(); _poll.Interval = PollIntervalMs; _poll.Start();
                    _balloonPath = null; _balloonAction = null;
                    // Cut to 247 characters plus "...", the same 250-character balloon limit used
                    // throughout the class.
                    string bt = r.Title + " → Dr " + vet.FullName + ". Le PDF signé arrivera dans " + (target ?? Engine.Settings.ReceptionFolder) + ".";
                    _tray.ShowBalloonTip(8000, "Document envoyé",
                        bt.Length > 250 ? bt.Substring(0, 247) + "..." : bt, ToolTipIcon.Info);
                }
                else if (r != null)
                {
                    // A non-conforming-PDF error gets no support-report hint; every other error
                    // creates a report and appends its hint.
                    string extra = (r.Error != null && r.Error.Contains("PDF_NON_CONFORME")) ? "" : SupportReport.Hint(SupportReport.Create("Envoi d'un document imprimé impossible", r.Error));
                    UiKit.Message(null, "Échec de l'envoi de « " + r.Title + " » :\n" + r.Error + extra,
                        MessageBoxIcon.Warning, MessageBoxButtons.OK);
                }
            }
            catch (Exception ex)
            {
                Log.Write("ERREUR impression : " + ex);
                UiKit.Message(null, "Erreur inattendue pendant l'envoi du document imprimé :\n" + ex.Message,
                    MessageBoxIcon.Error, MessageBoxButtons.OK);
            }
            finally
            {
                // Le fichier imprimé est supprimé, sauf s'il reste en attente d'envoi.
                if (!keepFile) { try { File.Delete(pdf); } catch { } }
            }
        }

        /// <summary>Supprime les dossiers d'envoi non aboutis de plus de 24 heures.</summary>
        static void CleanOutbox()
        {
            try
            {
                // Without the outbox folder there is nothing to clean.
                if (!Directory.Exists(Paths.OutboxDir)) return;
                // Age is measured from each subfolder's creation time: one created 25 hours ago is
                // deleted, one created 23 hours ago stays. A folder that fails to delete does not
                // stop the others.
                foreach (var d in Directory.GetDirectories(Paths.OutboxDir))
                    if ((DateTime.Now - Directory.GetCreationTime(d)).TotalHours > 24)
                        try { Directory.Delete(d, true); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Sends a batch to one vet picked in SendForm. Files sent with deleteAfter have their
        /// containing folder removed afterwards, but only when that folder lies under the outbox.
        /// </summary>
        async void SendFiles(List<string> files, string source, bool deleteAfter)
        {
            try
            {
                // Missing files are dropped first, so a batch made only of missing files ends at
                // the empty check without any message.
                files = files.Where(File.Exists).ToList();
                // Seuls les PDF font l'objet d'une demande de signature.
                var nonPdf = files.Where(f => !String.Equals(Path.GetExtension(f), ".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
                // A single non-PDF rejects the whole batch, not only that file.
                if (nonPdf.Count > 0)
                {
                    UiKit.Message(null, "Seuls les fichiers PDF peuvent être envoyés :\n" +
                        String.Join("\n", nonPdf.Select(Path.GetFileName)),
                        MessageBoxIcon.Warning, MessageBoxButtons.OK);
                    return;
                }
                if (files.Count == 0) return;

                // Files go back to the list matching deleteAfter, so Word files keep their
                // deletion rule while they wait.
                if (_sendDialogOpen)
                {
                    // Une fenêtre d'envoi est déjà ouverte : les fichiers attendent leur tour et
                    // ne sont pas supprimés.
                    lock (_pendingFiles) (deleteAfter ? _pendingWordFiles : _pendingFiles).AddRange(files);
                    _collect.Stop(); _collect.Start();
                    // Cleared so the finally does not delete files that were only queued.
                    deleteAfter = false;
                    return;
                }
                // Aucun envoi pendant la déconnexion du poste.
                if (_disconnecting) return;
                // The same two-stage flag as in SendPrinted: raised during the vet sync, then
                // again around the modal form.
                _sendDialogOpen = true;

                // La liste des vétérinaires est récupérée au moment d'envoyer pour que le menu
                // soit toujours à jour.
                try { await SyncVets(true, 4000); }
                finally { _sendDialogOpen = false; }
                if (Engine.Settings.Vets.Count == 0)
                {
                    UiKit.Message(null,
                        "Aucun vétérinaire n'est paramétré. Ouvrez les paramètres Privilin.",
                        MessageBoxIcon.Warning, MessageBoxButtons.OK);
                    ShowSettings(); return;
                }

                _sendDialogOpen = true;
                Vet vet;
                try
                {
                    using (var f = new SendForm(files, Engine.Settings, Engine.Service, null))
                    {
                        if (f.ShowDialog() != DialogResult.OK) { return; }
                        vet = f.SelectedVet;
                        // Same default rule as for prints: null leaves it, true sets the chosen
                        // vet, false clears it.
                        if (f.DefaultDecision != null && vet != null)
                        {
                            Engine.Settings.DefaultVetOrdinal = f.DefaultDecision.Value ? vet.Ordinal : (string)null;
                            Engine.Settings.FixDefault();
                            SaveSettings();
                        }
                    }
                }
                finally { _sendDialogOpen = false; }
                if (vet == null) { return; }

                List<SendOutcome> results;
                using (var prog = new ProgressForm("Envoi en cours..."))
                {
                    prog.Show();
                    // No per-file titles and no target folder, so the engine gets null for both.
                    results = await Engine.SendFiles(files, vet, source, new Progress<string>(prog.SetText), null, null);
                    prog.Close();
                }
                RaiseChanged();
                // Any success restarts _poll at the 90 s base.
                if (results.Any(r => r.Ok)) { _poll.Stop(); _poll.Interval = PollIntervalMs; _poll.Start(); }

                var sb = new StringBuilder();
                var okResults = results.Where(r => r.Ok).ToList();
                var failResults = results.Where(r => !r.Ok).ToList();
                if (okResults.Count > 0)
                {
                    // One success reads "Document envoyé"; two read "2 documents envoyés",
                    // followed by the vet's name and one bullet per title.
                    sb.Append(okResults.Count == 1 ? "Document envoyé" : okResults.Count + " documents envoyés")
                        .Append(" à Dr ").Append(vet.FullName).Append(" sur l'application Privilin :\n");
                    foreach (var r in okResults) sb.Append("  • ").Append(r.Title).Append('\n');
                    sb.Append("\nLe PDF signé sera déposé automatiquement dans :\n")
                        .Append(Engine.Settings.ReceptionFolder);
                }
                if (failResults.Count > 0)
                {
                    if (sb.Length > 0) sb.Append("\n\n");
                    sb.Append("Échec de l'envoi :\n");
                    foreach (var r in failResults)
                        sb.Append("  • ").Append(r.Title).Append("\n     ")
                            .Append(r.Error.Replace("\n", "\n     ")).Append('\n');
                }
                // With no failures only a balloon is shown. Any failure shows the full text in a
                // dialog, which also lists the successes.
                if (failResults.Count == 0)
                {
                    _balloonPath = null; _balloonAction = null;
                    // One success names the document; several show their count.
                    string bt = (okResults.Count == 1 ? okResults[0].Title : okResults.Count + " documents") +
                        " → Dr " + vet.FullName + ". Signez sur l'application Privilin ; le PDF signé arrivera dans le dossier de réception.";
                    _tray.ShowBalloonTip(8000, okResults.Count == 1 ? "Document envoyé" : "Documents envoyés",
                        bt.Length > 250 ? bt.Substring(0, 247) + "..." : bt, ToolTipIcon.Info);
                }
                else
                {
                    UiKit.Message(null, sb.ToString(), MessageBoxIcon.Warning, MessageBoxButtons.OK);
                }
            }
            catch (Exception ex)
            {
                Log.Write("ERREUR envoi : " + ex);
                UiKit.Message(null, "Erreur inattendue pendant l'envoi :\n" + ex.Message,
                    MessageBoxIcon.Error, MessageBoxButtons.OK);
            }
            finally
            {
                // Set only for Word files; the whole containing folder is deleted when it sits
                // under the outbox, and files elsewhere are left untouched.
                if (deleteAfter)
                {
                    foreach (var f in files)
                    {
                        try
                        {
                            var dir = Path.GetDirectoryName(f);
                            // A plain case-insensitive prefix test on the folder path string.
                            if (dir != null && dir.StartsWith(Paths.OutboxDir, StringComparison.OrdinalIgnoreCase))
                                Directory.Delete(dir, true);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Runs one check of pending requests, re-times the poll timer, and shows a balloon for
        /// news. A verbose run also checks Word/Outlook and ends with a summary dialog. An engine
        /// exception is logged and treated as no events, so the rest still runs.
        /// </summary>
        public async Task CheckNow(bool verbose)
        {
            List<CheckEvent> events;
            try { events = await Engine.CheckPending(verbose); }
            catch (Exception ex) { Log.Write("ERREUR vérification : " + ex.Message); events = new List<CheckEvent>(); }
            LastCheck = DateTime.Now;
            RaiseChanged();

            // With nothing pending, polling stops until a successful send restarts it.
            if (Engine.PendingCount == 0) _poll.Stop();
            else { _poll.Interval = NextPollInterval(); _poll.Start(); }

            // Error events never reach the balloon; they are listed only in the verbose dialog.
            var news = events.Where(e => e.Kind != "Error").ToList();
            if (news.Count > 0 && Engine.Settings.Notify)
            {
                var signed = news.Where(e => e.Kind == "Signed").ToList();
                // The title counts only signed events; refusals and expiries alone get a neutral
                // title.
                string title = signed.Count == 1 ? "Document signé reçu" :
                    signed.Count > 1 ? signed.Count + " documents signés reçus" : "Privilin";
                // Any kind other than Signed or Refused is labelled expired, and a refusal adds
                // its message in parentheses when there is one.
                var body = String.Join("\n", news.Select(e =>
                    (e.Kind == "Signed" ? "Signé : " : e.Kind == "Refused" ? "Refusé : " : "Expiré : ") +
                    e.Entry.Title + (e.Kind == "Refused" && !String.IsNullOrEmpty(e.Message) ? " (" + e.Message + ")" : "")));
                if (body.Length > 250) body = body.Substring(0, 247) + "...";
                // A click opens the first signed document's path through UiKit.OpenFolder; with no
                // signature there is no path and the click opens the dashboard.
                _balloonPath = signed.Count > 0 ? signed[0].Entry.SignedPath : null;
                _balloonAction = null;
                _tray.ShowBalloonTip(10000, title, body, signed.Count > 0 ? ToolTipIcon.Info : ToolTipIcon.Warning);
            }

            if (verbose)
            {
                // Une vérification demandée contrôle aussi le suivi Word/Outlook.
                var officeSigned = await CheckOffice(false);
                var errors = events.Where(e => e.Kind == "Error").ToList();
                var sb = new StringBuilder();
                // Documents signés récupérés par le suivi Word/Outlook
                foreach (var o in officeSigned) sb.Append("Signé : " + (o.Title ?? "document") + " (depuis « " + o.Device + " », " + o.OriginLabel + ")\n");
                // The fallback text is used only when there is nothing else to report.
                if (news.Count == 0 && errors.Count == 0 && officeSigned.Count == 0)
                    sb.Append(Engine.PendingCount == 0 ? "Aucune demande en attente."
                        : Engine.PendingCount + " demande(s) toujours en attente de signature.");
                foreach (var e in news)
                    sb.Append(e.Kind == "Signed" ? "Signé : " :
                              e.Kind == "Refused" ? "Refusé : " : "Expiré : ")
                      .Append(e.Entry.Title).Append('\n');
                if (errors.Count > 0)
                    sb.Append("\nProblèmes :\n").Append(String.Join("\n",
                        errors.Select(e => "  • " + e.Entry.Title + " : " + e.Message.Replace("\n", " "))));
                if (news.Count > 0 && Engine.PendingCount > 0)
                    sb.Append('\n').Append(Engine.PendingCount).Append(" demande(s) toujours en attente.");
                // Owned by the dashboard when it is visible, so the dialog appears above it.
                UiKit.Message(_dashboard != null && _dashboard.Visible ? (IWin32Window)_dashboard : null,
                    sb.ToString().Trim(), MessageBoxIcon.Information, MessageBoxButtons.OK);
            }
        }

        /// <summary>Contrôle périodique du suivi Word/Outlook : télécharge les documents signés
        /// et les signale.</summary>
        public async Task<List<OtherDemande>> CheckOffice(bool fromDashboard)
        {
            var downloaded = new List<OtherDemande>();
            // A null or false AutoDownloadOffice counts as off: the timer stops and an empty list
            // is returned.
            if (Engine == null || !(Engine.Settings?.AutoDownloadOffice ?? false)) { _office.Stop(); return downloaded; }
            // A check already in progress makes this call return an empty list at once.
            if (_officeBusy) return downloaded;
            _officeBusy = true;
            Engine.OfficeCheck res;
            try { res = await Engine.OfficeAutoDownload(); }
            catch (Exception ex) { Log.Write("ERREUR suivi Word/Outlook : " + ex.Message); res = new Engine.OfficeCheck(); }
            finally { _officeBusy = false; }
            // Stopped every time and restarted only when the engine reports a pending document, so
            // with nothing pending the periodic check stays off until another call runs it.
            _office.Stop();
            if (res.NewestPending != DateTime.MinValue)
            {
                // Période raccourcie quand un document vient d'être envoyé
                _office.Interval = DateTime.Now - res.NewestPending < TimeSpan.FromHours(1) ? 180000 : 900000;
                _office.Start();
            }
            if (res.Downloaded.Count > 0)
            {
                RaiseChanged();
                if (Engine.Settings.Notify)
                {
                    string title = res.Downloaded.Count == 1 ? "Document signé reçu" : res.Downloaded.Count + " documents signés reçus";
                    var body = String.Join("\n", res.Downloaded.Select(d => "Signé : " + (d.Title ?? "document") + " (depuis « " + d.Device + " »)"));
                    if (body.Length > 250) body = body.Substring(0, 247) + "...";
                    // A click opens the first downloaded document's local path.
                    _balloonPath = res.Downloaded[0].LocalPath; _balloonAction = null;
                    _tray.ShowBalloonTip(10000, title, body, ToolTipIcon.Info);
                }
            }
            downloaded = res.Downloaded;
            return downloaded;
        }

        /// <summary>Délai avant la prochaine vérification : toutes les 90 s tant qu'un envoi
        /// vient d'être fait, plus espacé ensuite.</summary>
        int NextPollInterval()
        {
            // Takes the latest SentAtDate among history entries still marked SENT. With none,
            // DateTime.MinValue makes the age huge, which gives the one-hour interval.
            var last = Engine.HistorySnapshot().Where(h => h.Status == "SENT")
                .Select(h => h.SentAtDate).DefaultIfEmpty(DateTime.MinValue).Max();
            var age = DateTime.Now - last;
            // Last send 10 minutes ago gives 90 s; 1 hour ago, 5 min; 5 hours ago, 15 min; 2 days
            // ago, 1 hour.
            if (age < TimeSpan.FromMinutes(15)) return 90 * 1000;
            if (age < TimeSpan.FromHours(2)) return 300 * 1000;
            if (age < TimeSpan.FromHours(24)) return 900 * 1000;
            return 3600 * 1000;
        }

        /// <summary>
        /// Refreshes the tray tooltip and then notifies listeners. Each step has its own catch, so
        /// a tooltip error does not prevent the event.
        /// </summary>
        void RaiseChanged()
        {
            try
            {
                int n = Engine.PendingCount;
                string t = "Privilin" + (Engine.Service.IsProd ? "" : " [test]") +
                    (n > 0 ? " - " + n + " en attente" : "");
                // NotifyIcon.Text rejects text longer than 63 characters, so the text is cut to
                // that length.
                _tray.Text = t.Length > 63 ? t.Substring(0, 63) : t;
            }
            catch { }
            try { if (Changed != null) Changed(); } catch { }
        }

        /// <summary>Récupère la liste des vétérinaires sur le serveur ; les changements effectués
        /// depuis un autre poste sont pris en compte tout de suite.</summary>
        public async Task SyncVets(bool interactive, int timeoutMs = 5000, IWin32Window owner = null)
        {
            // The settings object is captured so a late result is applied only if ShowSettings has
            // not replaced Engine.Settings in the meantime.
            var settings = Engine.Settings;
            var syncTask = VetList.Sync(Engine.Service, settings);
            // On timeout the method returns without the result, and the sync keeps running; its
            // continuation, on the UI thread, saves and notifies if the list changed.
            if (await Task.WhenAny(syncTask, Task.Delay(timeoutMs)) != syncTask)
            {
                syncTask.ContinueWith(t => { if (t.Result.Changed && settings == Engine.Settings) { SaveSettings(); RaiseChanged(); } },
                    TaskScheduler.FromCurrentSynchronizationContext());
                return;
            }
            var sync = syncTask.Result;
            // Vétérinaires connus de ce poste seulement : l'utilisateur choisit de les ajouter à
            // la liste commune ou de les retirer du poste.
            if (sync.LocalOnly.Count > 0 && interactive && !_vetPrompt)
            {
                // Vets known only on this workstation trigger one yes/no question: publish them to
                // the shared list, or remove them locally.
                _vetPrompt = true;
                try
                {
                    // At most 10 names are listed, followed by "…" when there are more; 12 local
                    // vets show 10 names and the ellipsis.
                    var list = String.Join("\n", sync.LocalOnly.Take(10).Select(v => "  • " + v.Display)) +
                        (sync.LocalOnly.Count > 10 ? "\n  …" : "");
                    bool publish = UiKit.Message(owner,
                        "La liste des vétérinaires est désormais commune à tous les postes de la clinique.\n\n" +
                        "Ce poste connaît " + (sync.LocalOnly.Count == 1 ? "un vétérinaire qui n'y figure" : sync.LocalOnly.Count + " vétérinaires qui n'y figurent") +
                        " pas encore :\n" + list + "\n\n" +
                        "Les ajouter à la liste commune ?\n(Non : ils sont retirés de ce poste ; la liste commune ne change pas.)",
                        MessageBoxIcon.Question, MessageBoxButtons.YesNo) == DialogResult.Yes;
                    // The migration result replaces sync, so its Changed flag decides the save
                    // below.
                    sync = await VetList.ResolveMigration(Engine.Service, settings, sync.LocalOnly, publish);
                    if (sync.Error != null)
                        UiKit.Message(owner,
                            "La liste commune des vétérinaires n'a pas pu être mise à jour :\n" + sync.Error,
                            MessageBoxIcon.Warning, MessageBoxButtons.OK);
                }
                finally { _vetPrompt = false; }
            }
            // Saved only if the list changed and the captured settings are still current.
            if (sync.Changed && settings == Engine.Settings) { SaveSettings(); RaiseChanged(); }
        }

        /// <summary>
        /// Creates the dashboard on first use or after it closed, then brings it forward. Toggling
        /// TopMost on and off raises it above other windows without keeping it pinned.
        /// </summary>
        public void ShowDashboard()
        {
            if (_dashboard == null || _dashboard.IsDisposed)
            {
                _dashboard = new DashboardForm(this);
                _dashboard.FormClosed += delegate { _dashboard = null; };
                _dashboard.Show();
                var dash = _dashboard;
                // A new dashboard triggers an interactive vet sync owned by it, then a
                // Word/Outlook check. The local dash stays valid as owner even if FormClosed
                // resets the field first.
                _ui.BeginInvoke(new Action(async () => { await SyncVets(true, 5000, dash); await CheckOffice(true); }));
            }
            if (_dashboard.WindowState == FormWindowState.Minimized) _dashboard.WindowState = FormWindowState.Normal;
            _dashboard.TopMost = true;
            _dashboard.Activate();
            _dashboard.TopMost = false;
        }

        /// <summary>Ouvre les paramètres par-dessus le tableau de bord s'il est affiché, puis
        /// enregistre les changements et publie ceux de la liste des vétérinaires.</summary>
        public async void ShowSettings()
        {
            // Captured once for the sync and for the warning dialog after saving.
            var owner = _dashboard != null && _dashboard.Visible ? _dashboard : null;
            await SyncVets(true, 5000, owner);
            // Copies each vet's four fields into new objects, so the later diff compares against
            // values that edits to the originals cannot change.
            var before = Engine.Settings.Vets.Select(v => new Vet { FirstName = v.FirstName, LastName = v.LastName, Ordinal = v.Ordinal, Email = v.Email }).ToList();
            // The callback switches the Word menu setting and saves it at once, independently of
            // how the form is closed.
            using (var f = new SettingsForm(Engine.Settings, Engine.Service, on =>
            {
                Engine.Settings.WordMenu = on;
                SaveSettings();
            }))
            {
                var res = f.ShowDialog(_dashboard != null && _dashboard.Visible ? (IWin32Window)_dashboard : null);
                // A disconnect request overrides the dialog result: the relay removes the device
                // first, then the local connection is erased and the app exits.
                if (f.DisconnectRequested)
                {
                    await DisconnectSelfOnRelay();
                    Disconnect("Ce poste a été déconnecté à votre demande.", false);
                    return;
                }
                if (res != DialogResult.OK) return;
                try
                {
                    // Le suivi Word et la version de la liste commune repartent de l'état du poste.
                    var old = Engine.Settings;
                    // The edited settings replace the current ones, but this workstation's fields
                    // are copied back from the old settings first.
                    var settings = f.Result;
                    settings.ShowOtherDevices = old.ShowOtherDevices;
                    var wanted = settings.AutoDownloadOffice;
                    settings.AutoDownloadOffice = old.AutoDownloadOffice;
                    settings.AutoDownloadOfficeSince = old.AutoDownloadOfficeSince;
                    // The wanted auto-download value is applied through SetAutoDownloadOffice only
                    // after the old state is restored, so the setter sees the change from the old
                    // value.
                    settings.SetAutoDownloadOffice(wanted);
                    settings.VetsVersion = old.VetsVersion;
                    settings.VetsShared = old.VetsShared;
                    List<Vet> add;
                    List<string> rem;
                    // Comparing the snapshot with the edited list gives vets to add and
                    // identifiers to remove, which ApplyChanges publishes.
                    VetList.Diff(before, settings.Vets, out add, out rem);
                    var sync = await VetList.ApplyChanges(Engine.Service, settings, add, rem);
                    // A rejected publication restores the previous vet list and version, and the
                    // other settings are still saved.
                    if (sync.Error != null)
                    {
                        // Publication refusée : la liste précédente est conservée.
                        settings.Vets = old.Vets;
                        settings.VetsVersion = old.VetsVersion;
                        settings.VetsShared = old.VetsShared;
                        settings.FixDefault();
                        UiKit.Message(owner,
                            "Les vétérinaires n'ont pas pu être enregistrés dans la liste commune de la clinique :\n" + sync.Error +
                            "\n\nLes autres paramètres sont enregistrés. Réessayez quand la connexion sera rétablie.",
                            MessageBoxIcon.Warning, MessageBoxButtons.OK);
                    }
                    else settings.FixDefault();

                    // Saved directly rather than through SaveSettings, which writes
                    // Engine.Settings, still the old object until ReloadSettings.
                    Json.Save(Paths.SettingsFile, settings);
                    Engine.ReloadSettings(settings);
                    try { Directory.CreateDirectory(f.Result.ReceptionFolder); } catch { }
                    Log.Write("Paramètres modifiés : " + f.Result.Vets.Count + " vétérinaire(s), dossier " + f.Result.ReceptionFolder);
                    // CheckOffice is not awaited here; it restarts _office itself when something
                    // is pending.
                    if (settings.AutoDownloadOffice ?? false) CheckOffice(false); else _office.Stop();
                }
                catch (Exception ex) { UiKit.Message(null, "Enregistrement impossible : " + ex.Message, MessageBoxIcon.Error, MessageBoxButtons.OK); }
            }
            // The dashboard is closed and a new instance opened after settings change.
            if (_dashboard != null && !_dashboard.IsDisposed) { _dashboard.Close(); ShowDashboard(); }
        }

        /// <summary>
        /// Write errors are logged rather than thrown, so callers in the middle of a send are not
        /// interrupted.
        /// </summary>
        public void SaveSettings()
        {
            try { Json.Save(Paths.SettingsFile, Engine.Settings); }
            catch (Exception ex) { Log.Write("Enregistrement des paramètres : " + ex.Message); }
        }

        public async Task CheckUpdates()
        {
            // Preview mode uses a fixed version string; otherwise the store is queried.
            // ConfigureAwait(true) resumes on the UI thread, where the menu item is updated.
            string v = PreviewUpdate ? "1.2.0" :
                await StoreUpdates.AvailableVersion(IntPtr.Zero).ConfigureAwait(true);
            // The balloon appears only for a new, non-null version; later checks returning the
            // same version stay quiet.
            var changed = v != null && v != UpdateVersion;
            UpdateVersion = v;
            _updateItem.Visible = UpdateAvailable;
            _updateItem.Text = "Installer Privilin " + (String.IsNullOrEmpty(v) ? "(nouvelle version)" : v);
            if (changed)
            {
                Log.Write("Mise à jour disponible sur le Store : " + (String.IsNullOrEmpty(v) ? "?" : v));
                _balloonPath = null;
                // Clicking the balloon installs the update, like the menu item.
                _balloonAction = async delegate { await InstallUpdate(); };
                _tray.ShowBalloonTip(10000, "Nouvelle version de Privilin" + (String.IsNullOrEmpty(v) ? "" : " (" + v + ")"),
                    "Cliquez ici pour l'installer. Privilin se ferme quelques secondes et redémarre seul.", ToolTipIcon.Info);
            }
            RaiseChanged();
        }

        /// <summary>Installe la mise à jour publiée sur le Store, depuis une fenêtre invisible
        /// qui sert de parent à la boîte de dialogue du Store.</summary>
        public async Task InstallUpdate()
        {
            // A second call while one install runs returns at once.
            if (UpdateInstalling) return;
            UpdateInstalling = true;
            RaiseChanged();
            try
            {
                // A 1×1 transparent top-most form supplies the window handle that parents the
                // store dialog; it is disposed once the install returns.
                using (var host = new Form { ShowInTaskbar = false, Opacity = 0,
                    StartPosition = FormStartPosition.CenterScreen, Size = new Size(1, 1), TopMost = true })
                {
                    host.Show();
                    var err = await StoreUpdates.Install(host.Handle);
                    if (err != null)
                        UiKit.Message(null,
                            "La mise à jour n'a pas pu être installée :\n" + err +
                            "\n\nElle se fera automatiquement au prochain redémarrage du poste.",
                            MessageBoxIcon.Warning, MessageBoxButtons.OK);
                }
            }
            finally { UpdateInstalling = false; RaiseChanged(); }
        }

        /// <summary>
        /// Removes the power handler, stops the timers and watcher, deletes the heartbeat file,
        /// then hides and disposes the icon before ending the message loop. Hiding the icon before
        /// disposal removes it from the tray.
        /// </summary>
        void Quit()
        {
            Log.Write("Arrêt de Privilin");
            try { SystemEvents.PowerModeChanged -= _powerHandler; } catch { }
            _poll.Stop();
            _collect.Stop();
            _heartbeat.Stop(); _updates.Stop();
            try { if (_inboxWatcher != null) _inboxWatcher.Dispose(); } catch { }
            try { File.Delete(Paths.HeartbeatFile); } catch { }
            _tray.Visible = false;
            _tray.Dispose();
            ExitThread();
        }

        /// <summary>Le relais a retiré ce poste (déconnexion depuis un autre poste ou poste expiré) :
        /// la connexion est retirée en local, et l'utilisateur ramené à la saisie du code
        /// établissement.</summary>
        void OnDisconnected(string msg)
        {
            // Later notifications during a disconnection already under way are ignored.
            if (_disconnecting) return;
            string details = SupportReport.Create("Poste déconnecté par le relais Privilin", msg);
            // Only the first line of the relay message is shown, in parentheses; the full text
            // goes into the support report.
            Disconnect("Ce poste a été déconnecté de la clinique : depuis un autre poste (Paramètres > Postes connectés) ou après 6 mois sans activité.\n(" + msg.Split('\n')[0] + ")\n\nLes demandes déjà envoyées restent valables. Saisissez à nouveau le code établissement de la clinique pour le reconnecter." + SupportReport.Hint(details), true);
        }

        /// <summary>Déconnecte ce poste côté relais avant d'effacer la connexion locale.
        /// Appel best effort : un poste déjà retiré par le relais, ou injoignable, n'empêche pas
        /// de retirer la connexion en local.</summary>
        async Task DisconnectSelfOnRelay()
        {
            // Set before the relay call, so no send starts while it runs.
            _disconnecting = true;
            try
            {
                using (var api = new RelayClient(Engine.Service))
                {
                    // The work runs on the thread pool and the wait is capped at 5 s; on timeout
                    // only a log line is written and the local disconnection goes ahead.
                    var work = Task.Run(async () =>
                    {
                        // This workstation is found by its Moi flag in the relay's device list;
                        // without a match there is nothing to disconnect.
                        var me = (await api.Devices()).FirstOrDefault(d => d.Moi);
                        if (me != null) await api.DisconnectDevice(me.Id);
                    });
                    if (await Task.WhenAny(work, Task.Delay(5000)) != work)
                    {
                        Log.Write("Déconnexion côté relais : délai dépassé");
                        return;
                    }
                    // A failed call is only logged, so the local disconnection still happens.
                    if (work.IsFaulted)
                        Log.Write("Déconnexion côté relais impossible : " + work.Exception.GetBaseException().Message.Replace("\n", " "));
                }
            }
            catch (Exception ex)
            {
                Log.Write("Déconnexion côté relais impossible : " + ex.Message.Replace("\n", " "));
            }
        }

        /// <summary>
        /// Stops polling before the blocking message box, so no check runs while it is open.
        /// </summary>
        void Disconnect(string message, bool warning)
        {
            _disconnecting = true;
            _poll.Stop();
            Log.Write("Déconnexion du poste : " + message.Replace("\n", " "));
            // The stored secret is deleted before the message box, so it is gone even while the
            // dialog stays open.
            SecretStore.Delete();
            UiKit.Message(null, message,
                warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information, MessageBoxButtons.OK);
            // Set before Quit, so code that runs after the message loop ends can read it.
            RestartRequested = true;
            Quit();
        }
    }

}
