/*
 * Coordinates PDF signature requests with a relay server. SendFiles uploads each file and records
 * a HistoryEntry; CheckPending later polls the server for entries still "SENT", closes them as
 * signed, refused, expired, cancelled or failed, and saves signed PDFs locally. History lives in
 * one list guarded by _histLock and is persisted through SaveHistory after each change, while
 * _gate keeps SendFiles and CheckPending from running at the same time. A second track covers
 * requests made from other workstations, recorded in a separate JSON file guarded by _othersLock,
 * and any ApiException flagged as a disconnection raises the Disconnected event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PriviLin.Core
{
    /// <summary>
    /// Per-file result of SendFiles; Error holds the exception message only when Ok is false.
    /// </summary>
    public class SendOutcome
    {
        public string File;
        public string Title;
        public bool Ok;
        public string Error;
    }

    /// <summary>
    /// Notification built by CheckPending for one history entry; Message carries the saved path for
    /// Signed or the error text for Error, and is null for Refused and Expired.
    /// </summary>
    public class CheckEvent
    {
        public HistoryEntry Entry;
        public string Kind;      // Signed, Refused, Expired, Error
        public string Message;
    }

    /// <summary>
    /// Coeur métier : envoi des PDF, vérification des retours, récupération
    /// des PDF signés, suivi et annulation.
    /// </summary>
    public class Engine
    {
        public Connection Service { get; private set; }
        public AppSettings Settings { get; private set; }
        /// <summary>
        /// Upper bound enforced by SaveHistory; entries beyond it, ordered by SentAt, are dropped.
        /// </summary>
        public const int MaxHistory = 1000;

        /// <summary>
        /// In-memory history loaded at construction; every read, add or replacement of the list is
        /// done while holding _histLock.
        /// </summary>
        private List<HistoryEntry> _history;
        /// <summary>
        /// Single-slot semaphore: SendFiles waits for it, while CheckPending gives up at once if it
        /// is taken.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly object _histLock = new object();
        /// <summary>
        /// Guards each load-modify-save of the other-workstation download file so concurrent
        /// callers do not overwrite each other's records.
        /// </summary>
        private readonly object _othersLock = new object();

        /// <summary>
        /// Raised by CheckDisconnected with the ApiException message.
        /// </summary>
        public event Action<string> Disconnected;  // message

        /// <summary>
        /// Settings are normalized in place after being stored; if Json.Load returns null for the
        /// history file, the history starts empty.
        /// </summary>
        public Engine(Connection service, AppSettings settings)
        {
            Service = service;
            Settings = settings;
            Settings.Normalize();
            _history = Json.Load<List<HistoryEntry>>(Paths.HistoryFile) ?? new List<HistoryEntry>();
        }

        /// <summary>
        /// Normalizes before swapping, so Settings is never replaced by an unnormalized object
        /// through this method.
        /// </summary>
        public void ReloadSettings(AppSettings s)
        {
            s.Normalize();
            Settings = s;
        }

        /// <summary>
        /// Only an ApiException with Disconnected set raises the event; other exceptions pass
        /// silently, and exceptions thrown by handlers are swallowed so the caller's own error path
        /// continues.
        /// </summary>
        private void CheckDisconnected(Exception ex)
        {
            var apiError = ex as ApiException;
            if (apiError != null && apiError.Disconnected)
            {
                try { Disconnected?.Invoke(apiError.Message); } catch { }
            }
        }

        /// <summary>
        /// Linear search by Tx; returns the first match, or null when none matches.
        /// </summary>
        public HistoryEntry Find(string tx)
        {
            lock (_histLock) return _history.FirstOrDefault(h => h.Tx == tx);
        }

        /// <summary>
        /// Returns a new list ordered by SentAt descending, so callers can iterate it without
        /// holding the lock.
        /// </summary>
        public List<HistoryEntry> HistorySnapshot()
        {
            lock (_histLock) return _history.OrderByDescending(h => h.SentAt).ToList();
        }

        /// <summary>
        /// Counts entries still awaiting a server answer, i.e. those with status "SENT".
        /// </summary>
        public int PendingCount
        {
            get { lock (_histLock) return _history.Count(h => h.Status == "SENT"); }
        }

        /// <summary>
        /// Prunes, then writes the whole list; a write failure is logged and not thrown, so memory
        /// can be ahead of disk until the next successful save.
        /// </summary>
        private void SaveHistory()
        {
            lock (_histLock)
            {
                // rétention 12 mois
                DateTime limit = DateTime.Now.AddMonths(-12);
                // Entries still "SENT" are never removed by age, nor are entries whose SentAtDate
                // is DateTime.MinValue; for example a REFUSED entry sent thirteen months ago is
                // removed, a SENT one of the same age stays.
                _history.RemoveAll(h => h.Status != "SENT" && h.SentAtDate != DateTime.MinValue && h.SentAtDate < limit);
                // With more than MaxHistory entries, only the newest by SentAt are kept, pending
                // ones included; for example 1003 entries lose the 3 oldest.
                if (_history.Count > MaxHistory)
                    _history = _history.OrderByDescending(h => h.SentAt).Take(MaxHistory).ToList();
                try { Json.Save(Paths.HistoryFile, _history); }
                catch (Exception e) { Log.Write("Écriture de l'historique impossible : " + e.Message); }
            }
        }

        /// <summary>
        /// Appends under the lock, then persists; SaveHistory takes the lock again on its own.
        /// </summary>
        private void Add(HistoryEntry e)
        {
            lock (_histLock) _history.Add(e);
            SaveHistory();
        }

        /// <summary>Envoie des PDF vers le serveur.</summary>
        public async Task<List<SendOutcome>> SendFiles(IList<string> files, Vet vet, string source,
            IProgress<string> progress, IList<string> titles = null, string targetFolder = null)
        {
            var results = new List<SendOutcome>();
            // Waits without timeout, so a send started during a check runs only once that check
            // has released the gate.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // One client serves every file and is disposed after the loop.
                using (var api = new RelayClient(Service))
                {
                    int i = 0;
                    foreach (string f in files)
                    {
                        i++;
                        // Custom titles apply only when the list matches the files one for one;
                        // otherwise, or for a blank title, the file name without extension is
                        // used. Example: files "a.pdf" and "b.pdf" with titles "Facture" and " "
                        // give titles "Facture" and "b".
                        string title = titles != null && titles.Count == files.Count && !string.IsNullOrWhiteSpace(titles[i - 1])
                            ? titles[i - 1].Trim() : Path.GetFileNameWithoutExtension(f);
                        progress?.Report($"Envoi {i}/{files.Count} : {title}");
                        // The signed output name is fixed here and reused by SaveSigned when the
                        // signed PDF comes back.
                        string outName = Paths.SafeFileName(title) + " - signé.pdf";
                        var entry = new HistoryEntry
                        {
                            Title = title, Source = source,
                            VetName = vet.FullName, Ordinal = vet.Ordinal, Email = vet.Email,
                            SentAt = HistoryEntry.Now(), StatusAt = HistoryEntry.Now(),
                            OutName = outName, TargetFolder = targetFolder
                        };
                        try
                        {
                            // The server transaction id becomes Tx, the key CheckPending matches
                            // against server refs.
                            entry.Tx = await api.SendPdf(f, title, vet, outName, SourceSlug(source)).ConfigureAwait(false);
                            entry.Status = "SENT";
                            Log.Write($"ENVOI OK tx={entry.Tx} doc=\"{title}\" ordinal={vet.Ordinal} source={source}");
                            results.Add(new SendOutcome { File = f, Title = title, Ok = true });
                        }
                        catch (Exception e)
                        {
                            // A failed send gets a unique local id prefixed "echec-" so it still
                            // has a distinct key; its status is never "SENT", so CheckPending
                            // ignores it.
                            entry.Tx = "echec-" + Guid.NewGuid().ToString("N");
                            entry.Status = "FAILED";
                            entry.Detail = e.Message;
                            Log.Write($"ECHEC ENVOI doc=\"{title}\" : {e.Message.Replace("\n", " ")}");
                            results.Add(new SendOutcome { File = f, Title = title, Ok = false, Error = e.Message });
                            CheckDisconnected(e);
                        }
                        // Every file yields exactly one history entry and one outcome, and the
                        // history is saved after each file rather than once at the end.
                        Add(entry);
                    }
                }
            }
            finally { _gate.Release(); }
            return results;
        }

        /// <summary>Vérifie les demandes en attente et télécharge les PDF signés.</summary>
        public async Task<List<CheckEvent>> CheckPending(bool live = false)
        {
            var events = new List<CheckEvent>();
            // WaitAsync(0) does not wait: if a send or another check holds the gate, an empty list
            // is returned instead of queuing.
            if (!await _gate.WaitAsync(0).ConfigureAwait(false))
                return events; // déjà en cours

            try
            {
                List<HistoryEntry> pending;
                // The list is copied under the lock, but the entries are the shared history
                // objects, so the updates below modify the history directly.
                lock (_histLock) pending = _history.Where(h => h.Status == "SENT").ToList();
                // Returns before creating a client when nothing is pending; the finally still
                // releases the gate.
                if (pending.Count == 0) return events;

                using (var api = new RelayClient(Service))
                {
                    List<DemandeDto> items;
                    try { items = await api.Pending(live).ConfigureAwait(false); }
                    catch (Exception e)
                    {
                        Log.Write($"ERREUR vérification : {e.Message.Replace("\n", " ")}");
                        CheckDisconnected(e);
                        // On a listing failure every pending entry records the error, yet only one
                        // Error event is raised, for the first entry.
                        foreach (var h in pending) h.LastError = e.Message;
                        SaveHistory();
                        if (pending.Count > 0) events.Add(Ev(pending[0], "Error", e.Message));
                        return events;
                    }
                    // Indexes server items by lowercased Ref, skipping null refs and keeping the
                    // first of duplicates, so matching against Tx ignores case.
                    var byRef = items.Where(d => d.Ref != null)
                        .GroupBy(d => d.Ref.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());

                    foreach (var e in pending)
                    {
                        try
                        {
                            // An entry the server no longer lists stays pending until 60 days
                            // after sending, then closes as EXPIRED with an event; for example one
                            // sent 61 days ago expires, one sent 10 days ago is left alone, and
                            // one whose SentAtDate is DateTime.MinValue expires at the first miss.
                            if (!byRef.TryGetValue((e.Tx ?? "").ToLowerInvariant(), out var d))
                            {
                                // disparue du serveur : expirée depuis longtemps ?
                                if ((DateTime.Now - e.SentAtDate).TotalDays > 60)
                                {
                                    Close(e, "EXPIRED", "Demande introuvable sur le serveur Privilin");
                                    events.Add(Ev(e, "Expired"));
                                }
                                continue;
                            }

                            switch (d.Statut)
                            {
                                case "COMPLETED":
                                {
                                    // Download and local save happen before the entry is closed;
                                    // if either throws, the catch below keeps the entry "SENT" so
                                    // the next check retries it.
                                    byte[] pdf = await api.DownloadSigned(e.Tx).ConfigureAwait(false);
                                    string saved = SaveSigned(e, pdf);
                                    e.SignedPath = saved;
                                    // accusé : la clinique choisit si le serveur supprime le PDF
                                    bool removed = false;
                                    // The DeleteAfterDownload setting is passed to the server; an
                                    // acknowledgement failure is only logged, the entry is still
                                    // closed as signed, and removed stays false so no deletion
                                    // note is recorded.
                                    try { removed = await api.Acknowledge(e.Tx, Settings.DeleteAfterDownload).ConfigureAwait(false); }
                                    catch (Exception ex) { Log.Write($"Accusé de réception non transmis tx={e.Tx} : {ex.Message.Replace("\n", " ")}"); }
                                    // A null detail leaves any earlier Detail unchanged.
                                    Close(e, "SIGNED", removed ? "Supprimé des serveurs Privilin après téléchargement" : null);
                                    Log.Write($"SIGNE tx={e.Tx} -> {saved}" + (removed ? " (supprimé chez Privilin)" : ""));
                                    events.Add(Ev(e, "Signed", saved));
                                    break;
                                }
                                // Closed locally before acknowledging; AckQuiet never requests
                                // deletion and swallows its own failures.
                                case "REFUSED":
                                    Close(e, "REFUSED", "Refusé par le vétérinaire (motif visible dans l'application Privilin)");
                                    await AckQuiet(api, e.Tx);
                                    Log.Write($"REFUSE tx={e.Tx}");
                                    events.Add(Ev(e, "Refused"));
                                    break;
                                // Three server states map to the single local status EXPIRED; the
                                // raw server status goes only to the log.
                                case "EXPIRED":
                                case "ARCHIVED":
                                case "INCONNUE":
                                    Close(e, "EXPIRED", null);
                                    await AckQuiet(api, e.Tx);
                                    Log.Write($"{d.Statut} tx={e.Tx}");
                                    events.Add(Ev(e, "Expired"));
                                    break;
                                // Closed and acknowledged, but no CheckEvent is raised for a
                                // cancellation.
                                case "CANCELLED":
                                    Close(e, "CANCELLED", null);
                                    await AckQuiet(api, e.Tx);
                                    Log.Write($"ANNULE tx={e.Tx}");
                                    break;
                                // Closed as FAILED without sending any acknowledgement.
                                case "ECHEC":
                                    Close(e, "FAILED", "L'envoi n'a pas abouti chez Privilin");
                                    Log.Write($"ECHEC tx={e.Tx}");
                                    events.Add(Ev(e, "Error", "L'envoi n'a pas abouti"));
                                    break;
                                // Any other server status means the request is still open: the
                                // entry stays "SENT", and a leftover error from an earlier check
                                // is cleared and saved only if one exists.
                                default:
                                    if (e.LastError != null) { e.LastError = null; SaveHistory(); }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Per-entry failure: the error is stored on the entry, which stays
                            // "SENT", and the loop continues with the next entry.
                            e.LastError = ex.Message;
                            Log.Write($"ERREUR verif tx={e.Tx} : {ex.Message.Replace("\n", " ")}");
                            CheckDisconnected(ex);
                            SaveHistory();
                            events.Add(Ev(e, "Error", ex.Message));
                        }
                    }
                }
            }
            finally { _gate.Release(); }
            return events;
        }

        private static CheckEvent Ev(HistoryEntry e, string kind, string msg = null)
            => new CheckEvent { Entry = e, Kind = kind, Message = msg };

        /// <summary>
        /// Sets a final status and its timestamp, clears LastError, overwrites Detail only when a
        /// non-null one is given, and persists the whole history.
        /// </summary>
        private void Close(HistoryEntry e, string status, string detail)
        {
            e.Status = status;
            e.StatusAt = HistoryEntry.Now();
            e.LastError = null;
            if (detail != null) e.Detail = detail;
            SaveHistory();
        }

        /// <summary>
        /// Uses the entry's own target folder when set, otherwise the reception folder from
        /// settings; if creating it throws, Paths.DefaultReceptionFolder is used instead, and a
        /// failure there propagates to CheckPending.
        /// </summary>
        private string SaveSigned(HistoryEntry e, byte[] bytes)
        {
            string folder = string.IsNullOrWhiteSpace(e.TargetFolder) ? Settings.ReceptionFolder : e.TargetFolder;
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex)
            {
                Log.Write($"Dossier de réception indisponible ({folder}) : {ex.Message}");
                folder = Paths.DefaultReceptionFolder;
                Directory.CreateDirectory(folder);
            }
            // Uses the name fixed at send time, or rebuilds it from the title for entries without
            // one; Paths.UniquePath decides the final path inside the folder.
            string path = Paths.UniquePath(folder,
                string.IsNullOrEmpty(e.OutName) ? Paths.SafeFileName(e.Title) + " - signé.pdf" : e.OutName);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        // ----- téléchargement automatique des demandes Word / Outlook des autres postes -----

        private static bool IsOfficeOrigin(string origin) =>
            string.Equals(origin, "word", StringComparison.OrdinalIgnoreCase)
            || string.Equals(origin, "outlook", StringComparison.OrdinalIgnoreCase);

        /// <summary>Demandes Word / Outlook des autres postes déjà téléchargées automatiquement.</summary>
        public List<OtherDemande> AutoOfficeDownloads()
        {
            List<OtherDownload> done;
            lock (_othersLock) done = LoadOthers();
            // Lists only automatic downloads, rebuilt from the saved records as completed with
            // PdfAvailable false; LocalPath is set only if the file still exists on disk.
            return done.Where(o => o.Auto)
                .Select(o => new OtherDemande
                {
                    Ref = o.Ref, Ordinal = o.Ordinal, RelayStatus = "COMPLETED",
                    Device = o.Device ?? "un autre poste", Origin = o.Origin, Title = o.Title,
                    Done = true, PdfAvailable = false,
                    Created = Iso(o.Created), Received = Iso(o.Received),
                    LocalPath = File.Exists(o.Path ?? "") ? o.Path : null, Auto = true
                }).ToList();
        }

        /// <summary>Télécharge tout document Word / Outlook des autres postes dès qu'il est signé.</summary>
        public async Task<OfficeCheck> OfficeAutoDownload()
        {
            // Does nothing unless AutoDownloadOffice is exactly true.
            var res = new OfficeCheck();
            if (Settings.AutoDownloadOffice != true) return res;

            // on ne rapatrie que les documents récents
            DateTime since = HistoryEntry.ParseDate(Settings.AutoDownloadOfficeSince);
            // The cutoff comes from the AutoDownloadOfficeSince setting; if it parses to
            // DateTime.MinValue it becomes now, and one day is then subtracted, so with no setting
            // only documents created in the last 24 hours are fetched.
            if (since == DateTime.MinValue) since = DateTime.Now;
            since = since.AddDays(-1);   // marge d'un jour

            List<ClinicDemandeDto> items;
            // A listing failure ends the whole pass with res.Error set, and nothing is downloaded.
            try { using (var api = new RelayClient(Service)) items = await api.ClinicView().ConfigureAwait(false); }
            catch (Exception ex)
            {
                CheckDisconnected(ex);
                res.Error = ex.Message;
                return res;
            }

            HashSet<string> mine;
            // Refs sent from this workstation and refs already recorded in the others file are
            // both snapshotted once, before the loop.
            lock (_histLock) mine = new HashSet<string>(_history.Select(h => h.Tx ?? ""));
            HashSet<string> known;
            lock (_othersLock) known = new HashSet<string>(LoadOthers().Select(o => o.Ref ?? ""));

            foreach (var it in items)
            {
                if (string.IsNullOrEmpty(it.Ref) || mine.Contains(it.Ref)) continue;   // c'est le nôtre
                if (!IsOfficeOrigin(it.Origine)) continue;                             // seul Word / Outlook est en cause

                var od = new OtherDemande
                {
                    Ref = it.Ref, Ordinal = it.Ordinal, RelayStatus = it.Statut,
                    Device = string.IsNullOrWhiteSpace(it.Poste) ? "un autre poste" : it.Poste.Trim(),
                    Origin = it.Origine, Title = string.IsNullOrWhiteSpace(it.Nom) ? null : it.Nom.Trim(),
                    Done = it.Termine, PdfAvailable = it.PdfDisponible,
                    Created = Iso(it.Cree), Received = Iso(it.RecuLe), Auto = true
                };
                // NewestPending tracks the most recent Word or Outlook request from another
                // workstation whose Status is "SENT", not done, and created within the last 24
                // hours, whether or not it was already downloaded.
                if (od.Status == "SENT" && !od.Done && od.Created > DateTime.Now.AddHours(-24) && od.Created > res.NewestPending)
                    res.NewestPending = od.Created;

                // déjà rapatrié (téléchargement automatique ou choisi à la main) : on n'y revient pas
                if (known.Contains(it.Ref)) continue;
                // Only signed documents whose PDF is still on the server are fetched; documents
                // with no creation date skip the age filter below.
                if (od.Status != "SIGNED" || !od.PdfAvailable) continue;
                if (od.Created != DateTime.MinValue && od.Created < since) continue;   // trop ancien

                try
                {
                    // DownloadOther rethrows a removed PDF as a new ApiException with the same
                    // code and HTTP status, so the filtered catch below still matches it.
                    await DownloadOther(od).ConfigureAwait(false);
                    res.Downloaded.Add(od);
                    Log.Write($"Document Word/Outlook téléchargé automatiquement ref={od.Ref} poste=\"{od.Device}\" origine={od.Origin}");
                }
                catch (ApiException gone) when (gone.Code == "PDF_SUPPRIME" || gone.HttpStatus == 404 || gone.HttpStatus == 410)
                {
                    // déjà supprimé chez Privilin : on le note pour ne pas réinterroger le serveur à chaque vérification.
                    lock (_othersLock)
                    {
                        // Stores a record with a null Path and Auto false so the ref is in the
                        // known set on later passes and is not requested again; save errors are
                        // ignored.
                        var cur = LoadOthers();
                        cur.RemoveAll(o => o.Ref == od.Ref);
                        cur.Add(new OtherDownload { Ref = od.Ref, Path = null, At = HistoryEntry.Now() });
                        try { Json.Save(OtherFile, cur); } catch { }
                    }
                }
                catch (Exception e)
                {
                    // Any other failure is only logged and no record is written, so the document
                    // is tried again on the next pass.
                    Log.Write($"Téléchargement automatique Word/Outlook impossible ref={od.Ref} : {e.Message.Replace("\n", " ")}");
                }
            }
            return res;
        }

        /// <summary>
        /// JSON file in the data directory listing refs fetched from other workstations.
        /// </summary>
        private static string OtherFile => Path.Combine(Paths.DataDir, "autres-postes.json");

        /// <summary>
        /// Reads the file on each call and drops records whose At is older than 12 months; the
        /// pruning reaches disk only when a caller saves the list, and callers hold _othersLock.
        /// </summary>
        private List<OtherDownload> LoadOthers()
        {
            var done = Json.Load<List<OtherDownload>>(OtherFile) ?? new List<OtherDownload>();
            DateTime limit = DateTime.Now.AddMonths(-12);
            done.RemoveAll(o => HistoryEntry.ParseDate(o.At) < limit);
            return done;
        }

        /// <summary>
        /// Parses with the invariant culture, keeping the offset kind: UTC values such as one
        /// ending in Z become local time, others are kept as parsed, and null or unparsable input
        /// yields DateTime.MinValue.
        /// </summary>
        private static DateTime Iso(string s)
        {
            DateTime d;
            if (!DateTime.TryParse(s ?? "", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out d)) return DateTime.MinValue;
            return d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;
        }

        /// <summary>
        /// Storage counterpart of Iso: DateTime.MinValue becomes null, which EmitDefaultValue then
        /// omits; any other value is written without an offset.
        /// </summary>
        private static string IsoOut(DateTime d) =>
            d == DateTime.MinValue ? null : d.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Demandes envoyées depuis un autre poste de la clinique.</summary>
        public async Task<List<OtherDemande>> OtherDevicesDemandes()
        {
            // Snapshots this workstation's refs and the download records before calling the
            // server, each under its own lock.
            HashSet<string> mine;
            lock (_histLock) mine = new HashSet<string>(_history.Select(h => h.Tx ?? ""));
            List<OtherDownload> done;
            lock (_othersLock) done = LoadOthers();

            List<ClinicDemandeDto> items;
            try
            {
                // Errors reach the caller after the disconnection check.
                using (var api = new RelayClient(Service)) items = await api.ClinicView().ConfigureAwait(false);
            }
            catch (Exception e) { CheckDisconnected(e); throw; }

            // Excludes requests without a ref or sent from this workstation; unlike
            // OfficeAutoDownload, every origin is included. LocalPath is the recorded path only if
            // the file still exists, and Auto is true when any record for the ref was an automatic
            // download.
            return items.Where(d => !string.IsNullOrEmpty(d.Ref) && !mine.Contains(d.Ref))
                .Select(d => new OtherDemande
                {
                    Ref = d.Ref, Ordinal = d.Ordinal, RelayStatus = d.Statut,
                    Device = string.IsNullOrWhiteSpace(d.Poste) ? "un autre poste" : d.Poste.Trim(),
                    Origin = d.Origine,
                    Title = string.IsNullOrWhiteSpace(d.Nom) ? null : d.Nom.Trim(),
                    Done = d.Termine, PdfAvailable = d.PdfDisponible,
                    Created = Iso(d.Cree), Received = Iso(d.RecuLe),
                    LocalPath = done.Where(o => o.Ref == d.Ref && o.Path != null && File.Exists(o.Path))
                                    .Select(o => o.Path).FirstOrDefault(),
                    Auto = done.Any(o => o.Ref == d.Ref && o.Auto)
                }).ToList();
        }

        /// <summary>Télécharge le PDF signé d'un document d'un autre poste vers le dossier de réception.</summary>
        public async Task<string> DownloadOther(OtherDemande d)
        {
            byte[] bytes;
            using (var api = new RelayClient(Service))
            {
                // A removed PDF is rethrown with an explanatory message but the same status and
                // code; any other error goes through the disconnection check and propagates, and
                // nothing is written on failure.
                try { bytes = await api.DownloadSigned(d.Ref).ConfigureAwait(false); }
                catch (ApiException gone) when (gone.Code == "PDF_SUPPRIME" || gone.HttpStatus == 404 || gone.HttpStatus == 410)
                {
                    // un autre poste a déjà récupéré le PDF et la clinique a choisi la suppression après téléchargement
                    throw new ApiException(
                        "Ce document n'est plus disponible chez Privilin : le poste « " + d.Device + " » l'a déjà récupéré " +
                        "et la clinique a choisi de supprimer les documents après téléchargement.\n" +
                        "Le PDF signé se trouve dans le dossier de réception de ce poste.",
                        gone.HttpStatus, false, gone.Code);
                }
                catch (Exception e) { CheckDisconnected(e); throw; }
            }

            // Always writes to the settings reception folder, never to a per-entry target folder.
            Directory.CreateDirectory(Settings.ReceptionFolder);
            // Time used by the fallback name: received date, else created date, else now.
            DateTime when = d.Received != DateTime.MinValue ? d.Received
                : d.Created != DateTime.MinValue ? d.Created : DateTime.Now;
            // A titled document is named "<title> - signé.pdf"; an untitled one gets a name built
            // from the device and the time written as hours, a literal h, then minutes.
            string name = d.Title != null
                ? Paths.SafeFileName(d.Title) + " - signé.pdf"
                : Paths.SafeFileName($"Privilin - {d.Device} - {when:yyyy-MM-dd HH'h'mm}") + ".pdf";
            string path = Paths.UniquePath(Settings.ReceptionFolder, name);
            File.WriteAllBytes(path, bytes);

            // Replaces any earlier record for this ref, then saves; a save failure is only logged,
            // and the written PDF stays on disk.
            lock (_othersLock)
            {
                var done = LoadOthers();
                done.RemoveAll(o => o.Ref == d.Ref);
                // Auto is copied from the request object, so the record keeps whatever flag the
                // caller set; OfficeAutoDownload sets it to true.
                done.Add(new OtherDownload { Ref = d.Ref, Path = path, At = HistoryEntry.Now(), Auto = d.Auto,
                    Title = d.Title, Device = d.Device, Origin = d.Origin, Ordinal = d.Ordinal,
                    Created = IsoOut(d.Created), Received = IsoOut(d.Received) });
                try { Json.Save(OtherFile, done); } catch (Exception e) { Log.Write("autres-postes.json : " + e.Message); }
            }

            Log.Write($"PDF d'un autre poste téléchargé ref={d.Ref} poste=\"{d.Device}\"");
            // The path is also stored on the passed object so the caller's view reflects the
            // download.
            d.LocalPath = path;
            return path;
        }

        /// <summary>
        /// Acknowledges without asking for deletion; failures are logged and never thrown.
        /// </summary>
        private static async Task AckQuiet(RelayClient api, string tx)
        {
            try { await api.Acknowledge(tx, false).ConfigureAwait(false); }
            catch (Exception e) { Log.Write($"Accusé non transmis tx={tx} : {e.Message.Replace("\n", " ")}"); }
        }

        /// <summary>
        /// Returns (error, info): on success error is null and info names the clinic and
        /// workstation, falling back to the connection values when the server omits them; on
        /// failure info is null.
        /// </summary>
        public async Task<Tuple<string, string>> TestConnection()
        {
            using (var api = new RelayClient(Service))
            {
                try
                {
                    var me = await api.Me().ConfigureAwait(false);
                    string info = $"{me?.Clinique ?? Service.Clinic}, poste « {me?.Poste ?? Service.Device} »";
                    return Tuple.Create<string, string>(null, info);
                }
                catch (Exception e) { CheckDisconnected(e); return Tuple.Create(e.Message, (string)null); }
            }
        }

        /// <summary>
        /// Returns null on success or the error message; the entry is closed locally only after the
        /// server accepts the cancellation, and this path does not take _gate.
        /// </summary>
        public async Task<string> Cancel(HistoryEntry e)
        {
            using (var api = new RelayClient(Service))
            {
                try { await api.Cancel(e.Tx).ConfigureAwait(false); }
                catch (Exception ex) { CheckDisconnected(ex); return ex.Message; }
                // Closed before acknowledging, so an acknowledgement failure cannot undo the local
                // cancellation.
                Close(e, "CANCELLED", "Annulée depuis ce poste");
                await AckQuiet(api, e.Tx);
                Log.Write($"ANNULATION tx={e.Tx}");
                return null;
            }
        }

        /// <summary>Relance le vétérinaire pour cette demande encore attendue.
        /// Renvoie null si la relance est partie, sinon le message à afficher.</summary>
        public async Task<string> Remind(HistoryEntry e)
        {
            using (var api = new RelayClient(Service))
            {
                try
                {
                    // A false result is turned into a message for the caller, separate from the
                    // exception path below.
                    bool ok = await api.Remind(e.Tx).ConfigureAwait(false);
                    Log.Write($"RELANCE tx={e.Tx} ok={ok}");
                    return ok ? null : "Privilin n'a pas pu relancer le vétérinaire.";
                }
                catch (Exception ex) { CheckDisconnected(ex); return ex.Message; }
            }
        }

        /// <summary>
        /// Maps the display source to the server slug; any unlisted source, including null, becomes
        /// "windows".
        /// </summary>
        static string SourceSlug(string source)
        {
            switch (source)
            {
                case "Word": return "word";
                case "Imprimante": return "imprimante";
                default: return "windows";
            }
        }

        /// <summary>
        /// Record saved in the others file: Order fixes member order, and optional members are
        /// omitted when false or null; a null Path marks a PDF found already gone from the server.
        /// </summary>
        [DataContract]
        public class OtherDownload
        {
            [DataMember(Order = 1)]
            public string Ref { get; set; }

            [DataMember(Order = 2)]
            public string Path { get; set; }

            [DataMember(Order = 3)]
            public string At { get; set; }

            [DataMember(Order = 4, EmitDefaultValue = false)]
            public bool Auto { get; set; }

            [DataMember(Order = 5, EmitDefaultValue = false)]
            public string Title { get; set; }

            [DataMember(Order = 6, EmitDefaultValue = false)]
            public string Device { get; set; }

            [DataMember(Order = 7, EmitDefaultValue = false)]
            public string Origin { get; set; }

            [DataMember(Order = 8, EmitDefaultValue = false)]
            public string Ordinal { get; set; }

            [DataMember(Order = 9, EmitDefaultValue = false)]
            public string Created { get; set; }

            [DataMember(Order = 10, EmitDefaultValue = false)]
            public string Received { get; set; }
        }

        /// <summary>
        /// Result of OfficeAutoDownload: Error is set only when listing failed, Downloaded holds
        /// the documents fetched in this pass, and NewestPending stays DateTime.MinValue when no
        /// recent pending request was seen.
        /// </summary>
        public class OfficeCheck
        {
            public string Error;
            public List<OtherDemande> Downloaded = new List<OtherDemande>();
            public DateTime NewestPending = DateTime.MinValue;
        }
    }
}
