// Stand-in for Privilin's relay, the server that PriviLin's RelayClient talks to (the relay
// itself can't be had). It does the relay's work in memory on 127.0.0.1: activation of devices
// with the clinic code, the signature requests and their PDFs, the clinic's shared vet list
// under versions, the devices of a clinic, and requests for a code. The vet's phone app is not
// rebuilt: POST /veto/<ref>/signer|refuser|expirer plays the vet, GET /veto lists what waits.
//
//   mono PriviLinRelay.exe [--port 8765] CODE "Nom de la clinique" [CODE2 "Nom 2" ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace PriviLin.Relay
{
    public class RelayServer : IDisposable
    {
        public const int MaxVets = 30;

        class Clinic
        {
            public string Code, Name;
            public List<Dictionary<string, object>> Vets = new List<Dictionary<string, object>>();
            public int VetsVersion = 1;
        }

        class Device
        {
            public string Id, Key, Name, Type, ActivatedAt, SeenAt;
            public Clinic Clinic;
            public bool Live = true;
        }

        class Request
        {
            public string Ref, Title, OutName, Origin, Status = "EN_ATTENTE", Created, Received;
            public Device Device;
            public Dictionary<string, object> Vet;
            public byte[] Pdf, Signed;
            public bool PdfDropped;
            public int Reminders;
        }

        readonly HttpListener _listener = new HttpListener();
        readonly object _gate = new object();
        readonly Dictionary<string, Clinic> _clinics = new Dictionary<string, Clinic>();
        readonly List<Device> _devices = new List<Device>();
        readonly List<Request> _requests = new List<Request>();
        readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        int _next;

        /// <summary>Requests for a code, as received.</summary>
        public readonly List<Dictionary<string, object>> CodeRequests = new List<Dictionary<string, object>>();
        public string Url { get; private set; }
        /// <summary>Raised as each call arrives, before it is served: lets another device act in between.</summary>
        public event Action<HttpListenerRequest> Receiving;

        /// <param name="clinics">code, name, code, name...</param>
        public RelayServer(int port, params string[] clinics)
        {
            for (int i = 0; i + 1 < clinics.Length; i += 2)
                _clinics[Normalize(clinics[i])] = new Clinic { Code = clinics[i], Name = clinics[i + 1] };
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "relay" }.Start();
        }

        public static void Main(string[] args)
        {
            int port = 8765;
            var list = args.ToList();
            int at = list.IndexOf("--port");
            if (at >= 0) { port = int.Parse(list[at + 1]); list.RemoveRange(at, 2); }
            if (list.Count < 2) { Console.Error.WriteLine("usage: PriviLinRelay.exe [--port N] CODE \"Nom de la clinique\" ..."); Environment.Exit(2); }
            var relay = new RelayServer(port, list.ToArray());
            Console.WriteLine("Relais Privilin (stand-in) : " + relay.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() { try { _listener.Close(); } catch { } }

        static string Normalize(string code) => Regex.Replace((code ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
        static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
            }
        }

        class Reply : Exception
        {
            public readonly int Status;
            public readonly object Body;
            public Reply(int status, object body) { Status = status; Body = body; }
        }

        static Reply Error(int status, string code, string message) =>
            new Reply(status, new Dictionary<string, object> { { "erreur", message }, { "code", code } });

        void Answer(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            try
            {
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                Receiving?.Invoke(ctx.Request);
                var input = body.Trim().Length == 0 ? new Dictionary<string, object>() : _json.Deserialize<Dictionary<string, object>>(body);
                object output;
                lock (_gate) output = Route(ctx.Request, input, res);
                if (output is byte[] pdf) { res.ContentType = "application/pdf"; Write(res, 200, pdf); }
                else if (output == null) Write(res, 304, new byte[0]);
                else Write(res, 200, output);
            }
            catch (Reply r) { Write(res, r.Status, r.Body); }
            catch (Exception e) { Write(res, 500, new Dictionary<string, object> { { "erreur", "Erreur du relais : " + e.Message }, { "code", "INTERNE" } }); }
        }

        void Write(HttpListenerResponse res, int status, object body)
        {
            try
            {
                res.StatusCode = status;
                byte[] bytes = body as byte[];
                if (bytes == null) { res.ContentType = "application/json; charset=utf-8"; bytes = Encoding.UTF8.GetBytes(_json.Serialize(body)); }
                if (status != 304) { res.ContentLength64 = bytes.Length; res.OutputStream.Write(bytes, 0, bytes.Length); }
                res.Close();
            }
            catch { }
        }

        object Route(HttpListenerRequest req, Dictionary<string, object> input, HttpListenerResponse res)
        {
            string[] p = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string m = req.HttpMethod, path = string.Join("/", p);
            if (m == "POST" && path == "activation") return Activate(input);
            if (m == "POST" && path == "demande-code")
            {
                CodeRequests.Add(input);
                return new { message = "Votre demande est transmise à Privilin. Le code établissement sera envoyé à " + Field(input, "email") + " après vérification." };
            }
            if (p[0] == "veto") return PlayVet(m, p);

            Device me = Caller(req);
            // The shape of the path, with the reference or the id in it replaced by *.
            string shape = p.Length == 1 || p[0] == "clinique" ? path : p[0] + "/*" + (p.Length > 2 ? "/" + p[2] : "");
            switch (m + " " + shape)
            {
                case "GET moi":
                    return new { clinique = new { nom = me.Clinic.Name, code = me.Clinic.Code }, appareil = new { nom = me.Name } };
                case "GET appareils":
                    return new { appareils = _devices.Where(d => d.Live && d.Clinic == me.Clinic).Select(d => new { id = d.Id, nom = d.Name, type = d.Type, active_le = d.ActivatedAt, vu_le = d.SeenAt, moi = d == me }).ToList() };
                case "DELETE appareils/*":
                    var gone = _devices.FirstOrDefault(d => d.Live && d.Clinic == me.Clinic && d.Id == p[1]) ?? throw Error(404, "APPAREIL_INCONNU", "Ce poste ne fait pas partie de la clinique.");
                    gone.Live = false;
                    return new { ok = true };
                case "POST demandes":
                    return Create(me, input);
                case "GET demandes":
                    return _requests.Where(r => r.Device == me).Select(r => new { @ref = r.Ref, ordinal = Field(r.Vet, "ordinal"), statut = r.Status, termine = r.Status != "EN_ATTENTE", pdfDisponible = Available(r) }).ToList();
                case "GET clinique/demandes":
                    return new { demandes = _requests.Where(r => r.Device.Clinic == me.Clinic).Select(r => new { @ref = r.Ref, ordinal = Field(r.Vet, "ordinal"), statut = r.Status, termine = r.Status != "EN_ATTENTE", pdfDisponible = Available(r), origine = r.Origin, poste = r.Device.Name, cree = r.Created, recu_le = r.Received, nom = r.Title }).ToList() };
                case "GET demandes/*/pdf":
                    var signed = Find(me, p[1]);
                    if (signed.PdfDropped) throw Error(410, "PDF_SUPPRIME", "Le PDF signé a été supprimé des serveurs Privilin après son téléchargement.");
                    return signed.Signed ?? throw Error(409, "NON_SIGNE", "Ce document n'est pas signé.");
                case "POST demandes/*/accuse":
                    var ack = Find(me, p[1]);
                    bool drop = Field(input, "supprimer") is bool b && b && ack.Signed != null;
                    if (drop) { ack.PdfDropped = true; ack.Pdf = ack.Signed = null; }
                    return new { ok = true, supprime = drop };
                case "POST demandes/*/annuler":
                    var cancel = Find(me, p[1]);
                    if (cancel.Status != "EN_ATTENTE") throw Error(409, "DEJA_TERMINEE", "Cette demande est déjà terminée.");
                    cancel.Status = "CANCELLED";
                    return new { ok = true };
                case "POST demandes/*/relance":
                    var remind = Find(me, p[1]);
                    if (remind.Status == "EN_ATTENTE") remind.Reminders++;
                    return new { ok = remind.Status == "EN_ATTENTE" };
                case "GET veterinaires":
                    return Matches(req.Headers["If-None-Match"], me.Clinic) ? null : Vets(me.Clinic, res);
                case "POST veterinaires":
                case "DELETE veterinaires/*":
                    if (!Matches(req.Headers["If-Match"], me.Clinic))
                        throw Error(409, "CONFLIT", "La liste des vétérinaires a changé depuis un autre poste.");
                    string ordinal = m == "POST" ? Field(input, "ordinal") as string : p[1];
                    int at = me.Clinic.Vets.FindIndex(v => (v["ordinal"] as string) == ordinal);
                    if (m == "DELETE") { if (at >= 0) me.Clinic.Vets.RemoveAt(at); }
                    else if (at >= 0) me.Clinic.Vets[at] = input;
                    else if (me.Clinic.Vets.Count >= MaxVets) throw Error(400, "LIMITE", "La liste commune est limitée à " + MaxVets + " vétérinaires.");
                    else me.Clinic.Vets.Add(input);
                    me.Clinic.VetsVersion++;
                    return Vets(me.Clinic, res);
                case "PUT veterinaires":
                    var all = ((System.Collections.ArrayList)Field(input, "veterinaires")).Cast<Dictionary<string, object>>().ToList();
                    if (all.Count > MaxVets) throw Error(400, "LIMITE", "La liste commune est limitée à " + MaxVets + " vétérinaires.");
                    me.Clinic.Vets = all;
                    me.Clinic.VetsVersion++;
                    return new { ok = true };
            }
            throw Error(404, "INCONNU", "Adresse inconnue du relais : " + m + " /" + path);
        }

        object Activate(Dictionary<string, object> input)
        {
            string code = Normalize(Field(input, "code") as string);
            if (code.Length != 12) throw Error(400, "CODE_INVALIDE", "Le code établissement comporte 12 lettres ou chiffres.");
            if (!_clinics.TryGetValue(code, out var clinic)) throw Error(404, "CODE_INCONNU", "Ce code établissement n'est pas reconnu par Privilin.");
            var key = new StringBuilder("sv_" + (++_next) + "_");
            using (var rng = RandomNumberGenerator.Create())
            {
                var random = new byte[32];
                rng.GetBytes(random);
                foreach (byte b in random) key.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789"[b % 62]);
            }
            var device = new Device
            {
                Id = "ap" + _next, Key = key.ToString(), Clinic = clinic, ActivatedAt = Now(), SeenAt = Now(),
                Name = Field(input, "appareil") as string, Type = Field(input, "type") as string
            };
            _devices.Add(device);
            return new { cle = device.Key, clinique = new { nom = clinic.Name } };
        }

        Device Caller(HttpListenerRequest req)
        {
            string auth = req.Headers["Authorization"] ?? "";
            var me = _devices.FirstOrDefault(d => d.Live && "Bearer " + d.Key == auth)
                     ?? throw Error(401, "NON_CONNECTE", "Ce poste n'est plus connecté à la clinique.");
            me.SeenAt = Now();
            return me;
        }

        object Create(Device me, Dictionary<string, object> input)
        {
            byte[] pdf;
            try { pdf = Convert.FromBase64String(Field(input, "pdf") as string ?? ""); }
            catch (FormatException) { pdf = new byte[0]; }
            if (pdf.Length < 4 || Encoding.ASCII.GetString(pdf, 0, 4) != "%PDF")
                throw Error(400, "PDF_NON_CONFORME", "Document refusé (PDF_NON_CONFORME) : le fichier n'est pas un PDF lisible.");
            var r = new Request
            {
                Ref = "DEM-" + (++_next).ToString("D5"), Device = me, Pdf = pdf, Created = Now(),
                Title = Field(input, "titre") as string, OutName = Field(input, "fichier_signe") as string, Origin = Field(input, "origine") as string,
                Vet = Field(input, "veterinaire") as Dictionary<string, object>
            };
            _requests.Add(r);
            return new { @ref = r.Ref, statut = r.Status };
        }

        Request Find(Device me, string reference) =>
            _requests.FirstOrDefault(r => r.Ref == reference && r.Device.Clinic == me.Clinic)
            ?? throw Error(404, "DEMANDE_INCONNUE", "Demande inconnue : " + reference);

        static object Field(Dictionary<string, object> d, string key) => d != null && d.TryGetValue(key, out var v) ? v : null;

        static bool Available(Request r) => r.Signed != null && !r.PdfDropped;

        static bool Matches(string header, Clinic c) => header != null && header.Trim('"') == c.VetsVersion.ToString();

        static object Vets(Clinic c, HttpListenerResponse res)
        {
            res.Headers["ETag"] = "\"" + c.VetsVersion + "\"";
            return new { veterinaires = c.Vets };
        }

        /// <summary>The vet's phone: list what waits, sign, refuse or let expire.</summary>
        object PlayVet(string method, string[] p)
        {
            if (method == "GET" && p.Length == 1)
                return _requests.Where(r => r.Status == "EN_ATTENTE").Select(r => new { @ref = r.Ref, titre = r.Title, clinique = r.Device.Clinic.Name, poste = r.Device.Name, veterinaire = r.Vet, relances = r.Reminders }).ToList();
            var req = _requests.FirstOrDefault(r => p.Length == 3 && r.Ref == p[1]) ?? throw Error(404, "DEMANDE_INCONNUE", "Demande inconnue.");
            if (req.Status != "EN_ATTENTE") throw Error(409, "DEJA_TERMINEE", "Cette demande est déjà terminée.");
            switch (p[2])
            {
                case "signer":
                    req.Status = "COMPLETED";
                    req.Received = Now();
                    // The signed PDF is the stored one with an incremental note of the signature.
                    string note = "\n% Signé électroniquement par Dr " + Field(req.Vet, "prenom") + " " + Field(req.Vet, "nom") + " (n° " + Field(req.Vet, "ordinal") + ") le " + req.Received + "\n%%EOF\n";
                    req.Signed = req.Pdf.Concat(Encoding.UTF8.GetBytes(note)).ToArray();
                    break;
                case "refuser": req.Status = "REFUSED"; break;
                case "expirer": req.Status = "EXPIRED"; break;
                default: throw Error(404, "INCONNU", "Action inconnue : " + p[2]);
            }
            return new { @ref = req.Ref, statut = req.Status };
        }
    }
}
