#!/usr/bin/env python3
"""Stand-in for the official trade site's league list (GET /api/trade/data/leagues).

Serves one JSON file on 127.0.0.1 so TradeWindow15 can be run here; point the window at it with
ELVIVIA_TRADE_LEAGUES_URL=http://127.0.0.1:<port>/api/trade/data/leagues.
Usage: server.py <port> [leagues.json]   (port 0 picks a free one and prints it)
"""
import http.server, os, sys

PATH = "/api/trade/data/leagues"
FILE = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "leagues.json")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != PATH:
            self.send_error(404)
            return
        with open(FILE, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
