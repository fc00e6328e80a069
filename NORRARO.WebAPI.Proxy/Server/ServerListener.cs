/*
 * Runs an HTTP listener on a background thread that accepts requests on the port from
 * Settings.ServerToClientListenPort for any host name. The constructor starts the thread at once,
 * and that thread creates the HttpListener and then handles requests one at a time in an endless
 * loop. Only a POST with a body to one fixed path is read as a JSON SignedMessage and extracted as
 * a ReverseAPICall, and every other request gets a 404. Stop aborts the thread and then stops the
 * listener.
 */
namespace NORRARO.WebAPI.Proxy.Server
{
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using System.Net;
    using System.Threading;
    using NORRARO.Shared.Config;
    using NORRARO.WebAPI.Contracts.DTO.Responses;
    using WebAPI.Contracts.DTO.RPC;

    [Obsolete]
    internal class ServerListener
    {
        private Thread serverThread;

        public int Port { get { return Settings.ServerToClientListenPort; } }
        public Action<string> Logger { get; set; }

        private HttpListener listener;

        public ServerListener(Action<string> logger)
        {
            Logger = logger;
            Initialize();
        }

        public void Stop()
        {
            serverThread.Abort();
            listener.Stop();
        }

        private void Listen()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + Port + "/");
            listener.Start();

            while (true)
            {
                try
                {
                    // GetContext blocks until a request arrives, and Process runs on this same
                    // thread, so requests are handled one after another.
                    var context = listener.GetContext();
                    Process(context);
                }
                catch (Exception ex)
                {
                    // Any exception from accepting or handling a request is logged, and the loop
                    // keeps listening.
                    LogMessage("Can't start server listener: " + ex);
                }
            }
        }

        private void Process(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/cyvovex" || !context.Request.HasEntityBody)
            {
                // A request that fails any of the three checks gets a 404 with an empty body, and
                // its body is never read.
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.OutputStream.Flush();
                context.Response.OutputStream.Close();
                return;
            }

            string str;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                str = reader.ReadToEnd();
            }

            var signedMsg = JsonConvert.DeserializeObject<SignedMessage>(str);
            var msg = signedMsg.Extract<ReverseAPICall>();

            context.Response.OutputStream.Close(); // This ends the request
        }

        private void Initialize()
        {
            // IsBackground lets the process exit without waiting for the endless listen loop.
            serverThread = new Thread(Listen) { IsBackground = true };
            serverThread.Start();
        }

        private void LogMessage(string msg)
        {
            try
            {
                // Logger may be null, and exceptions thrown by the logger itself go to the console
                // instead of escaping into the listen loop.
                Logger?.Invoke(msg);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
