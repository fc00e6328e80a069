// Stand-in for the NORRARO web API (Settings.ServerBaseAddress) as 012's clients call it:
// Update/GetUpdaterFeed, Account/Register, Account/CheckIfEmailFree, Account/ForgotPassword,
// Premium/GetVridgeFreePromoInfo and the Publisher/* calls. It answers from the data it is given
// (update info per channel, taken e-mails, the running promo or none, each publisher's games by
// bearer token, version sets) with the status codes the clients map, hands out HMAC-signed storage
// grants (SAS) for version sets, and records every request in Received. It listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using NORRARO.Shared.Config;
using NORRARO.WebAPI.Contracts.DTO;
using NORRARO.WebAPI.Contracts.DTO.Requests;
using NORRARO.WebAPI.Contracts.DTO.Responses.Premium;
using NORRARO.WebAPI.Contracts.DTO.Responses.Publisher;
using NORRARO.WebAPI.Contracts.DTO.Responses.Updater;

namespace Stubs.WebApi
{
    public class WebApiServer : IDisposable
    {
        public class Request { public string Method, Path, Authorization, ApiVersion, Body; public NameValueCollection Query; }
        public class VersionSet { public int Id, GameId; public string Name; }

        private readonly HttpListener listener = new HttpListener();
        private readonly HMACSHA256 sasKey = new HMACSHA256(Guid.NewGuid().ToByteArray());
        private readonly HashSet<string> uploading = new HashSet<string>();

