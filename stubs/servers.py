#!/usr/bin/env python3
"""Stand-in for the game's three hosts that the downloader talks to: the client download site,
the patch server and the CDN. It is not a copy of them: it is an HTTP proxy on 127.0.0.1 that
answers for their host names, so the program keeps its URLs and is pointed here with http_proxy.

- CONNECT to port 443 is answered with TLS (a certificate for those names, made with openssl when
  there is none); CONNECT to any other port is refused.
- GET from the client download site: a zip made on request from the client folder.
- POST /mop/patch: the record for the posted locale, from the manifest in the CDN folder
  (wow-BUILD-HASH.mfil), its config URL naming the CDN folder's cdns.xml.
- Any other GET: a static file of the CDN folder, with Range requests; 404 where it is absent.

Started alone, it runs the built downloader under mono in a game folder and stops when it ends:
  python3 stubs/servers.py [GAME_FOLDER] [--debug]
"""
import argparse, glob, io, os, re, shutil, ssl, subprocess, sys, tempfile, threading, zipfile
import xml.etree.ElementTree as ElementTree
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, unquote

HERE = os.path.dirname(os.path.abspath(__file__))
HOSTS = ["www.client-files.example", "game-realm.example", "cdn.game-realm.example"]
CERT, KEY = os.path.join(HERE, "cert.pem"), os.path.join(HERE, "key.pem")
PROGRAM = os.path.join(HERE, "..", "src", "bin", "Release", "net48", "Program.exe")


def trust():
    """Makes the certificate when there is none and has Mono trust it."""
    if not os.path.exists(CERT):  # a subject of its own: cert-sync drops an earlier one with the same subject
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-keyout", KEY, "-out", CERT, "-subj", "/CN=%s/serialNumber=%s" % (HOSTS[1], os.urandom(8).hex()),
                        "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS)],
                       check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", CERT], check=True, capture_output=True)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, format, *args):
        pass

    def answer(self, status, body=b"", headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def target(self):
        url = urlsplit(self.path)
        host = url.hostname or self.headers.get("Host", "").split(":")[0]
        return host.lower(), unquote(url.path)

    def do_CONNECT(self):
        if self.path.rpartition(":")[2] != "443":
            self.answer(502)
            self.close_connection = True
            return
        self.send_response(200)
        self.end_headers()
        try:
            Handler(self.server.tls.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        except (ssl.SSLError, OSError):
            pass
        self.close_connection = True

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.target()[1] != "/mop/patch":
            return self.answer(404)
        if self.server.fail_patch or (self.server.fail_http_patch and not isinstance(self.connection, ssl.SSLSocket)):
            return self.answer(500)
        locale = next(r.get("component") for r in ElementTree.fromstring(body).iter("record") if r.get("program") == "WoW")
        manifests = sorted(glob.glob("**/wow-*-*.mfil", root_dir=self.server.cdn, recursive=True))
        if not manifests:
            return self.answer(404)
        build, hash = re.match(r"wow-(\d+)-(\w+)\.mfil$", os.path.basename(manifests[0])).groups()
        record = ElementTree.Element("record", program="WoW", component=locale, version="4")
        record.text = "http://cdn.game-realm.example/cdns.xml;%s;%s;%s" % (locale, hash, build)
        patch = ElementTree.Element("patch")
        patch.append(record)
        self.answer(200, ElementTree.tostring(patch), [("Content-Type", "text/xml")])

    def do_GET(self):
        host, path = self.target()
        if host == HOSTS[0]:
            if not os.path.isdir(self.server.client):
                return self.answer(404)
            data = io.BytesIO()
            with zipfile.ZipFile(data, "w") as archive:
                for folder, _, files in os.walk(self.server.client):
                    for name in files:
                        full = os.path.join(folder, name)
                        archive.write(full, os.path.relpath(full, self.server.client))
            return self.answer(200, data.getvalue(), [("Content-Type", "application/zip")])
        file = os.path.normpath(os.path.join(self.server.cdn, path.lstrip("/")))
        if not file.startswith(self.server.cdn + os.sep) or not os.path.isfile(file):
            return self.answer(404)
        size = os.path.getsize(file)
        start = int((re.match(r"bytes=(\d+)-$", self.headers.get("Range", "")) or [0, 0])[1])
        self.send_response(206 if start else 200)
        if start:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, size - 1, size))
        self.send_header("Content-Length", str(size - start))
        self.end_headers()
        with open(file, "rb") as f:
            f.seek(start)
            shutil.copyfileobj(f, self.wfile)


class Servers(ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, cdn, client, fail_http_patch=False, fail_patch=False):
        super().__init__(("127.0.0.1", 0), Handler)
        self.cdn, self.client = os.path.abspath(cdn), os.path.abspath(client)
        self.fail_http_patch, self.fail_patch = fail_http_patch, fail_patch
        self.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        self.tls.load_cert_chain(CERT, KEY)
        threading.Thread(target=self.serve_forever, daemon=True).start()

    @property
    def proxy(self):
        return "http://127.0.0.1:%d/" % self.server_address[1]


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("game", nargs="?", help="the game folder (a new empty one by default)")
    parser.add_argument("--fail-http-patch", action="store_true", help="fail plain-HTTP patch requests")
    parser.add_argument("--fail-patch", action="store_true", help="fail every patch request")
    options, args = parser.parse_known_args()
    trust()
    game = options.game or tempfile.mkdtemp(prefix="game-")
    os.makedirs(game, exist_ok=True)
    servers = Servers(os.path.join(HERE, "cdn"), os.path.join(HERE, "client"), options.fail_http_patch, options.fail_patch)
    print("Game folder: " + game)
    sys.exit(subprocess.call(["mono", os.path.abspath(PROGRAM)] + args, cwd=game, env=dict(os.environ, http_proxy=servers.proxy)))
