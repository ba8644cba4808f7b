using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WarpSentinel.App;
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    // Api against an HTTP listener on 127.0.0.1 that answers one request with a given status and body.
    public class ApiTests
    {
        /// <summary>
        /// Answers exactly one request. Reading Request blocks until that request has been served.
        /// </summary>
        sealed class OneAnswer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly Task<KeyValuePair<string, object>> served;

            public OneAnswer(int status, string body)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                // A free port is found with a port-0 TcpListener and then released for
                // HttpListener.
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // Api.Base is static, so every later Api call in the test goes to this listener.
                Api.Base = "http://127.0.0.1:" + port;
                served = Task.Run(() =>
                {
                    HttpListenerContext c = listener.GetContext();
                    string text;
                    // The body is read before the response is sent, so the test sees what the
                    // client posted.
                    using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                    c.Response.StatusCode = status;
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                    // The key has the form "METHOD /path", and the value is the parsed JSON body.
                    return new KeyValuePair<string, object>(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath, Json.Parse(text));
                });
            }

            /// <summary>
            /// Call this only after the Api call; otherwise it waits for a request that never
            /// comes.
            /// </summary>
            public KeyValuePair<string, object> Request { get { return served.Result; } }

            public void Dispose() { listener.Close(); }
        }

        [Fact]
        public void StartGivesASessionWithTheCatalog()
        {
            using (var s = new OneAnswer(200, "{\"scanId\":\"S1\",\"player\":\"Gracz\",\"signatures\":{\"version\":\"v7\",\"modIds\":[{\"value\":\"wurst\",\"level\":\"cheat\"}]}}"))
            {
                ApiResult r = Api.Start("ABC234");
                ScanSession session = Api.SessionOf("ABC234", r);
                Assert.Equal("POST /api/scan/start", s.Request.Key);
                Assert.Equal("ABC234", Json.Str(s.Request.Value, "code"));
                // The client's own version goes in the start body.
                Assert.Equal("1.2.0", Json.Str(s.Request.Value, "version"));
                Assert.Equal("ABC234|S1|Gracz", session.Code + "|" + session.ScanId + "|" + session.Player);
                SignatureSet sig = SignatureSet.FromJson(session.Signatures);
                Assert.Equal("v7", sig.Version);
                Assert.Equal("cheat", sig.ModIds["wurst"].Level);
            }
        }

        [Theory]
        [InlineData(404, "{\"error\":\"Nie ma takiego kodu\"}", "Nie ma takiego kodu")]
        [InlineData(410, "{\"error\":\"Kod wygasł\"}", "Kod wygasł")]
        [InlineData(409, "{\"error\":\"Limit raportów\"}", "Limit raportów")]
        [InlineData(429, "{\"error\":\"Za dużo prób\"}", "Za dużo prób")]
        [InlineData(502, "<html>Bad Gateway</html>", "Błąd serwera (HTTP 502)")]
        public void RefusalsKeepTheirStatusAndText(int status, string body, string text)
        {
            using (new OneAnswer(status, body))
            {
                ApiResult r = Api.Start("ABC234");
                Assert.Equal(status, r.Status);
                Assert.Null(Api.SessionOf("ABC234", r));
                Assert.Equal(text, Api.ErrorText(r));
            }
        }

        [Fact]
        public void NoConnectionIsStatusZero()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // The port is released before the call, so nothing is listening and the connection
            // fails.
            Api.Base = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ApiResult r = Api.Queries(new ScanSession { Code = "ABC234", ScanId = "S1" });
            Assert.Equal(0, r.Status);
            Assert.Equal("Brak połączenia z SelviTia", Api.ErrorText(r));
        }

        [Fact]
        public void ReportAndSearchBodiesReachTheService()
        {
            var session = new ScanSession { Code = "ABC234", ScanId = "S1" };
            using (var s = new OneAnswer(200, "{}"))
            {
                Assert.Equal(200, Api.Report(session, new JsonObj { { "script", "exe-1.2.0" } }).Status);
                Assert.Equal("POST /api/scan/report", s.Request.Key);
                Assert.Equal("S1", Json.Str(s.Request.Value, "scanId"));
                Assert.Equal("exe-1.2.0", Json.Str(Json.Field(s.Request.Value, "report"), "script"));
            }
            // The query result must carry the truncation flag, the total and the note unchanged.
            var found = new SearchOutcome { Total = 201, Truncated = true, Note = "pokazano 200 z 201" };
            found.Results.Add(new JsonObj { { "name", "vape.exe" }, { "path", "%USERPROFILE%\\Downloads\\vape.exe" }, { "size", 12L } });
            using (var s = new OneAnswer(200, "{}"))
            {
                Assert.Equal(200, Api.QueryResult(FileSearch.ResultBody(session.Code, session.ScanId, "q1", found)).Status);
                object b = s.Request.Value;
                Assert.Equal("POST /api/scan/query-result", s.Request.Key);
                Assert.Equal("ABC234|S1|q1|done|pokazano 200 z 201", string.Join("|", Json.Str(b, "code"), Json.Str(b, "scanId"), Json.Str(b, "queryId"), Json.Str(b, "status"), Json.Str(b, "note")));
                Assert.Equal(201L, Json.Long(b, "total"));
                Assert.Equal(true, Json.Field(b, "truncated"));
                object row = Json.Arr(b, "results")[0];
                Assert.Equal("%USERPROFILE%\\Downloads\\vape.exe", Json.Str(row, "path"));
                Assert.Equal(12L, Json.Long(row, "size"));
            }
        }
    }
}