        public string BaseUrl { get; }
        public Dictionary<string, UpdateInfoDTO> Updates { get; } = new Dictionary<string, UpdateInfoDTO>();
        public HashSet<string> TakenEmails { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public FreePromoDTO Promo { get; set; }
        public Dictionary<string, List<PublisherGameHeaderDTO>> Publishers { get; } = new Dictionary<string, List<PublisherGameHeaderDTO>>();
        public List<VersionSet> VersionSets { get; } = new List<VersionSet>();
        [JsonIgnore] public List<Request> Received { get; } = new List<Request>();

        // port 0 takes a free one
        public WebApiServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try { ctx = listener.EndGetContext(ar); listener.BeginGetContext(OnRequest, null); }
            catch (Exception) { return; }

            var req = ctx.Request;
            var r = new Request
            {
                Method = req.HttpMethod, Path = req.Url.AbsolutePath.Trim('/'), Query = req.QueryString,
                Authorization = req.Headers["Authorization"], ApiVersion = req.Headers[Settings.HeaderAPIVersion],
                Body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd(),
            };
            (int status, object answer) result;
            lock (Received)
            {
                Received.Add(r);
                try { result = Answer(r); }
                catch (JsonException) { result = (400, null); }
            }
            Console.WriteLine($"{r.Method} {req.Url.PathAndQuery} -> {result.status}");
            ctx.Response.StatusCode = result.status;
            if (result.answer != null)
            {
                byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result.answer));
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(json, 0, json.Length);
            }
            ctx.Response.Close();
        }

        private static T Read<T>(Request r) => JsonConvert.DeserializeObject<T>(r.Body);

        private (int, object) Answer(Request r)
        {
            string[] seg = r.Path.Split('/');
            string route = r.Method + " " + string.Join("/", seg.Take(2));
            string arg = seg.ElementAtOrDefault(2);
            switch (route)
            {
                case "GET Update/GetUpdaterFeed":
                    return Updates.TryGetValue(r.Query["channel"] ?? "", out var info) ? (200, info) : (404, null);
                case "POST Account/Register":
                    var reg = Read<RegistrationDTO>(r);
                    if (string.IsNullOrEmpty(reg?.User?.Email) || string.IsNullOrEmpty(reg.Password)) return (400, null);
                    if (!TakenEmails.Add(reg.User.Email)) return (409, null);
                    reg.User.UserID = Guid.NewGuid().ToString();
                    return (201, reg.User);
                case "POST Account/CheckIfEmailFree":
                    string email = Read<EmailDTO>(r)?.Email;
                    return (email == null ? 400 : TakenEmails.Contains(email) ? 406 : 202, null);
                case "POST Account/ForgotPassword":
                    return (TakenEmails.Contains(Read<EmailDTO>(r)?.Email ?? "") ? 200 : 400, null);
                case "GET Premium/GetVridgeFreePromoInfo":
                    return Promo == null ? (204, null) : (200, Promo);
            }
            if (!route.Contains(" Publisher/")) return (404, null);
            if (r.Authorization == null || !r.Authorization.StartsWith("Bearer ")) return (401, null);
            // a signed-in user who publishes nothing is refused every publisher call
            if (!Publishers.TryGetValue(r.Authorization.Substring(7), out var mine)) return (403, null);
            int Access(int gameId) => mine.Any(g => g.Id == gameId) ? 200 : Publishers.Values.Any(l => l.Any(g => g.Id == gameId)) ? 403 : 404;

            switch (route)
            {
                case "GET Publisher/GetMyGames":
                    return (200, new PublisherGameHeaderListDTO(mine));
                case "POST Publisher/SecureWriteAccessForGameVersionSet":
                case "POST Publisher/SecureReadAccessForGameVersionSet":
                    var want = Read<WriteAccessForVersionSetDTO>(r);
                    if (string.IsNullOrEmpty(want?.VersionName)) return (400, null);
                    if (Access(want.GameId) != 200) return (Access(want.GameId), null);
                    bool write = route.Contains("Write");
                    var set = VersionSets.FirstOrDefault(s => s.GameId == want.GameId && s.Name == want.VersionName);
                    if (set == null && !write) return (404, null);
                    if (set == null) VersionSets.Add(set = new VersionSet { Id = VersionSets.Count + 1, GameId = want.GameId, Name = want.VersionName });
                    return (200, Sas(set, write ? "w" : "r"));
                case "GET Publisher/GetWriteAccessForGameVersionSetId":
                    var byId = VersionSets.FirstOrDefault(s => s.Id.ToString() == arg);
                    if (byId == null) return (404, null);
                    if (Access(byId.GameId) != 200) return (403, null);
                    return (200, new WriteAccessGrantForGameVersionSet { SAS = Sas(byId, "w"), Game = mine.First(g => g.Id == byId.GameId), VersionName = byId.Name, VersionId = byId.Id });
                case "GET Publisher/GetVersionSetsForGame":
                    int gameId = int.TryParse(arg, out int id) ? id : -1;
                    return Access(gameId) != 200 ? (Access(gameId), null) : (200, VersionSets.Where(s => s.GameId == gameId).Select(s => s.Name).ToList());
                case "POST Publisher/BeginUpload":
                case "POST Publisher/FinishUpload":
                    var manifest = Read<GameManifestDTO>(r);
                    if (string.IsNullOrEmpty(manifest?.Version)) return (400, null);
                    if (Access(manifest.GameId) != 200) return (Access(manifest.GameId), null);
                    if (!VersionSets.Any(s => s.GameId == manifest.GameId && s.Name == manifest.Version)) return (404, null);
                    string key = manifest.GameId + "/" + manifest.Version;
                    return (route.EndsWith("BeginUpload") ? uploading.Add(key) : uploading.Remove(key)) ? (200, null) : (409, null);
            }
            return (404, null);
        }

        private string Sas(VersionSet set, string permission)
        {
            string resource = $"games/{set.GameId}/{set.Name}";
            byte[] sig = sasKey.ComputeHash(Encoding.UTF8.GetBytes(resource + "\n" + permission));
            return $"sr={Uri.EscapeDataString(resource)}&sp={permission}&sig={Uri.EscapeDataString(Convert.ToBase64String(sig))}";
        }

        public void Dispose() => listener.Close();

        // WebApi.exe [port [data.json]]: data.json fills Updates, TakenEmails, Promo, Publishers, VersionSets.
        public static void Main(string[] args)
        {
            using (var server = new WebApiServer(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                if (args.Length > 1)
                    JsonConvert.PopulateObject(File.ReadAllText(args[1]), server);
                Console.WriteLine($"Web API stand-in at {server.BaseUrl}; NORRARO_API_URL={server.BaseUrl} points APIClient at it. Enter ends it.");
                Console.ReadLine();
            }
        }
    }
}
