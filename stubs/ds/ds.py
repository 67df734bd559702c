#!/usr/bin/env python3
"""Stand-in for the security DS DB (process ds_0) that the NETCO Intercom Hub signs users in against.

python3 stubs/ds/ds.py [--port 8103] [--name ds_0] [--users stubs/ds/users.json]

Serves POSTed JSON on 127.0.0.1: "user.read" answers the user with its group object in grp_id
("read": [] when unknown), "user.update" changes the password it holds in memory. A request whose
ich-dst header names another process is refused with status "error".
"""
import argparse
import json
import threading
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    parser = argparse.ArgumentParser(description="security DS DB stand-in")
    parser.add_argument("--port", type=int, default=8103)
    parser.add_argument("--name", default="ds_0")
    parser.add_argument("--users", default="stubs/ds/users.json")
    args = parser.parse_args()
    with open(args.users, encoding="utf-8") as f:
        data = json.load(f)
    groups = {g["_id"]: g for g in data["groups"]}
    users = {u["username"]: u for u in data["users"]}
    lock = threading.Lock()

    def answer(request):
        reply = {"verb": request.get("verb", ""), "verbattr": request.get("verbattr", ""), "status": "ok",
                 "ts": datetime.now().strftime("%Y-%m-%d %H:%M:%S.%f")[:-3], "error": ""}
        user = users.get(request.get("username", ""))
        if reply["verb"] == "user.read":
            reply["read"] = [dict(user, grp_id=groups.get(user["grp_id"], {}))] if user else []
        elif reply["verb"] == "user.update" and user and request.get("password"):
            user["password"] = request["password"]
        else:
            reply.update(status="error", error="unknown user or verb")
        return reply

    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
            dst = self.headers.get("ich-dst")
            try:
                request = json.loads(body.decode("utf-8"))
            except ValueError:
                request = None
            if dst is not None and dst != args.name:
                reply = {"status": "error", "error": "ich-dst '%s' is not this process '%s'" % (dst, args.name)}
            elif not isinstance(request, dict):
                reply = {"status": "error", "error": "request is not a JSON object"}
            else:
                with lock:
                    reply = answer(request)
            out = json.dumps(reply).encode("utf-8")
            self.send_response(200)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(out)))
            if dst is not None:
                self.send_header("ich-src", args.name)
                self.send_header("ich-dst", self.headers.get("ich-src", ""))
            self.end_headers()
            self.wfile.write(out)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("%s listening on http://127.0.0.1:%d/" % (args.name, args.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
