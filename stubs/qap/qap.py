#!/usr/bin/env python3
"""Stand-in for the vendor's QAP cloud (OAuth sign-in and the analytics record service).

Not the service's code: written from what the server's Qap* methods send and read.
Python 3 standard library, plus the openssl command for its certificate.

    python3 stubs/qap/qap.py --dir DIR --client ID:SECRET [--host 127.0.0.1] [--port 443] [--lifetime SECONDS]

- HTTPS on --host:--port (the code builds https://{host}{uri}, so port 443). The code's host
  names are mapped to this address by the run (hosts file), and DIR/cert.pem, a self-signed
  certificate made here at start for those names, is trusted by the run.
- POST /oauth/token (grant_type=client_credentials&client_id=..&client_secret=..): a new
  access token for the --client pair; anything else gets 401 {"error": "invalid_client", ...}.
- POST /oauth/signout (access_token=..): the token is revoked.
- POST /v1/record/<type> (Authorization: Bearer, JSON body): the record is kept; an unknown or
  revoked token gets {"code": 1013001, ...} (the code then asks for a new token).
- What it holds (tokens issued, tokens revoked, records) is written to DIR/state.json at each change.
- The process ends by itself after --lifetime seconds (default 600).
"""
import argparse
import json
import os
import ssl
import subprocess
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

HOSTS = ["auth.api.cloud-service.example", "auth.api.alpha-cloud-service.example",
         "auth.api.vendorcloud.example", "auth.api.alpha-vendorcloud.example",
         "analytics.api.vendorcloud.example", "analytics.api.alpha-vendorcloud.example"]
TOKEN_INVALID = 1013001

state = {"tokens": [], "revoked": [], "records": []}  # tokens: {"token", "client_id"}
lock = threading.Lock()
args = None


def save():
    path = os.path.join(args.dir, "state.json")
    with open(path + ".tmp", "w") as f:
        json.dump(state, f)
    os.replace(path + ".tmp", path)


def issued():
    return {t["token"]: t["client_id"] for t in state["tokens"]}


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, obj):
        body = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        form = {k: v[0] for k, v in parse_qs(body).items()}
        with lock:
            if self.path == "/oauth/token":
                if form.get("grant_type") != "client_credentials" or \
                        "%s:%s" % (form.get("client_id"), form.get("client_secret")) != args.client:
                    return self.reply(401, {"error": "invalid_client",
                                            "error_description": "Client authentication failed."})
                token = uuid.uuid4().hex
                state["tokens"].append({"token": token, "client_id": form["client_id"]})
                save()
                return self.reply(200, {"access_token": token, "token_type": "bearer", "scope": ["record"]})
            if self.path == "/oauth/signout":
                token = form.get("access_token")
                if token in issued() and token not in state["revoked"]:
                    state["revoked"].append(token)
                    save()
                return self.reply(200, {"code": 0, "message": "OK"})
            if self.path.startswith("/v1/record/"):
                token = self.headers.get("Authorization", "")[len("Bearer "):]
                if token not in issued() or token in state["revoked"]:
                    return self.reply(401, {"code": TOKEN_INVALID, "message": "Invalid access token."})
                state["records"].append({"type": self.path[len("/v1/record/"):],
                                         "client_id": issued()[token], "record": json.loads(body)})
                save()
                return self.reply(200, {"code": 0, "message": "OK"})
        self.reply(404, {"code": 404, "message": "Not found."})

    def log_message(self, fmt, *a):
        pass


def main():
    global args
    ap = argparse.ArgumentParser(description="Stand-in for the QAP cloud")
    ap.add_argument("--dir", required=True)
    ap.add_argument("--client", required=True, help="ID:SECRET")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--lifetime", type=float, default=600)
    args = ap.parse_args()

    cert, key = os.path.join(args.dir, "cert.pem"), os.path.join(args.dir, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
                    "-subj", "/CN=QAP stand-in", "-keyout", key, "-out", cert,
                    "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS)],
                   check=True, capture_output=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
    save()
    threading.Thread(target=server.serve_forever, daemon=True).start()
    time.sleep(args.lifetime)
    server.shutdown()


if __name__ == "__main__":
    main()
