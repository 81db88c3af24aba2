/*
 * Wraps the relay's HTTP API in one HttpClient. Its base address is the relay URL and, once the
 * device is activated, a bearer header carries the device key. The static Activate and RequestCode
 * build a short-lived client without that header, because the device has no key yet. Activate
 * turns the reply into the Connection that the public constructor later takes. Every request
 * passes through Send, which turns failures into ApiException, and most go through Call, which
 * deserializes the JSON body. GetVets, AddVet and RemoveVet share _vetsVersion: each stores the
 * version read from a reply and sends it back as If-Match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace PriviLin.Core
{
    /// <summary>
    /// Client du relais Privilin : activation du poste, envoi des PDF, suivi des demandes, liste
    /// commune des vétérinaires et postes de la clinique. Chaque échec devient une
    /// <see cref="ApiException"/>.
    /// </summary>
    public sealed class RelayClient : IDisposable
    {
        // L'adresse d'un relais se règle par la variable PRIVILIN_RELAIS (essais, relais local).
        public const string RelayVariable = "PRIVILIN_RELAIS";
        private const string ProdUrl = "https://relais.privilin.example/v1/";
        private const string DevUrl = "https://relais-test.privilin.example/v1/";

        /// <summary>
        /// One instance per RelayClient, disposed with it, so the callers shown wrap each
        /// RelayClient in a using block.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>La dernière version de la liste des vétérinaires que le relais a donnée.</summary>
        private string _vetsVersion;

        /// <summary>
        /// The key goes on the default headers once, so every request of this instance is
        /// authenticated.
        /// </summary>
        public RelayClient(Connection connection) : this(connection.RelayUrl)
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", connection.DeviceKey);
        }

        /// <summary>
        /// Sends no device key: only Activate and RequestCode use this constructor directly, and
        /// the public constructor adds the key after chaining here.
        /// </summary>
        private RelayClient(string relayUrl)
        {
            // Trimming and then adding exactly one slash lets relative paths such as demandes
            // resolve under the base path. Without the final slash, Uri resolution would replace
            // the last segment (v1) instead of appending. A 60-second timeout surfaces in Send as
            // TaskCanceledException and is reported as an unreachable relay.
            _http = new HttpClient { BaseAddress = new Uri(relayUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(60) };
        }

        public void Dispose() => _http.Dispose();

        /// <summary>"DEV" est le relais de test ; tout le reste, la production.</summary>
        private static string RelayUrl(string env)
        {
            string set = Environment.GetEnvironmentVariable(RelayVariable);
            // Any non-blank value of the variable wins over env; a blank or whitespace value is
            // ignored.
            if (!string.IsNullOrWhiteSpace(set)) return set.Trim();
            // The comparison ignores case, so "dev" also selects the test relay, and any other
            // value, null included, gives production.
            return string.Equals(env, "DEV", StringComparison.OrdinalIgnoreCase) ? DevUrl : ProdUrl;
        }

        // ---------- poste ----------

        public static async Task<Connection> Activate(string env, string code, string device)
        {
            // The resolved URL is stored in the Connection, and the public constructor reads it
            // from there. Later calls therefore go to the relay that activated the device rather
            // than one resolved again from the variable.
            string url = RelayUrl(env);
            using (var api = new RelayClient(url))
            {
                // An error status or an unreachable relay throws ApiException from Send, so no
                // Connection is built.
                var a = await api.Call<ActivationDto>(HttpMethod.Post, "activation",
                    "{\"code\":" + Json.Str(code) + ",\"appareil\":" + Json.Str(device) + ",\"type\":\"windows\"}").ConfigureAwait(false);
                // Clinic is null when the reply has no clinique object. Env keeps the value passed
                // in, not the URL it resolved to.
                return new Connection
                {
                    Env = env, RelayUrl = url, DeviceKey = a.Cle, Clinic = a.Clinique?.Nom, Device = device,
                    ActivatedAt = HistoryEntry.Now()
                };
            }
        }

        public static async Task<string> RequestCode(string env, string nom, string prenom, string ordinal, string clinique, string ville, string email)
        {
            using (var api = new RelayClient(RelayUrl(env)))
            {
                var m = await api.Call<MessageDto>(HttpMethod.Post, "demande-code",
                    "{\"nom\":" + Json.Str(nom) + ",\"prenom\":" + Json.Str(prenom) + ",\"ordinal\":" + Json.Str(ordinal) +
                    ",\"clinique\":" + Json.Str(clinique) + ",\"ville\":" + Json.Str(ville) + ",\"email\":" + Json.Str(email) + "}").ConfigureAwait(false);
                // Returns the relay's own text, so the wording shown to the user comes from the
                // relay.
                return m.Message;
            }
        }

        public Task<MoiDto> Me() => Call<MoiDto>(HttpMethod.Get, "moi");

        /// <summary>
        /// A reply without an appareils array gives an empty list rather than null.
        /// </summary>
        public async Task<List<AppareilDto>> Devices()
            => (await Call<AppareilsDto>(HttpMethod.Get, "appareils").ConfigureAwait(false)).Appareils ?? new List<AppareilDto>();

        /// <summary>
        /// Escaping keeps the id a single path segment even if it contains a slash.
        /// </summary>
        public Task DisconnectDevice(string id) => Call<OkDto>(HttpMethod.Delete, "appareils/" + Uri.EscapeDataString(id));

        // ---------- demandes de signature ----------

        public async Task<string> SendPdf(string file, string title, Vet vet, string outName, string source)
        {
            // The whole file is read and encoded in memory. The Base64 text is placed in the JSON
            // unescaped, which holds because Base64 uses no characters that JSON must escape.
            string pdf = Convert.ToBase64String(File.ReadAllBytes(file));
            var sent = await Call<EnvoiDto>(HttpMethod.Post, "demandes",
                "{\"titre\":" + Json.Str(title) + ",\"veterinaire\":" + Json.Serialize(ToDto(vet)) +
                ",\"fichier_signe\":" + Json.Str(outName) + ",\"origine\":" + Json.Str(source) + ",\"pdf\":\"" + pdf + "\"}").ConfigureAwait(false);
            // The returned reference is what Demande later places in the paths for download,
            // acknowledge, cancel and remind.
            return sent.Ref;
        }

        /// <summary>
        /// A null body gives an empty list.
        /// </summary>
        public async Task<List<DemandeDto>> Pending(bool live)
            => await Call<List<DemandeDto>>(HttpMethod.Get, "demandes" + (live ? "?live=1" : "")).ConfigureAwait(false) ?? new List<DemandeDto>();

        public async Task<List<ClinicDemandeDto>> ClinicView()
            => (await Call<ClinicListDto>(HttpMethod.Get, "clinique/demandes").ConfigureAwait(false)).Demandes ?? new List<ClinicDemandeDto>();

        public async Task<byte[]> DownloadSigned(string reference)
        {
            // Calls Send directly, not Call, because the body is PDF bytes rather than JSON. An
            // error status has already thrown ApiException in Send before any bytes are read.
            using (var resp = await Send(HttpMethod.Get, Demande(reference, "pdf")).ConfigureAwait(false))
                return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        /// <summary>True quand le relais a supprimé le PDF à la demande de la clinique.</summary>
        public async Task<bool> Acknowledge(string reference, bool delete)
            => (await Call<OkDto>(HttpMethod.Post, Demande(reference, "accuse"), "{\"supprimer\":" + (delete ? "true" : "false") + "}").ConfigureAwait(false)).Supprime;

        public Task Cancel(string reference) => Call<OkDto>(HttpMethod.Post, Demande(reference, "annuler"), "{}");

        public async Task<bool> Remind(string reference)
            => (await Call<OkDto>(HttpMethod.Post, Demande(reference, "relance"), "{}").ConfigureAwait(false)).Ok;

        /// <summary>
        /// Escaping keeps the reference one segment; for example, reference "A/B" with action
        /// "accuse" gives demandes/A%2FB/accuse. A null reference leaves the segment empty.
        /// </summary>
        private static string Demande(string reference, string action) => "demandes/" + Uri.EscapeDataString(reference ?? "") + "/" + action;

        // ---------- liste commune des vétérinaires ----------
        // La version circule dans l'en-tête ETag : If-None-Match pour ne relire qu'un changement,
        // If-Match pour qu'une modification faite sur une version périmée soit refusée.

        public async Task<VetSync> GetVets(string version = null)
        {
            // If-None-Match goes out only when a version is given. Without one, no version header
            // is sent and the reply is read as a full list.
            using (var resp = await Send(HttpMethod.Get, "veterinaires", null, version == null ? null : "If-None-Match", version).ConfigureAwait(false))
            {
                // Send lets 304 through as a success, which is what makes this branch reachable.
                if (resp.StatusCode == HttpStatusCode.NotModified)
                {
                    // The caller's version is taken as current, so a following AddVet or RemoveVet
                    // sends it in If-Match.
                    _vetsVersion = version;
                    // Vets stays null here; Unchanged tells the caller to keep the copy it already
                    // has.
                    return new VetSync { Unchanged = true, Version = version };
                }
                return await ReadVets(resp).ConfigureAwait(false);
            }
        }

        public async Task<VetSync> AddVet(Vet vet)
        {
            // If-Match carries the last version this instance saw. While _vetsVersion is null (no
            // list read yet, or a reply without ETag), Send adds no header at all.
            using (var resp = await Send(HttpMethod.Post, "veterinaires", Json.Serialize(ToDto(vet)), "If-Match", _vetsVersion).ConfigureAwait(false))
                return await ReadVets(resp).ConfigureAwait(false);
        }

        public async Task<VetSync> RemoveVet(string ordinal)
        {
            // Same versioning as AddVet; a null ordinal becomes an empty path segment.
            using (var resp = await Send(HttpMethod.Delete, "veterinaires/" + Uri.EscapeDataString(ordinal ?? ""), null, "If-Match", _vetsVersion).ConfigureAwait(false))
                return await ReadVets(resp).ConfigureAwait(false);
        }

        /// <summary>Relais sans version : la liste entière, en un envoi.</summary>
        public Task LegacyPutVets(List<Vet> vets)
            => Call<OkDto>(HttpMethod.Put, "veterinaires", Json.Serialize(new VetListDto { Veterinaires = vets.Select(ToDto).ToList() }));

        /// <summary>
        /// The ETag tag includes its quotes, e.g. "7" with quotes; trimming stores 7, and Send
        /// wraps it in quotes again for If-Match, so the same tag round-trips.
        /// </summary>
        private async Task<VetSync> ReadVets(HttpResponseMessage resp)
        {
            // Pas d'ETag : un relais plus ancien, sans version.
            _vetsVersion = resp.Headers.ETag?.Tag.Trim('"');
            // A reply without veterinaires gives an empty list, not null.
            var list = Json.Deserialize<VetListDto>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            // The inline mapping here is the reverse of ToDto, so a field added to one needs
            // adding to the other.
            return new VetSync
            {
                Vets = (list?.Veterinaires ?? new List<VetDto>())
                    .Select(v => new Vet { FirstName = v.Prenom, LastName = v.Nom, Ordinal = v.Ordinal, Email = v.Email }).ToList(),
                Version = _vetsVersion
            };
        }

        private static VetDto ToDto(Vet v) => new VetDto { Prenom = v.FirstName, Nom = v.LastName, Ordinal = v.Ordinal, Email = v.Email };

        // ---------- HTTP ----------

        private async Task<T> Call<T>(HttpMethod method, string path, string json = null) where T : class
        {
            // Only for JSON replies. The response is disposed once its body is read, and a null
            // result is left for the caller to handle.
            using (var resp = await Send(method, path, json).ConfigureAwait(false))
                return Json.Deserialize<T>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Envoie la requête ; une réponse en erreur devient une ApiException avec le statut HTTP
        /// et le code du relais, un relais injoignable une ApiException Network.
        /// </summary>
        private async Task<HttpResponseMessage> Send(HttpMethod method, string path, string json = null, string versionHeader = null, string version = null)
        {
            var req = new HttpRequestMessage(method, path);
            if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // Both values must be present. TryAddWithoutValidation adds the quoted entity tag
            // without the header parser checking its format.
            if (versionHeader != null && version != null) req.Headers.TryAddWithoutValidation(versionHeader, "\"" + version + "\"");
            HttpResponseMessage resp;
            // Connection failures and timeouts all become one network ApiException with status 0;
            // other exception types propagate unchanged.
            try { resp = await _http.SendAsync(req).ConfigureAwait(false); }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is WebException)
            {
                throw new ApiException("Le serveur Privilin est injoignable. Vérifiez la connexion Internet de ce poste.\n(" +
                    e.GetBaseException().Message + ")", 0, true);
            }
            // 304 is returned as a success for GetVets. A returned response belongs to the caller,
            // who disposes it.
            if (resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotModified) return resp;
            // Error responses never leave this method, so they are disposed here.
            using (resp)
            {
                ErreurDto err = null;
                // A body that fails to parse leaves err null, and the generic message with status
                // number and reason phrase is used instead, e.g. 502 (Bad Gateway).
                try { err = Json.Deserialize<ErreurDto>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false)); }
                catch { /* réponse qui n'est pas une erreur du relais */ }
                string message = err?.Erreur ?? "Le serveur Privilin a répondu " + (int)resp.StatusCode + " (" + resp.ReasonPhrase + ").";
                // Each element of the relay's list goes on its own bulleted line after the
                // message. ClinicPanel shows only the first line.
                if (err?.Elements != null && err.Elements.Length > 0)
                    message += "\n" + string.Join("\n", err.Elements.Select(e => "  • " + e));
                // The HTTP status and the relay's error code travel on the exception; the code is
                // null when the body was not a relay error.
                throw new ApiException(message, (int)resp.StatusCode, false, err?.Code);
            }
        }
    }
}
