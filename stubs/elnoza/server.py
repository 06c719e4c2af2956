#!/usr/bin/env python3
"""Stand-in for the elnoza.si portal: the connector API, its OAuth server and a stand-in sign-in page.

python3 server.py --port N --data FILE [--state FILE]   (127.0.0.1; port 0 or a taken one = a free one, printed when ready)

The data file is the portal's side (accounts, API keys, subjects with members and posted documents); it is
re-read whenever a batch is made. Batches, sequence numbers, transfer marks and tokens live in memory and, with
--state, in that file too: read at start, written after each change. Sign-in codes stay in memory only.
"""
import argparse, base64, hashlib, io, json, os, secrets, threading, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

PREFIX = "/api/connector/v1"
WRITE_ROLES = ("owner", "accountant")
lock = threading.Lock()
batches = {}       # batchId -> batch (with "subjectId", "docs": {entryId: version}, "file": bytes)
sequences = {}     # subjectId -> last sequence
transferred = {}   # subjectId -> {entryId: version}
codes, access, refresh = {}, {}, {}   # OAuth: code -> grant, access token -> (account, expiry), refresh token -> account
KEPT = ("batches", "sequences", "transferred", "access", "refresh")   # what --state keeps


class Fail(Exception):
    def __init__(self, status, code, message, **extra):
        self.status, self.body = status, dict(error=code, message=message, **extra)


def load():
    with open(ARGS.data, encoding="utf-8") as f:
        return json.load(f)


def save():
    if ARGS.state:
        state = {name: globals()[name] for name in KEPT}
        state["batches"] = {k: dict(b, file=b["file"] and base64.b64encode(b["file"]).decode()) for k, b in batches.items()}
        with open(ARGS.state + ".tmp", "w", encoding="utf-8") as f:
            json.dump(state, f, ensure_ascii=False)
        os.replace(ARGS.state + ".tmp", ARGS.state)


def restore():
    if ARGS.state and os.path.exists(ARGS.state):
        with open(ARGS.state, encoding="utf-8") as f:
            state = json.load(f)
        for b in state["batches"].values():
            b["file"] = b["file"] and base64.b64decode(b["file"])
        for name in KEPT:
            globals()[name].update(state[name])


def public(b):
    keys = ("batchId", "sequence", "status", "filename", "encoding", "documents", "attachments", "skippedCount", "changedCount", "missingCount")
    return {k: b[k] for k in keys}


def journal(subject, docs):
    """The batch file: one line per journal line, ';'-separated, windows-1250."""
    out = []
    for d in docs:
        for l in d.get("lines", []):
            out.append(";".join(str(x) for x in (d["sbornik"], d["cisloDokladu"], d.get("date", ""), l["account"], l.get("side", "MD"), "%.2f" % l["amount"], l.get("text", ""))))
    return ("\r\n".join(out) + "\r\n").encode("cp1250", "replace")


def make_batch(sid, include_changed):
    data = load()
    subject = next(s for s in data["subjects"] if s["id"] == sid)
    held = set()
    for b in batches.values():
        if b["subjectId"] == sid and b["status"] == "open":
            held.update(b["docs"])
    done = transferred.setdefault(sid, {})
    take, skipped, changed = [], 0, 0
    present = set()
    for d in subject.get("documents", []):
        present.add(d["entryId"])
        if d["entryId"] in held:
            continue
        if d.get("status") != "posted":
            skipped += 1
        elif d["entryId"] not in done:
            take.append(d)
        elif done[d["entryId"]] < d.get("version", 1):
            changed += 1
            if include_changed:
                take.append(d)
    missing = len([e for e in done if e not in present])
    counts = dict(skippedCount=skipped, changedCount=changed, missingCount=missing)
    if not take:
        return 200, dict(batch=None, **counts)
    seq = sequences[sid] = sequences.get(sid, 0) + 1
    b = dict(batchId="b" + secrets.token_hex(6), sequence=seq, status="open", encoding="windows-1250",
             filename="UD_%s_%04d.txt" % (subject.get("ico") or sid, seq), documents=len(take),
             attachments=sum(len(d.get("attachments", [])) for d in take), subjectId=sid,
             docs={d["entryId"]: d.get("version", 1) for d in take}, list=take, file=journal(subject, take), **counts)
    batches[b["batchId"]] = b
    keep = data.get("limits", {}).get("keepFiles", 5)
    for old in sorted((x for x in batches.values() if x["subjectId"] == sid), key=lambda x: -x["sequence"])[keep:]:
        old["file"] = None
    return 201, dict(batch=public(b))


