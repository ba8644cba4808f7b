"""Stand-in for the SelviTia service, for running and testing Warp Sentinel on this machine.
It is NOT the real service: state lives in memory, there is no Discord, and the checker's part is
taken over HTTP (/checker/...). It follows the service contract (shared/service-api.md beside the repository). Start it with:
    python3 stubs/selvitia/server.py --port 8080 --data /tmp/selvitia-data \
        --signatures stubs/selvitia/signatures.json
Other options: --host (default 127.0.0.1, binds only there), --player (default "Gracz"),
--code-minutes (code lifetime, default 15), --max-tries (unknown-code starts per minute from one
address before 429, default 10), --max-queries (searches per check, default 20).
On start it makes one check and prints "code: XXXXXX" (flushed) on stdout.
Program's side (POST JSON): /api/scan/start, /api/scan/report, /api/scan/queries, /api/scan/query-result.
Checker's side: POST /checker/code {"player"?} -> {"code"}; POST /checker/query {"code","kind",
"phrase","scope"} -> {"id","n"}; POST /checker/finish {"code"} -> {};
GET /checker/state?code=... -> {"reports","results","finished","pending"}.
A check keeps one scanId: the first successful start sets it, later starts with the same live code
get the same one. Into --data go report-<code>-<n>.json (the report object, n = 1..3) and
result-<code>-<queryId>.json (the whole query-result body).
"""
import argparse, json, os, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

ALPHABET = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"
KINDS = ("name", "sha256")
SCOPES = ("game", "profile", "drives")
MAX_BODY = 16 * 1024 * 1024   # a report is up to ~1.5 MB


class Check:
    def __init__(self, code, player):
        self.code, self.player, self.created = code, player, time.monotonic()
        self.scan_id, self.reports = None, 0
        self.queries = {}      # id -> query dict
        self.pending = []      # queued, not yet handed out
        self.results, self.finished = set(), False   # query ids answered; checker is done


class Stand:
    def __init__(self, args, catalog):
        self.args, self.catalog = args, catalog
        self.lock, self.checks = threading.Lock(), {}
        self.tries = {}        # address -> times of unknown-code starts
        self.blocked = {}      # address -> monotonic time the block ends

    def new_check(self, player=None):
        while True:
            code = "".join(secrets.choice(ALPHABET) for _ in range(6))
            if code not in self.checks:
                self.checks[code] = Check(code, player or self.args.player)
                return code

    def expired(self, check):
        return time.monotonic() - check.created > self.args.code_minutes * 60

    def write(self, name, obj):
        path = os.path.join(self.args.data, name)
        with open(path + ".tmp", "w", encoding="utf-8") as f:
            json.dump(obj, f, ensure_ascii=False, indent=2)
        os.replace(path + ".tmp", path)


class Fail(Exception):
    def __init__(self, status, text):
        self.status, self.text = status, text


def norm(code):
    if not isinstance(code, str):
        raise Fail(400, "Brak kodu sprawdzenia.")
    return "".join(c for c in code if not c.isspace() and c != "-").upper()


