using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PriviLin.Core
{
    [DataContract]
    public class AppSettings
    {
        [DataMember(Order = 1)] public string ClinicName { get; set; }
        [DataMember(Order = 2)] public string ReceptionFolder { get; set; }
        [DataMember(Order = 3)] public List<Vet> Vets { get; set; }
        [DataMember(Order = 4)] public int DefaultVet { get; set; }
        [DataMember(Order = 5)] public bool Notify { get; set; }
        [DataMember(Order = 6)] public bool NotifySet { get; set; }
        [DataMember(Order = 7)] public bool DeleteAfterDownload { get; set; }
        [DataMember(Order = 8)] public bool? WordMenu { get; set; }             // null = jamais posé
        [DataMember(Order = 9)] public bool ShowOtherDevices { get; set; }      // cacher par défaut
        [DataMember(Order = 10)] public string DefaultVetOrdinal { get; set; }  // le choix habituel, par son numéro
        [DataMember(Order = 11)] public bool DefaultVetMigrated { get; set; }   // le choix par position a été repris une fois
        [DataMember(Order = 12)] public string VetsVersion { get; set; }         // version que le relais a dite pour la liste
        [DataMember(Order = 13)] public bool VetsShared { get; set; }           // une liste du relais a remplacé la locale un jour
        [DataMember(Order = 14)] public bool? AutoDownloadOffice { get; set; }  // bascule affichée ; pas reçue du relais
        [DataMember(Order = 15)] public string AutoDownloadOfficeSince { get; set; }

        // On mesure nous-mêmes depuis quand la bascule est active : la date
        // est posée au moment où l'on active.
        public void SetAutoDownloadOffice(bool? on)
        {
            // The start time is stamped only on a change to on; setting on again keeps the first
            // stamp, and switching off leaves the old stamp in place.
            if (on == true && AutoDownloadOffice != true) AutoDownloadOfficeSince = HistoryEntry.Now();
            AutoDownloadOffice = on;
        }

        /// <summary>
        /// Brings settings read from disk to a usable state: list never null, a reception folder,
        /// an in-range index, and notifications on by default the first time.
        /// </summary>
        public void Normalize()
        {
            if (Vets == null) Vets = new List<Vet>();
            if (string.IsNullOrWhiteSpace(ReceptionFolder)) ReceptionFolder = Paths.DefaultReceptionFolder;
            // Clamp first, so that the index read below is valid; with an empty list it becomes 0
            // and is not read.
            if (DefaultVet < 0 || DefaultVet >= Vets.Count) DefaultVet = 0;
            // Le choix par position bougeait avec l'ordre de la liste : on le
            // reprend une fois, par le numéro.
            if (!DefaultVetMigrated)
            {
                // Runs once per settings file: the old position-based choice is turned into the
                // vet's ordinal, and the flag keeps later loads from overwriting the ordinal.
                DefaultVetOrdinal = Vets.Count > 0 ? Vets[DefaultVet].Ordinal : null;
                DefaultVetMigrated = true;
            }
            FixDefault();
            // NotifySet tells "never chosen" apart from a deliberate false, so a user who turned
            // notifications off is not switched back on.
            if (!NotifySet) { Notify = true; NotifySet = true; }
        }

        public Vet DefaultVetOrNull
        {
            // Null when no vet has the stored ordinal, including when the ordinal is null and
            // every vet has one.
            get { return Vets == null ? null : Vets.Find(v => v.Ordinal == DefaultVetOrdinal); }
        }

        // Le choix habituel suit son vétérinaire, pas sa position.
        public void FixDefault()
        {
            if (Vets == null) return;
            // An ordinal whose vet left the list is dropped rather than kept dangling.
            if (DefaultVetOrdinal != null && !Vets.Exists(v => v.Ordinal == DefaultVetOrdinal)) DefaultVetOrdinal = null;
            int i = Vets.FindIndex(v => v.Ordinal == DefaultVetOrdinal);
            // The index is recomputed from the ordinal; with no match it falls back to 0, even on
            // an empty list.
            DefaultVet = i < 0 ? 0 : i;
        }
    }

    /// <summary>
    /// Connexion au relais d'envoi, écrite par l'assistant d'activation.
    /// Separee de reglages.json : elle ne doit pas etre perdue en reecrivant
    /// les reglages.
    /// </summary>
    [DataContract]
    public class Connection
    {
        [DataMember(Order = 1)] public string Env { get; set; }          // "DEV" ou "PROD"
        [DataMember(Order = 2)] public string RelayUrl { get; set; }
        [DataMember(Order = 3)] public string DeviceKey { get; set; }
        [DataMember(Order = 4)] public string Clinic { get; set; }        // pour l'affichage
        [DataMember(Order = 5)] public string Device { get; set; }
        [DataMember(Order = 6)] public string ActivatedAt { get; set; }

        /// <summary>
        /// Anything but "DEV" in any case, including null or an empty value, counts as production.
        /// </summary>
        public bool IsProd { get { return !string.Equals(Env, "DEV", StringComparison.OrdinalIgnoreCase); } }

        // Affiche dans la fenetre : un appareil de test montrait le meme texte
        // que la production.
        public string EnvLabel { get { return IsProd ? "Production" : "Test (préproduction)"; } }
    }

    /// <summary>Statuts d'une demande de signature.</summary>
    public static class Status
    {
        public const string Sent = "SENT";
        public const string Signed = "SIGNED";
        public const string Refused = "REFUSED";     // refusé par un signataire
        public const string Expired = "EXPIRED";
        public const string Failed = "FAILED";
        public const string Cancelled = "CANCELLED";

        public static string Label(string s)
        {
            switch (s)
            {
                case Sent: return "En attente";
                case Signed: return "Signé, reçu";
                case Refused: return "Refusé";
                case Expired: return "Expiré";
                case Failed: return "Échec d'envoi";
                case Cancelled: return "Annulé";
                // Unknown codes are shown as they are, and null as an empty label.
                default: return s ?? "";
            }
        }
    }
}
