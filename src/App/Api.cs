/*
 * Sends each backend call as a JSON POST and turns the reply into an ApiResult. Start sends the
 * code and client version, and SessionOf builds a ScanSession from a 200 object reply. Report and
 * Queries then send that session's Code and ScanId back. Every public call goes through Post,
 * which uses Base, so changing Base redirects all of them. HTTP error replies keep their status
 * and parsed body, while any exception becomes status 0.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using WarpSentinel.Core;

namespace WarpSentinel.App
{
    /// <summary>Outcome of one request to the backend.</summary>
    internal sealed class ApiResult
    {
        /// <summary>
        /// Zero when no response arrived; otherwise the HTTP status, including non-2xx codes.
        /// </summary>
        public int Status;          // HTTP status
        public object Data;         // response payload
        public string Error = "";
    }

    /// <summary>
    /// Calls to the SelviTia service: each one is a POST of a JSON body to the base address plus the path.
    /// No connection, or no answer in time, is status 0.
    /// </summary>
    internal static class Api
    {
        public const string Version = "1.2.0";
        public static string Base = Options.DefaultApi;
        private const int TimeoutMs = 30000;

        public static ApiResult Start(string code)
        {
            return Post("/api/scan/start", new JsonObj { { "code", code }, { "version", Version } });
        }

        /// <summary>The session from a successful start answer, else null.</summary>
        public static ScanSession SessionOf(string code, ApiResult r)
        {
            // A reply that is not an object, including one whose body failed to parse, yields null
            // even at 200; ErrorText then reports it as an unexpected answer.
            if (r.Status != 200 || !(r.Data is JsonObj)) return null;
            return new ScanSession
            {
                Code = code, ScanId = Json.Str(r.Data, "scanId") ?? "", Player = Json.Str(r.Data, "player") ?? "",
                Signatures = Json.Field(r.Data, "signatures")
            };
        }

        public static ApiResult Report(ScanSession s, JsonObj report)
        {
            return Post("/api/scan/report", new JsonObj { { "code", s.Code }, { "scanId", s.ScanId }, { "report", report } });
        }

        public static ApiResult Queries(ScanSession s)
        {
            return Post("/api/scan/queries", new JsonObj { { "code", s.Code }, { "scanId", s.ScanId } });
        }

        public static ApiResult QueryResult(JsonObj body) { return Post("/api/scan/query-result", body); }

        /// <summary>The service's own error text, else a short one for the status.</summary>
        public static string ErrorText(ApiResult r)
        {
            if (!string.IsNullOrEmpty(r.Error)) return r.Error;
            if (r.Status == 0) return "Brak połączenia z SelviTia";
            if (r.Status == 200) return "Nieoczekiwana odpowiedź serwera";
            return "Błąd serwera (HTTP " + r.Status + ")";
        }

        private static ApiResult Post(string path, JsonObj body)
        {
            try
            {
                // TrimEnd keeps a Base ending in '/' from producing a double slash before the
                // path.
                var req = (HttpWebRequest)WebRequest.Create(Base.TrimEnd('/') + path);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.UserAgent = "WarpSentinel/" + Version;
                // The 30 s limit covers both waiting for the response and each stream read or
                // write; expiry throws and ends as status 0.
                req.Timeout = req.ReadWriteTimeout = TimeoutMs;
                // Sends the body at once instead of waiting for a 100 Continue reply.
                req.ServicePoint.Expect100Continue = false;
                // A UTF8Encoding with false writes no byte-order mark, so the body starts directly
                // with JSON.
                byte[] data = new UTF8Encoding(false).GetBytes(Json.Serialize(body));
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);

                HttpWebResponse resp;
                // GetResponse throws for 4xx and 5xx replies; taking e.Response keeps that status
                // and body so the server's error text can be read.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException e) when (e.Response is HttpWebResponse) { resp = (HttpWebResponse)e.Response; }
                using (resp)
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var r = new ApiResult { Status = (int)resp.StatusCode };
                    // On FormatException, Data stays null but the status is kept.
                    try { r.Data = Json.Parse(reader.ReadToEnd()); }
                    catch (FormatException) { }
                    // An "error" string in the body is kept for ErrorText; it is empty when
                    // absent.
                    r.Error = Json.Str(r.Data, "error") ?? "";
                    return r;
                }
            }
            catch (Exception) { return new ApiResult { Status = 0 }; }
        }
    }
}