class Handler(BaseHTTPRequestHandler):   # default logging: one line per request on stderr
    def answer(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        try:
            length = int(self.headers.get("Content-Length") or 0)
        except ValueError:
            raise Fail(400, "Nieprawidłowy nagłówek Content-Length.")
        if length < 0 or length > MAX_BODY:
            raise Fail(413, "Treść zapytania jest za duża.")
        raw = self.rfile.read(length) if length else b""
        if not raw.strip():
            return {}
        try:
            obj = json.loads(raw.decode("utf-8"))
        except (ValueError, UnicodeDecodeError):
            raise Fail(400, "Treść zapytania nie jest poprawnym JSON-em.")
        if not isinstance(obj, dict):
            raise Fail(400, "Treść zapytania musi być obiektem JSON.")
        return obj

    def check(self, st, b):
        c = st.checks.get(norm(b.get("code")))
        if c is None:
            raise Fail(404, "Nie ma takiego kodu sprawdzenia.")
        return c

    def usable(self, st, c):
        if st.expired(c):
            raise Fail(410, "Kod wygasł – poproś sprawdzającego o nowy.")
        if c.reports >= 3:
            raise Fail(409, "Na to sprawdzenie wysłano już 3 raporty.")

    def scan(self, c, b):
        if c.scan_id is None or b.get("scanId") != c.scan_id:
            raise Fail(400, "Nieprawidłowy identyfikator skanu (scanId).")

    def serve(self, routes, get_body):
        url = urlparse(self.path)
        try:
            b = get_body(url)
            if url.path not in routes:
                raise Fail(404, "Nie ma takiej ścieżki.")
            with self.server.stand.lock:
                out = routes[url.path](self.server.stand, b)
        except Fail as f:
            return self.answer(f.status, {"error": f.text})
        except OSError as e:
            return self.answer(500, {"error": "Błąd zapisu: %s" % e})
        self.answer(200, out)

    def do_POST(self):
        self.serve({"/api/scan/start": self.start, "/api/scan/report": self.report,
                    "/api/scan/queries": self.queries, "/api/scan/query-result": self.result,
                    "/checker/code": self.new_code, "/checker/query": self.query,
                    "/checker/finish": self.end_check}, lambda url: self.body())

    def do_GET(self):
        self.serve({"/checker/state": self.state},
                   lambda url: {"code": (parse_qs(url.query).get("code") or [None])[0]})

    # ---- program's side
    def start(self, st, b):
        addr, now = self.client_address[0], time.monotonic()
        if st.blocked.get(addr, 0) > now:
            raise Fail(429, "Za dużo prób – spróbuj ponownie za minutę.")
        c = st.checks.get(norm(b.get("code")))
        if c is None:
            tries = [t for t in st.tries.get(addr, []) if now - t < 60] + [now]
            st.tries[addr] = tries
            if len(tries) > st.args.max_tries:
                st.blocked[addr], st.tries[addr] = now + 60, []
                raise Fail(429, "Za dużo prób – spróbuj ponownie za minutę.")
            raise Fail(404, "Nie ma takiego kodu sprawdzenia.")
        self.usable(st, c)
        if c.scan_id is None:
            c.scan_id = secrets.token_urlsafe(16)
        return {"scanId": c.scan_id, "player": c.player, "signatures": st.catalog}

    def report(self, st, b):
        c = self.check(st, b)
        self.scan(c, b)
        if not isinstance(b.get("report"), dict):
            raise Fail(400, "Brak raportu w treści zapytania.")
        self.usable(st, c)
        st.write("report-%s-%d.json" % (c.code, c.reports + 1), b["report"])
        c.reports += 1
        return {}

    def queries(self, st, b):
        c = self.check(st, b)
        if c.finished:
            raise Fail(404, "Sprawdzenie zostało zakończone.")
        self.scan(c, b)
        out, c.pending = c.pending, []
        return {"max": st.args.max_queries, "queries": out}

    def result(self, st, b):
        c = self.check(st, b)
        self.scan(c, b)
        qid = b.get("queryId")
        if not isinstance(qid, str) or qid not in c.queries:
            raise Fail(400, "Nieznane zapytanie.")
        st.write("result-%s-%s.json" % (c.code, qid), b)
        c.results.add(qid)
        return {}

    # ---- checker's side
    def new_code(self, st, b):
        player = b.get("player")
        return {"code": st.new_check(player if isinstance(player, str) and player else None)}

    def query(self, st, b):
        c = self.check(st, b)
        kind, phrase, scope = b.get("kind"), b.get("phrase"), b.get("scope")
        if kind not in KINDS:
            raise Fail(400, "Pole kind musi mieć wartość name lub sha256.")
        if scope not in SCOPES:
            raise Fail(400, "Pole scope musi mieć wartość game, profile lub drives.")
        if not isinstance(phrase, str) or not phrase.strip():
            raise Fail(400, "Brak frazy wyszukiwania.")
        if c.finished:
            raise Fail(409, "Sprawdzenie zostało już zakończone.")
        if len(c.queries) >= st.args.max_queries:
            raise Fail(409, "Osiągnięto limit %d wyszukiwań dla tego sprawdzenia." % st.args.max_queries)
        q = {"id": secrets.token_hex(6), "n": len(c.queries) + 1, "kind": kind, "phrase": phrase, "scope": scope}
        c.queries[q["id"]] = q
        c.pending.append(q)
        return {"id": q["id"], "n": q["n"]}

    def end_check(self, st, b):
        self.check(st, b).finished = True
        return {}

    def state(self, st, b):
        c = self.check(st, b)
        return {"reports": c.reports, "results": len(c.results), "finished": c.finished, "pending": len(c.pending)}


def main():
    p = argparse.ArgumentParser(description="Stand-in for the SelviTia service (not the real one).")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, required=True)
    p.add_argument("--data", required=True)
    p.add_argument("--signatures", required=True)
    p.add_argument("--player", default="Gracz")
    p.add_argument("--code-minutes", type=float, default=15.0)
    p.add_argument("--max-tries", type=int, default=10)
    p.add_argument("--max-queries", type=int, default=20)
    args = p.parse_args()
    with open(args.signatures, encoding="utf-8") as f:
        catalog = json.load(f)
    if not isinstance(catalog, dict):
        p.error("the signatures file must hold a JSON object")
    os.makedirs(args.data, exist_ok=True)
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads, server.stand = True, Stand(args, catalog)
    print("code: %s" % server.stand.new_check(), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        server.server_close()


if __name__ == "__main__":
    main()
