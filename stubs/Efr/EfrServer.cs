/*
 * Stand-in for the EFR fiscal register service: the HTTP side. Listens on http://localhost:<port>/
 * with HttpListener, parses JSON bodies, routes to the in-memory Journal and writes UTF-8 replies.
 * Tests can run it in-process: using (var efr = new EfrServer(EfrServer.FreePort(), false)) { efr.Start(); ... }
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Efr
{
    public sealed class EfrServer : IDisposable
    {
        public const string Version = "1.0.0-standin";
        readonly HttpListener listener = new HttpListener();
        readonly Journal journal;
        readonly object sync = new object();
        Thread loop;
        bool closed;

        public int Port { get; }
        public bool RnTT { get; }
        public string BaseUrl => $"http://localhost:{Port}/";
        /// <summary>Receives one line per served request ("GET /state -> 200").</summary>
        public Action<string> Log { get; set; }

        public EfrServer(int port, bool rnTT = false)
        {
            Port = port;
            RnTT = rnTT;
            journal = new Journal(rnTT);
            listener.Prefixes.Add(BaseUrl);
        }

        /// <summary>A TCP port that is free on the loopback interface right now.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Start()
        {
            listener.Start();
            loop = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { return; } // listener stopped
                    ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
                }
            }) { IsBackground = true, Name = "EFR listener" };
            loop.Start();
        }

        public void Stop()
        {
            if (closed) return;
            closed = true;
            try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
            loop?.Join(2000);
        }

        public void Dispose() => Stop();

        /// <summary>The journal as the export writes it, one object per entry (SQ, RN, Kind, D, FN, Voided, Request, Response).</summary>
        public JObject[] Entries() { lock (sync) return journal.Entries.Select(e => e.ToJson()).ToArray(); }

        sealed class Reply
        {
            public int Status = 200;
            public string Type = "application/json; charset=utf-8";
            public byte[] Body;
        }

        sealed class BadRequest : Exception { public BadRequest(string m) : base(m) { } }

        static Reply Json(JToken body, int status = 200) =>
            new Reply { Status = status, Body = Encoding.UTF8.GetBytes(body.ToString(Formatting.None)) };

        static JObject Failure(string code, string message) => new JObject { ["Result"] = Journal.Fail(code, message) };

        void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                lock (sync) reply = Route(req.HttpMethod, req.Url.AbsolutePath.TrimEnd('/'), req.QueryString, body);
            }
            catch (JsonException e) { reply = Json(Failure("E_JSON", "Invalid JSON: " + e.Message), 400); }
            catch (BadRequest e) { reply = Json(Failure("E_REQUEST", e.Message), 400); }
            catch (Exception e) { reply = Json(Failure("E_INTERNAL", e.GetType().Name + ": " + e.Message), 500); }
            try
            {
                var res = ctx.Response;
                res.StatusCode = reply.Status;
                res.ContentType = reply.Type;
                res.ContentLength64 = reply.Body.Length;
                res.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                res.Close();
            }
            catch (Exception) { } // client went away
            Log?.Invoke($"{req.HttpMethod} {req.Url.PathAndQuery} -> {reply.Status}");
        }

        Reply Route(string method, string path, NameValueCollection query, string body)
        {
            switch (method + " " + path)
            {
                case "GET /state": return Json(journal.State());
                case "GET /cfg": return Json(journal.GetCfg(query["RN"]));
                case "POST /cfg": return Json(journal.PostCfg(query["RN"], Parse(body)));
                case "POST /register": return Json(journal.Register(Parse(body)) ?? throw new BadRequest("Transaction with ESR, or Audit, expected"));
                case "POST /register/void": return Json(journal.Void(Parse(body)));
                case "GET /render/text":
                    return new Reply { Type = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(Render.Text(journal)) };
                case "GET /control/export": return Export(query);
            }
            return Json(Failure("E_PATH", $"No such resource: {method} {path}"), 404);
        }

        static JObject Parse(string body)
        {
            using (var reader = new JsonTextReader(new StringReader(body ?? ""))
                   { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
            {
                var token = JToken.ReadFrom(reader);
                if (reader.Read()) throw new JsonReaderException("Unexpected text after the JSON value");
                return token as JObject ?? throw new JsonReaderException("A JSON object is expected");
            }
        }

        Reply Export(NameValueCollection query)
        {
            DateTime from = Day(query["from"], DateTime.MinValue), till = Day(query["till"], DateTime.MaxValue.Date);
            string rn = query["rn"];
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var e in journal.Entries.Where(e => e.D.Date >= from && e.D.Date <= till && (rn == null || e.RN == rn)))
                {
                    using (var w = new StreamWriter(zip.CreateEntry($"{e.SQ:D6}_{e.Kind}.json").Open(), new UTF8Encoding(false)))
                        w.Write(e.ToJson().ToString(Formatting.Indented));
                }
            }
            return new Reply { Type = "application/zip", Body = ms.ToArray() };
        }

        static DateTime Day(string s, DateTime fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            throw new BadRequest($"Date '{s}' is not yyyy-MM-dd");
        }
    }
}
