#!/usr/bin/env python3
"""Stand-in for the licensing service (its public JSON:API under /v1/accounts/{account}/...) that ALWAYS REFUSES.

Not the real service and no licence server: it knows no key, no licence and no machine. Every call is
answered as the service answers a key it does not know:
  POST .../licenses/actions/validate-key -> 200 {"meta": {"valid": false, "code": "NOT_FOUND", ...}, "data": null}
  any other request                      -> 401 {"errors": [{"code": "LICENSE_INVALID", ...}]}
                                            (TOKEN_INVALID when a Bearer token is sent)
So nothing can be activated, transferred or counted through it. Point the hub's "keygenBaseUrl" setting at it
for tries and tests:  python3 stubs/licensing/refusing_service.py --port 5099
With --port 0 the system picks a free port; the first stdout line names the address either way.
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Refusing(BaseHTTPRequestHandler):
    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        if self.command == "POST" and self.path.split("?")[0].endswith("/licenses/actions/validate-key"):
            status, body = 200, {"meta": {"valid": False, "detail": "does not exist", "code": "NOT_FOUND"}, "data": None}
        elif (self.headers.get("Authorization") or "").startswith("Bearer "):
            status, body = 401, {"errors": [{"title": "Unauthorized", "detail": "Token format is invalid", "code": "TOKEN_INVALID"}]}
        else:
            status, body = 401, {"errors": [{"title": "Unauthorized", "detail": "License key is invalid", "code": "LICENSE_INVALID"}]}
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/vnd.api+json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do_PATCH = do_DELETE = answer

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Licensing service stand-in that refuses every key.")
    parser.add_argument("--port", type=int, default=5099)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Refusing)
    print(f"refusing licensing stand-in on http://127.0.0.1:{server.server_address[1]}/", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