def account_of(header):
    token = header[7:] if header.startswith("Bearer ") else ""
    if token in access and access[token][1] > time.time():
        return access[token][0]
    acc = load().get("apiKeys", {}).get(token)
    if not acc:
        raise Fail(401, "invalid_token", "Token alebo API kľúč neplatí.")
    return acc


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def send(self, status, body, ctype="application/json", headers=()):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
            ctype = "application/json; charset=utf-8"
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        raw = self.raw.decode("utf-8")
        if "json" in (self.headers.get("Content-Type") or ""):
            return json.loads(raw or "{}")
        return {k: v[0] for k, v in parse_qs(raw).items()}

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urlsplit(self.path)
        self.raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            with lock:
                self.dispatch(method, url.path, {k: v[0] for k, v in parse_qs(url.query).items()})
                if method == "POST":
                    save()
        except Fail as f:
            self.send(f.status, f.body)

    def dispatch(self, method, path, query):
        base = "http://%s:%d" % self.server.server_address[:2]
        if path == "/.well-known/openid-configuration":
            return self.send(200, dict(issuer=base, authorization_endpoint=base + "/connector/omega",
                                       token_endpoint=base + "/oauth/token", revocation_endpoint=base + "/oauth/revoke"))
        if path == "/connector/omega":
            return self.authorize(query)
        if path == "/oauth/token" and method == "POST":
            return self.token(self.body())
        if path == "/oauth/revoke" and method == "POST":
            refresh.pop(self.body().get("token"), None)
            return self.send(200, {})
        if not path.startswith(PREFIX + "/"):
            raise Fail(404, "not_found", "Neznáma adresa.")
        acc = account_of(self.headers.get("Authorization") or "")
        parts = path[len(PREFIX) + 1:].split("/")
        subjects = load()["subjects"]
        if parts == ["subjects"]:
            return self.send(200, dict(subjects=[dict(id=s["id"], name=s["name"], ico=s.get("ico", ""), role=s["members"][acc])
                                                 for s in subjects if acc in s.get("members", {})]))
        subject = next((s for s in subjects if s["id"] == parts[1] and acc in s.get("members", {})), None) if len(parts) > 2 else None
        if subject is None or parts[2] != "batches":
            raise Fail(404, "subject_not_found", "Subjekt neexistuje alebo k nemu nemáte prístup.")
        sid, role = subject["id"], subject["members"][acc]
        if method == "POST" and role not in WRITE_ROLES:
            raise Fail(403, "forbidden", "Rola %s nemôže prenášať doklady." % role)
        if len(parts) == 3:
            if method == "POST":
                return self.send(*make_batch(sid, bool(self.body().get("includeChanged"))))
            return self.send(200, dict(batches=[public(b) for b in batches.values()
                                                if b["subjectId"] == sid and b["status"] == query.get("status", b["status"])]))
        b = batches.get(parts[3])
        if b is None or b["subjectId"] != sid:
            raise Fail(404, "batch_not_found", "Dávka neexistuje.")
        action = parts[4] if len(parts) > 4 else ""
        if method == "GET" and action == "file":
            if b["file"] is None:
                raise Fail(410, "file_unavailable", "Súbor dávky sa už neuchováva.", reason="trimmed")
            if len(b["file"]) > load().get("limits", {}).get("maxFileBytes", 10 ** 7):
                raise Fail(410, "file_unavailable", "Súbor dávky je príliš veľký.", reason="too_large")
            return self.send(200, b["file"], "text/plain; charset=windows-1250")
        if method == "GET" and action == "documents":
            keys = ("entryId", "documentKind", "documentId", "documentNumber", "sbornik", "cisloDokladu")
            return self.send(200, dict(documents=[{k: d.get(k, "") for k in keys} for d in b["list"] if d["entryId"] in b["docs"]]))
        if method == "GET" and action == "attachments":
            buf = io.BytesIO()
            with zipfile.ZipFile(buf, "w") as z:
                for d in b["list"]:
                    for a in d.get("attachments", []) if d["entryId"] in b["docs"] else []:
                        z.writestr("%s/%s" % ((d.get("documentNumber") or d["entryId"]).replace("/", "-"), a["name"]), a.get("content", ""))
            return self.send(200, buf.getvalue(), "application/zip")
        if method != "POST" or action not in ("confirm", "cancel", "result"):
            raise Fail(404, "not_found", "Neznáma adresa.")
        if b["status"] != "open":
            raise Fail(409, "batch_" + b["status"], "Dávka je už %s." % ("potvrdená" if b["status"] == "confirmed" else "zrušená"))
        if action == "confirm":
            b["status"] = "confirmed"
            transferred.setdefault(sid, {}).update(b["docs"])
        elif action == "cancel":
            b["status"] = "cancelled"
        else:
            refused = [r.get("entryId") for r in self.body().get("refused", [])]
            taken = [e for e in refused if e in b["docs"]]
            for e in taken:
                del b["docs"][e]
            return self.send(200, dict(result=dict(status="partial" if taken else "ok", error=len(taken), ignored=len(refused) - len(taken))))
        return self.send(200, dict(batch=public(b)))

    def authorize(self, q):
        """Stand-in sign-in page: signs in the data file's account at once and redirects with a code."""
        if q.get("response_type") != "code" or q.get("code_challenge_method") != "S256" or not q.get("redirect_uri"):
            raise Fail(400, "invalid_request", "Chýba redirect_uri alebo PKCE S256.")
        code = secrets.token_urlsafe(16)
        codes[code] = dict(account=load()["signInAccount"], redirect=q["redirect_uri"], challenge=q.get("code_challenge", ""))
        location = q["redirect_uri"] + "?" + urlencode(dict(code=code, state=q.get("state", "")))
        self.send(302, b"", "text/plain", [("Location", location)])

    def token(self, f):
        if f.get("grant_type") == "authorization_code":
            grant = codes.pop(f.get("code"), None)
            verifier = f.get("code_verifier", "").encode("ascii")
            challenge = base64.urlsafe_b64encode(hashlib.sha256(verifier).digest()).rstrip(b"=").decode()
            if not grant or grant["redirect"] != f.get("redirect_uri") or grant["challenge"] != challenge:
                raise Fail(400, "invalid_grant", "Kód je neplatný alebo nesedí PKCE.")
            acc = grant["account"]
        elif f.get("grant_type") == "refresh_token":
            acc = refresh.pop(f.get("refresh_token"), None)
            if not acc:
                raise Fail(400, "invalid_grant", "Refresh token je neplatný.")
        else:
            raise Fail(400, "unsupported_grant_type", "Nepodporovaný grant_type.")
        at, rt, life = secrets.token_urlsafe(24), secrets.token_urlsafe(24), 3600
        access[at], refresh[rt] = (acc, time.time() + life), acc
        self.send(200, dict(access_token=at, refresh_token=rt, token_type="Bearer", expires_in=life))


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=0)
    p.add_argument("--data", required=True)
    p.add_argument("--state")
    ARGS = p.parse_args()
    restore()
    try:
        srv = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    except OSError:
        srv = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    print(srv.server_address[1], flush=True)
    srv.serve_forever()
