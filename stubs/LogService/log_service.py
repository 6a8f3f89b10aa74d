#!/usr/bin/env python3
"""Stand-in for the remote log service that SumoLogger posts to (client-logs.<domain>): an HTTPS
server that answers every POST with 200 and records it, one JSON line a request
({"host", "path", "body"}), in the file named by its first argument.

Usage: log_service.py RECORDS_FILE CERT_FILE KEY_FILE [PORT]
"""
import json, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

records, cert, key = sys.argv[1:4]
port = int(sys.argv[4]) if len(sys.argv) > 4 else 443


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        with open(records, "a") as f:
            f.write(json.dumps({"host": self.headers.get("Host"), "path": self.path, "body": json.loads(body)}) + "\n")
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
