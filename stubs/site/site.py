#!/usr/bin/env python3
"""Stand-in for the streaming site the program drives (www.tiktok.com), which these machines
cannot reach. It is an HTTP proxy on 127.0.0.1 that the browser reaches through the program's own
proxy setting (TK_PROXY, or the window's proxy address): absolute-form http requests are answered
directly, and CONNECT tunnels are ended here with a self-signed certificate made at start (the
browser accepts it with --ignore-certificate-errors). Any host but www.tiktok.com gets an empty page.

The pages carry just what the program looks for: a QR sign-in page, the account-info endpoint, a
profile per signed-in user, the live list, a live page and the studio page whose room/enter
request gives the owner's push address. The phone's part of the QR sign-in is a request sent to
this server itself: GET http://127.0.0.1:PORT/scan?user=NAME. Sessions last while it runs.

Usage: python3 stubs/site/site.py PORT
"""
import html
import json
import os
import secrets
import ssl
import subprocess
import sys
import tempfile
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

SITE = "www.tiktok.com"
LOCK = threading.Lock()
PENDING = []      # QR tokens shown and not yet used: [token, user or None]
SESSIONS = {}     # sessionid -> user
USERS = {}        # user -> {"key": stream key, "id": user id}


def make_tls_context():
    folder = tempfile.mkdtemp(prefix="site-standin-")
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
                    "-subj", "/CN=" + SITE, "-addext", "subjectAltName=DNS:" + SITE,
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    ctx.set_alpn_protocols(["http/1.1"])
    return ctx


def page(title, body, script=""):
    return ("<!doctype html><html><head><meta charset=\"utf-8\"><title>%s</title></head><body>%s%s</body></html>"
            % (html.escape(title), body, "<script>%s</script>" % script if script else ""))


ROOM_ENTER_JS = ("fetch('/webcast/room/enter/?aid=1988&user=' + encodeURIComponent(%s), {credentials: 'include'})"
                 ".then(function (r) { return r.text(); }).then(function (t) { document.getElementById('room').textContent = t.length + 'B'; });")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None

    def __init__(self, request, client_address, server, tunnel_host=None):
        self.tunnel_host = tunnel_host
        super().__init__(request, client_address, server)

    def log_message(self, fmt, *args):
        sys.stderr.write("[site] %s %s\n" % (self.tunnel_host or "-", fmt % args))

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.close_connection = True
        try:
            tls = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            return
        try:
            Handler(tls, self.client_address, self.server, tunnel_host=host)
        except OSError:
            pass

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        self.route("POST")

    def route(self, method):
        url = urlsplit(self.path)
        host = (url.hostname or self.tunnel_host or (self.headers.get("Host") or "").split(":")[0]).lower()
        query = parse_qs(url.query)
        if host == SITE:
            return self.site(url.path or "/", query)
        if host in ("127.0.0.1", "localhost") and url.path == "/scan":
            return self.scan((query.get("user") or [""])[0])
        self.reply(200, "<!doctype html><html><head></head><body></body></html>")

    # ---- the phone's side of the QR sign-in ----
    def scan(self, user):
        if not user:
            return self.reply(400, {"error": "user missing"})
        with LOCK:
            waiting = [p for p in PENDING if p[1] is None]
            if not waiting:
                return self.reply(404, {"error": "no QR code is waiting"})
            waiting[-1][1] = user
            account = USERS.setdefault(user, {"key": secrets.token_hex(12), "id": str(7000000000 + len(USERS))})
        self.reply(200, {"user": user, "stream_key": account["key"]})

    # ---- the site ----
    def current_user(self):
        for part in (self.headers.get("Cookie") or "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == "sessionid":
                with LOCK:
                    return SESSIONS.get(value)
        return None

    def site(self, path, query):
        user = self.current_user()
        if path in ("/", "/login"):
            if user:
                return self.reply(200, page("TikTok", "<h2>For You</h2><p>@%s</p>" % html.escape(user)))
            token = secrets.token_hex(8)
            with LOCK:
                PENDING.append([token, None])
            check = ("setInterval(function () { fetch('/passport/web/qr/check/?token=%s', {credentials: 'include'})"
                     ".then(function (r) { return r.json(); }).then(function (j) { if (j.status === 'confirmed') location.href = '/'; }); }, 1000);"
                     % token)
            return self.reply(200, page("Log in | TikTok", "<div class=\"QRContentBody\"><code>%s</code></div>" % token, check))
        if path == "/passport/web/qr/check/":
            token = (query.get("token") or [""])[0]
            with LOCK:
                entry = next((p for p in PENDING if p[0] == token), None)
                if entry is None or entry[1] is None:
                    return self.reply(200, {"status": "pending" if entry else "expired"})
                PENDING.remove(entry)
                sid = secrets.token_hex(16)
                SESSIONS[sid] = entry[1]
            cookie = "sessionid=%s; Domain=.tiktok.com; Path=/; Max-Age=2592000; Secure; HttpOnly" % sid
            return self.reply(200, {"status": "confirmed"}, [("Set-Cookie", cookie)])
        if path == "/passport/web/account/info/":
            if not user:
                return self.reply(200, {"message": "error", "data": {"description": "session expired, please sign in again", "error_code": 5}})
            return self.reply(200, {"message": "success", "data": {"user_id": USERS[user]["id"], "uniqueId": user}})
        if path == "/live":
            with LOCK:
                names = sorted(USERS)
            links = "".join("<li><a href=\"/@%s\">%s</a></li>" % (html.escape(n), html.escape(n)) for n in names)
            return self.reply(200, page("LIVE | TikTok", "<ul>%s</ul>" % links))
        if path.startswith("/webcast/room/enter/"):
            owner = (query.get("user") or [""])[0]
            data = {"status": 2, "owner": owner}
            if user and user == owner:
                data["stage_stream_url"] = {"rtmp_push_url": "rtmp://push.tiktok.com/stage/" + USERS[user]["key"]}
            return self.reply(200, {"status_code": 0, "data": data})
        if path.startswith("/tiktokstudio"):
            if not user:
                return self.reply(302, "", [("Location", "/login")])
            return self.reply(200, page("LIVE Studio | TikTok", "<div id=\"room\"></div>", ROOM_ENTER_JS % json.dumps(user)))
        if path.startswith("/@"):
            name, _, rest = path[2:].partition("/")
            with LOCK:
                known = name in USERS
            if not known:
                return self.reply(404, page("Couldn't find this account | TikTok", "<p>Couldn't find this account</p>"))
            if rest == "live":
                return self.reply(200, page("%s (@%s) is LIVE | TikTok" % (name, name), "<div id=\"room\"></div>", ROOM_ENTER_JS % json.dumps(name)))
            e = html.escape(name)
            body = ("<meta property=\"og:url\" content=\"https://www.tiktok.com/@%s\"><img alt=\"@%s\" width=\"1\" height=\"1\">"
                    "<h1 data-e2e=\"user-title\">%s</h1>" % (e, e, e))
            return self.reply(200, page("%s (@%s) | TikTok" % (name, name), body))
        self.reply(404, page("Page not available | TikTok", "<p>404</p>"))

    def reply(self, status, body, headers=()):
        if isinstance(body, (dict, list)):
            data, kind = json.dumps(body).encode(), "application/json; charset=utf-8"
        else:
            data, kind = body.encode(), "text/html; charset=utf-8"
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)


def main():
    if len(sys.argv) != 2:
        sys.exit("usage: site.py PORT")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.daemon_threads = True
    server.tls = make_tls_context()
    print("site stand-in on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
