/*
 * Describes the JSON exchanged with the relay as data contracts: each DataMember Name gives the
 * French key on the wire, while the C# property keeps its own name. Internal DTOs wrap lists or
 * nested objects, and public types such as MoiDto and AppareilDto add computed properties that
 * flatten or label what was read. ApiException carries what a failed call produced: an HTTP
 * status, a network flag and the relay's error code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PriviLin.Core
{
    /// <summary>Une erreur du relais, telle que le client la montre.</summary>
    public class ApiException : Exception
    {
        public int HttpStatus { get; private set; }   // 0 quand on n'a même pas pu joindre le relais
        public bool Network { get; private set; }
        public string Code { get; private set; }

        /// <summary>
        /// Every argument but the message has a default, so a bare message gives HttpStatus 0,
        /// Network false and a null Code. Disconnected then reads false, because it looks only at
        /// status 401 or 403.
        /// </summary>
        public ApiException(string message, int status = 0, bool network = false, string code = null)
            : base(message)
        {
            HttpStatus = status;
            Network = network;
            Code = code;
        }

        // Le secret de l'appareil n'est plus valable.
        public bool Disconnected { get { return HttpStatus == 401 || HttpStatus == 403; } }
    }

    /// <summary>
    /// Une erreur du relais, avec son code et les éléments qu'elle concerne.
    /// </summary>
    [DataContract]
    internal class ErreurDto
    {
        /// <summary>
        /// Maps the relay's error body: "erreur" holds the message, "code" a short code and
        /// "elements" the items concerned. A member missing from the JSON is left null.
        /// </summary>
        [DataMember(Name = "erreur")] public string Erreur { get; set; }
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "elements")] public string[] Elements { get; set; }
    }

    [DataContract]
    public class VetDto
    {
        /// <summary>
        /// EmitDefaultValue false drops a null first or last name from written JSON, while ordinal
        /// and email are always written, as null when unset.
        /// </summary>
        [DataMember(Name = "prenom", EmitDefaultValue = false)] public string Prenom { get; set; }
        [DataMember(Name = "nom", EmitDefaultValue = false)] public string Nom { get; set; }
        [DataMember(Name = "ordinal")] public string Ordinal { get; set; }
        [DataMember(Name = "email")] public string Email { get; set; }
    }

    [DataContract]
    internal class VetListDto
    {
        /// <summary>
        /// Wraps the object whose "veterinaires" key holds the list.
        /// </summary>
        [DataMember(Name = "veterinaires")] public List<VetDto> Veterinaires { get; set; }
    }

    public class VetSync
    {
        /// <summary>
        /// Not a data contract: it is filled in code rather than read straight from JSON.
        /// </summary>
        public bool Unchanged;                 // le relais confirme : rien n'a changé
        public List<Vet> Vets;                 // la liste complète si elle a changé
        public string Version;
    }

    [DataContract]
    internal class NomDto { [DataMember(Name = "nom")] public string Nom { get; set; } }

    [DataContract]
    internal class ActivationDto
    {
        /// <summary>
        /// The clinic name arrives nested, as an object with its own "nom" key, which is why it
        /// goes through NomDto.
        /// </summary>
        [DataMember(Name = "cle")] public string Cle { get; set; }
        [DataMember(Name = "clinique")] public NomDto Clinique { get; set; }
    }

    [DataContract]
    internal class CliniqueMoiDto
    {
        [DataMember(Name = "nom")] public string Nom { get; set; }
        [DataMember(Name = "code")] public string Code { get; set; }
    }

    /// <summary>
    /// Ce que le relais dit de cet appareil et de sa clinique.
    /// </summary>
    [DataContract]
    public class MoiDto
    {
        /// <summary>
        /// The nested objects stay internal; callers read the flattened Clinique, Code and Poste
        /// properties, each null when its object is absent.
        /// </summary>
        [DataMember(Name = "clinique")] internal CliniqueMoiDto CliniqueDto { get; set; }
        [DataMember(Name = "poste")] internal NomDto PosteDto { get; set; }        // le relais disait poste
        [DataMember(Name = "appareil")] internal NomDto AppareilDto { get; set; }
        [DataMember(Name = "version")] public string Version { get; set; }
        public string Clinique { get { return CliniqueDto == null ? null : CliniqueDto.Nom; } }
        public string Code { get { return CliniqueDto == null ? null : CliniqueDto.Code; } }
        /// <summary>
        /// The device name comes from "appareil" first, and from "poste" only when "appareil" is
        /// absent or has a null nom; when both are present, "appareil" wins.
        /// </summary>
        public string Poste { get { return (AppareilDto == null ? null : AppareilDto.Nom) ?? (PosteDto == null ? null : PosteDto.Nom); } }
    }

    /// <summary>Un appareil de l'espace clinique, lu sur le relais.</summary>
    [DataContract]
    public class AppareilDto
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "nom")] public string Nom { get; set; }
        [DataMember(Name = "type")] public string Type { get; set; }   // vide sur les plus anciens
        [DataMember(Name = "active_le")] public string ActiveLe { get; set; }
        [DataMember(Name = "vu_le")] public string VuLe { get; set; }
        /// <summary>
        /// A missing "moi" reads as false.
        /// </summary>
        [DataMember(Name = "moi")] public bool Moi { get; set; }

        public string TypeLabel
        {
            get
            {
                // Matching ignores case, and null, empty or an unknown type gives "non précisé".
                // Here "word" is labelled "Word", whereas OtherDemande.OriginLabel shows the
                // origin "word" as "Office".
                switch ((Type ?? "").ToLowerInvariant())
                {
                    case "windows": return "Windows";
                    case "word": return "Word";
                    case "outlook": return "Outlook";
                    case "office": return "Office";
                    case "navigateur": return "Navigateur";
                    case "mac": return "Mac";
                    case "google": return "Google";
                    default: return "non précisé";
                }
            }
        }
    }

    [DataContract]
    internal class AppareilsDto { [DataMember(Name = "appareils")] public List<AppareilDto> Appareils { get; set; } }

    [DataContract]
    internal class MessageDto { [DataMember(Name = "message")] public string Message { get; set; } }

    [DataContract]
    internal class EnvoiDto
    {
        /// <summary>
        /// Holds a relay reference and status text as received, with no mapping to Status
        /// constants.
        /// </summary>
        [DataMember(Name = "ref")] public string Ref { get; set; }
        [DataMember(Name = "statut")] public string Statut { get; set; }
    }

    [DataContract]
    public class DemandeDto
    {
        [DataMember(Name = "ref")] public string Ref { get; set; }
        [DataMember(Name = "ordinal")] public string Ordinal { get; set; }
        [DataMember(Name = "statut")] public string Statut { get; set; }
        /// <summary>
        /// Absent booleans read as false, so a reply without "termine" counts as not finished, with
        /// no PDF.
        /// </summary>
        [DataMember(Name = "termine")] public bool Termine { get; set; }
        [DataMember(Name = "pdfDisponible")] public bool PdfDisponible { get; set; }
    }

    /// <summary>
    /// Une demande de la clinique, qu'elle ait été envoyée depuis cet appareil ou
    /// depuis un autre.
    /// </summary>
    [DataContract]
    public class ClinicDemandeDto
    {
        /// <summary>
        /// Carries the same first five keys as DemandeDto, plus origin, device, created and
        /// received times and a name; the times stay as text and are not parsed here.
        /// </summary>
        [DataMember(Name = "ref")] public string Ref { get; set; }
        [DataMember(Name = "ordinal")] public string Ordinal { get; set; }
        [DataMember(Name = "statut")] public string Statut { get; set; }
        [DataMember(Name = "termine")] public bool Termine { get; set; }
        [DataMember(Name = "pdfDisponible")] public bool PdfDisponible { get; set; }
        [DataMember(Name = "origine")] public string Origine { get; set; }
        [DataMember(Name = "poste")] public string Poste { get; set; }
        [DataMember(Name = "cree")] public string Cree { get; set; }
        [DataMember(Name = "recu_le")] public string RecuLe { get; set; }
        [DataMember(Name = "nom")] public string Nom { get; set; }
    }

    [DataContract]
    internal class ClinicListDto { [DataMember(Name = "demandes")] public List<ClinicDemandeDto> Demandes { get; set; } }

    [DataContract]
    internal class OkDto
    {
        /// <summary>
        /// Both flags default to false when the relay leaves them out.
        /// </summary>
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "supprime")] public bool Supprime { get; set; }
    }
}
