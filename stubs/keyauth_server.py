#!/usr/bin/env python3
"""Stand-in for the KeyAuth licence server (API 1.2), which cannot be reached here. Listens on 127.0.0.1.

POST form type=init: success and a session id when ver equals --version, else
  {"success": false, "message": "invalidver", "download": <this server's /update URL>, "version": --version}.
POST form type=license: always refuses ("Invalid license key."); no key is ever accepted.
GET /update: serves the file named by --update.
"""
import argparse, json, secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
        if form.get("type") == "init":
            if form.get("ver") == args.version:
                answer = {"success": True, "message": "Initialized", "sessionid": secrets.token_hex(16)}
            else:
                download = f"http://127.0.0.1:{self.server.server_port}/update"
                answer = {"success": False, "message": "invalidver", "download": download, "version": args.version}
        elif form.get("type") == "license":
            answer = {"success": False, "message": "Invalid license key."}
        else:
            answer = {"success": False, "message": "Unhandled Type"}
        self.send(200, json.dumps(answer).encode(), "application/json")

    def do_GET(self):
        if self.path != "/update" or not args.update:
            return self.send(404, b"not found", "text/plain")
        with open(args.update, "rb") as f:
            self.send(200, f.read(), "application/octet-stream")


parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8000)
parser.add_argument("--version", default="1.0.0")
parser.add_argument("--update")
args = parser.parse_args()
server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(f"KeyAuth stand-in listening on http://127.0.0.1:{args.port}/", flush=True)
server.serve_forever()
