/*
 * Holds two records of signature requests. OtherDemande is an in-memory view of a clinic document
 * read from the relay; its computed properties turn loose origin and status spellings into labels
 * and Status constants. HistoryEntry is a data contract whose timestamps are kept as text: Now
 * writes them and ParseDate reads them back with the same fixed pattern and invariant culture, so
 * the two must change together.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PriviLin.Core
{
    // Un document de la clinique qui ne figure pas dans l'historique local.
    public class OtherDemande
    {
        /// <summary>
        /// These are plain public fields with no data-contract attributes, so Created and Received
        /// stay DateTime.MinValue until they are set.
        /// </summary>
        public string Ref, Ordinal, RelayStatus, Device, Origin, LocalPath, Title;
        public bool Done, PdfAvailable, Auto;
        public DateTime Created, Received;

        // D'où le document est parti, à côté de son appareil.
        public string OriginLabel
        {
            get
            {
                // Null is read as empty and matching ignores case, so "Word" and "word" both give
                // "Office"; any origin not listed, including null, gives null rather than a label.
                switch ((Origin ?? "").ToLowerInvariant())
                {
                    case "word": return "Office";
                    case "outlook": return "Outlook";
                    case "navigateur": return "navigateur";
                    case "imprimante": return "imprimante";
                    case "google": return "Google";
                    default: return null;
                }
            }
        }

        public string Status
        {
            get
            {
                // Several relay spellings fold into one constant: "completed", "signed" and
                // "archived" all become Signed, and "canceled" joins "CANCELLED". Null, empty or
                // any unknown status falls back to Sent, so an unexpected value is labelled as
                // pending.
                switch ((RelayStatus ?? "").ToUpperInvariant())
                {
                    case "COMPLETED": case "SIGNED": case "ARCHIVED": return Core.Status.Signed;
                    case "REFUSED": return Core.Status.Refused;
                    case "EXPIRED": return Core.Status.Expired;
                    case "CANCELLED": case "CANCELED": return Core.Status.Cancelled;
                    case "FAILED": case "ECHEC": return Core.Status.Failed;
                    default: return Core.Status.Sent;
                }
            }
        }
        /// <summary>
        /// Signed gets the short "Signé" here instead of the "Signé, reçu" that Status.Label gives;
        /// every other status goes through Status.Label.
        /// </summary>
        public string StatusLabel { get { return Status == "SIGNED" ? "Signé" : Core.Status.Label(Status); } }
    }

    /// <summary>
    /// Une requête envoyée au relais : un PDF part signer, un autre revient signé.
    /// </summary>
    [DataContract]
    public class HistoryEntry
    {
        [DataMember(Order = 1)] public string Tx { get; set; }
        [DataMember(Order = 2)] public string DocRef { get; set; }          // la référence que l'agent suit
        [DataMember(Order = 3)] public string Title { get; set; }
        [DataMember(Order = 4)] public string Source { get; set; }
        [DataMember(Order = 5)] public string VetName { get; set; }
        [DataMember(Order = 6)] public string Ordinal { get; set; }
        [DataMember(Order = 7)] public string Email { get; set; }
        [DataMember(Order = 8)] public string SentAt { get; set; }          // horodatages en texte
        [DataMember(Order = 9)] public string Status { get; set; }
        [DataMember(Order = 10)] public string StatusAt { get; set; }
        [DataMember(Order = 11)] public string SignedPath { get; set; }
        [DataMember(Order = 12)] public string Detail { get; set; }
        [DataMember(Order = 13)] public string OutName { get; set; }
        [DataMember(Order = 14)] public string LastError { get; set; }
        [DataMember(Order = 15)] public string TargetFolder { get; set; }

        public DateTime SentAtDate { get { return ParseDate(SentAt); } }
        public DateTime StatusAtDate { get { return ParseDate(StatusAt); } }

        /// <summary>
        /// Gives local time to the second, with no zone or fraction, in the exact pattern ParseDate
        /// expects.
        /// </summary>
        public static string Now() { return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Only an exact match parses: null, empty, or a value with fractional seconds or a zone
        /// suffix returns DateTime.MinValue instead of throwing.
        /// </summary>
        public static DateTime ParseDate(string s)
        {
            DateTime d;
            return DateTime.TryParseExact(s ?? "", "yyyy-MM-ddTHH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)
                ? d : DateTime.MinValue;
        }
    }
}
