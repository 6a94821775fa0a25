#!/usr/bin/env python3
"""Stand-in for the installer's telemetry backend, a server that can't be had here.

python3 stubs/telemetry_backend.py PORT EVENTS_FILE
Listens on 127.0.0.1:PORT (0 picks a free port) and prints the port it took; answers each POST
with 200 and appends every event of its JSON body (an array of events) to EVENTS_FILE, one JSON
line each.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        events = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        with open(sys.argv[2], "a", encoding="utf-8") as log:
            for event in events:
                log.write(json.dumps(event) + "\n")
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
