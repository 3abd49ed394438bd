#!/usr/bin/env python3
"""Stand-in for the vendor's web service, for this machine's tests and runs.

Serves HTTPS on 127.0.0.1:443 with the certificate that stubs/setup.sh makes, over a data folder
named on the command line:
  GET  /files/<name>              files/<name> of the data folder, 404 when there is none
  GET  /api/trayapp/<office>      the text of trayapp/<office> in the data folder, 404 when none
  GET  /api/connector/clearcustom, POST /api/logs, POST /api/connector/officeinfo
                                  {"status":"success"}
  anything else                   404 with a JSON error
Every request is appended to requests.log in the data folder as one JSON line.
"""
import json
import os
import ssl
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

DATA = os.path.abspath(sys.argv[1])
CERT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "certs", "server.pem")
SUCCESS = [("GET", "/api/connector/clearcustom"), ("POST", "/api/logs"), ("POST", "/api/connector/officeinfo")]


def inflate(body):
    # PostMessage sends raw deflate data under Content-Encoding gzip; gzip and zlib streams pass too.
    for wbits in (47, -15):
        try:
            return zlib.decompress(body, wbits)
        except zlib.error:
            pass
    return body


def data_file(folder, name):
    path = os.path.join(DATA, folder, name)
    if not os.path.isfile(path):
        return None
    with open(path, "rb") as f:
        return f.read()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def handle_request(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if "gzip" in (self.headers.get("Content-Encoding") or ""):
            body = inflate(body)
        with open(os.path.join(DATA, "requests.log"), "a") as log:
            log.write(json.dumps({"method": self.command, "host": self.headers.get("Host"), "path": url.path,
                                  "query": url.query, "authorization": self.headers.get("Authorization"),
                                  "body": body.decode("utf-8", "replace")}) + "\n")

        reply, kind = None, "application/octet-stream"
        if self.command == "GET" and url.path.startswith("/files/"):
            reply = data_file("files", url.path[len("/files/"):])
        elif self.command == "GET" and url.path.startswith("/api/trayapp/"):
            reply, kind = data_file("trayapp", url.path[len("/api/trayapp/"):]), "text/plain"
        elif (self.command, url.path) in SUCCESS:
            reply, kind = b'{"status":"success"}', "application/json"
        status = 200
        if reply is None:
            status, reply, kind = 404, json.dumps({"error": "not found", "path": url.path}).encode(), "application/json"
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    do_GET = do_POST = handle_request

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("stand-in serving " + DATA + " on https://127.0.0.1:443", flush=True)
    server.serve_forever()
