// Stand-in for the licence server that RallaTixClient posts to (POST <base>/licenses).
// It holds no signing key and grants nothing: every well-formed request is refused with the
// LicenseResult that fits its auth method, over HTTP 401 as the real service answers failures;
// a body without AuthData is answered 400. It listens on 127.0.0.1 only.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using RallaTix.Lib.Client;
using RallaTix.Lib.Client.Model;

namespace Stubs.LicenseServer
{
    public class LicenseServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string BaseUrl { get; }

        public LicenseServer(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}/api/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try { ctx = listener.EndGetContext(ar); listener.BeginGetContext(OnRequest, null); }
            catch (Exception) { return; }

            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var auth = ctx.Request.HttpMethod == "POST" && ctx.Request.Url.AbsolutePath.EndsWith("/licenses")
                ? JsonConvert.DeserializeObject<LicenseRequest>(body)?.AuthData : null;
            Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} {auth?.GetAuthEntity() ?? "(no auth data)"}");
            if (auth == null)
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }
            var status = auth.CredentialAuthMethod != null ? LicenseResult.InvalidEmailOrPassword
                       : auth.InvoiceIdAuthMethod != null ? LicenseResult.UnrecognizedInvoiceId
                       : auth.RedeemableCodeAuthMethod != null ? LicenseResult.UnrecognizedRedeemableCode
                       : LicenseResult.InternalError; // a Steam ticket cannot be checked without Steam
            byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new LicenseResponse(status)));
            ctx.Response.StatusCode = 401;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(answer, 0, answer.Length);
            ctx.Response.Close();
        }

        public void Dispose() => listener.Close();

        public static void Main(string[] args)
        {
            using (var server = new LicenseServer(args.Length > 0 ? int.Parse(args[0]) : 38290))
            {
                Console.WriteLine($"Licence server stand-in at {server.BaseUrl}; it refuses every request. Enter ends it.");
                Console.ReadLine();
            }
        }
    }
}
