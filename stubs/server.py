#!/usr/bin/env python3
"""Stand-in for the outside web services that cannot be reached here.

Serves fixed JSON files on 127.0.0.1, one file per address path:
  trade-leagues/leagues.json  as  /api/trade/data/leagues   (the trade site's league list)
  update-service/stable.json  as  /updates/stable.json      (the signed release list; its signature
                                                              is not made by the embedded key)
Point TradeWindow15 at it with ELVIVIA_TRADE_LEAGUES_URL=http://127.0.0.1:<port>/api/trade/data/leagues
and ElviviaApp's update gate with ELVIVIA_UPDATE_ORIGIN=http://127.0.0.1:<port>/.
Usage: server.py <port>   (port 0 picks a free one and prints it)
"""
import http.server, os, sys

HERE = os.path.dirname(os.path.abspath(__file__))
FILES = {
    "/api/trade/data/leagues": os.path.join(HERE, "trade-leagues", "leagues.json"),
    "/updates/stable.json": os.path.join(HERE, "update-service", "stable.json"),
}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path not in FILES:
            self.send_error(404)
            return
        with open(FILES[self.path], "rb") as f:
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
