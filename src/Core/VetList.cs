using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PriviLin.Core
{
    public class VetSyncResult
    {
        public bool Changed;
        public string Error;
        /// <summary>Vétérinaires du poste absents de la liste de la clinique (migration v1.2).</summary>
        public List<Vet> LocalOnly = new List<Vet>();
    }

    /// <summary>
    /// Liste des vétérinaires (v1.2.0) : partagée entre les postes par la clinique (<see cref="Vet"/>,
    /// <see cref="AppSettings.VetsShared"/>).
    /// </summary>
    public static class VetList
    {
        /// <summary>Nombre maximal de vétérinaires dans la liste commune.</summary>
        public const int Max = 30;

        private static bool Same(Vet a, Vet b)
            => a.Ordinal == b.Ordinal && (a.FirstName ?? "") == (b.FirstName ?? "")
               && (a.LastName ?? "") == (b.LastName ?? "")
               && string.Equals(a.Email ?? "", b.Email ?? "", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>Recopie la liste reçue ; true = les réglages locaux sont à enregistrer.</summary>
        private static bool Apply(AppSettings s, VetSync r)
        {
            // Returns false and leaves the settings untouched when the reply is null, marked
            // unchanged, or has no list.
            if (r == null || r.Unchanged || r.Vets == null) return false;
            var before = s.Vets ?? new List<Vet>();
            // Compares item by item in order, so the same vets in a different order count as a
            // change. The index lookup is safe because the lengths are checked first.
            bool changed = before.Count != r.Vets.Count
                           || before.Where((v, i) => !Same(v, r.Vets[i])).Any()
                           || s.VetsVersion != r.Version;
            s.Vets = r.Vets;
            s.VetsVersion = r.Version;
            // Called after the list is replaced, because the default vet may no longer be in the
            // new list.
            s.FixDefault();
            return changed;
        }

        /// <summary>
        /// Demande la liste au relais. Migration v1.2 : la première fois qu'un poste voit une liste
        /// du relais, ses vétérinaires absents de cette liste sont signalés avant toute reprise.
        /// </summary>
        public static async Task<VetSyncResult> Sync(Connection c, AppSettings s)
        {
            var res = new VetSyncResult();
            try
            {
                using (var api = new RelayClient(c))
                {
                    // Sends no version until the post has joined the shared list, so the relay
                    // always returns the full list for the migration check.
                    var reply = await api.GetVets(s.VetsShared ? s.VetsVersion : null);
                    if (reply.Unchanged) return res;
                    if (!s.VetsShared)
                    {
                        // Migration : les vétérinaires présents seulement sur le poste partent en revue.
                        var remote = new HashSet<string>(reply.Vets.Select(v => v.Ordinal));
                        // Vets with no ordinal cannot be matched and are never put up for review.
                        res.LocalOnly = (s.Vets ?? new List<Vet>()).Where(v => !string.IsNullOrEmpty(v.Ordinal) && !remote.Contains(v.Ordinal)).ToList();
                        // VetsShared stays false here, so the review happens again on every sync
                        // until ResolveMigration is called.
                        if (res.LocalOnly.Count > 0) return res; // réponse attendue depuis l'écran de migration
                        s.VetsShared = true;
                        res.Changed = true;
                    }
                    res.Changed |= Apply(s, reply);
                    if (res.Changed) Log.Write("Liste commune des vétérinaires : " + s.Vets.Count + " (version " + (s.VetsVersion ?? "-") + ")");
                }
            }
            catch (System.Exception ex)
            {
                res.Error = ex.Message;
                Log.Write("Liste des vétérinaires non synchronisée : " + ex.Message.Replace("\n", " "));
            }
            return res;
        }

        /// <summary>Réponse à l'écran de migration des vétérinaires locaux.</summary>
        public static async Task<VetSyncResult> ResolveMigration(Connection c, AppSettings s, List<Vet> localOnly, bool share)
        {
            // Sharing pushes the local-only vets as upserts with no removals.
            if (share) return await ApplyChanges(c, s, localOnly, new List<string>());
            // Refus : la liste du relais remplace la liste locale.
            s.VetsShared = true;
            var r = await Sync(c, s);
            // Forced to true because VetsShared was switched on even if the list itself did not
            // change.
            r.Changed = true;
            return r;
        }

        /// <summary>Écart entre deux listes : numéros retirés, vétérinaires ajoutés ou modifiés.</summary>
        public static void Diff(List<Vet> before, List<Vet> after,
                                out List<Vet> upserts, out List<string> removals)
        {
            before = before ?? new List<Vet>();
            // Entries are matched only by Ordinal. A duplicate ordinal in "before" is reported as
            // removed only once, thanks to Distinct.
            var afterOrd = new HashSet<string>(after.Select(v => v.Ordinal));
            removals = before.Where(v => !afterOrd.Contains(v.Ordinal)).Select(v => v.Ordinal).Distinct().ToList();
            upserts = after.Where(v => { var old = before.Find(x => x.Ordinal == v.Ordinal); return old == null || !Same(old, v); }).ToList();
        }

        /// <summary>
        /// Applique les modifications à la liste commune. Contrôle de version
        /// optimiste ; sur un relais sans version, envoi de la liste entière.
        /// </summary>
        public static async Task<VetSyncResult> ApplyChanges(Connection c, AppSettings s,
                                                             List<Vet> upserts, List<string> removals)
        {
            var res = new VetSyncResult();
            // With nothing to send, this only marks the post as shared; Changed is true only if
            // that flag was just switched on.
            if (upserts.Count == 0 && removals.Count == 0) { res.Changed = !s.VetsShared; s.VetsShared = true; return res; }
            try
            {
                using (var api = new RelayClient(c))
                {
                    var cur = await api.GetVets(null);
                    // Plafond vérifié sur le poste avant le moindre envoi.
                    var projected = cur.Vets.Where(v => !removals.Contains(v.Ordinal)).ToList();
                    foreach (var u in upserts) { projected.RemoveAll(v => v.Ordinal == u.Ordinal); projected.Add(u); }
                    if (projected.Count > Max)
                        throw new ApiException("La liste commune de la clinique est limitée à " + Max + " vétérinaires (" + projected.Count + " demandés).", 0, false);
                    VetSync last;
                    // A reply with no version means an older relay, which only accepts the whole
                    // list in one upload.
                    if (cur.Version == null)
                    {
                        await api.LegacyPutVets(projected);
                        last = new VetSync { Vets = projected };
                    }
                    else
                    {
                        last = cur;
                        // Conflit de version : on relit et on rejoue la même suppression ou le même ajout.
                        foreach (var o in removals) last = await Retry(api, () => api.RemoveVet(o));
                        foreach (var u in upserts) last = await Retry(api, () => api.AddVet(u));
                    }
                    s.VetsShared = true;
                    Apply(s, last);
                    res.Changed = true;
                    Log.Write("Liste commune des vétérinaires modifiée : +" + upserts.Count + " / -" + removals.Count + " → " + s.Vets.Count);
                }
            }
            catch (System.Exception ex)
            {
                res.Error = ex.Message;
                Log.Write("Modification de la liste des vétérinaires impossible : " + ex.Message.Replace("\n", " "));
            }
            return res;
        }

        private static async Task<VetSync> Retry(RelayClient api, System.Func<Task<VetSync>> op)
        {
            // Retried only once and only on the two version-conflict codes; a second conflict, or
            // any other error, reaches ApplyChanges and is reported in Error.
            try { return await op(); }
            catch (ApiException ex) when (ex.Code == "CONFLIT" || ex.Code == "VERSION_PERIMEE")
            {
                await api.GetVets(null); // actualise la version, puis rejoue
                return await op();
            }
        }
    }
}
