#!/usr/bin/env python3
"""Stand-in for the Codex usage service: local HTTP on 127.0.0.1 answering GET <any path> with
the usage of the account whose bearer token is sent. Computed from the "codex" part of a ledger of
usage events (--ledger, default ledger.json beside this file): used percent per window, reset
times, credits left. --port 0 picks a free port; the first line printed names the usage URL.
Usage: codex_usage_service.py [--ledger FILE] [--port N]"""
import argparse
import json
import os
import sys
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, HTTPServer

HERE = os.path.dirname(os.path.realpath(__file__))
sys.path.insert(0, HERE)
import ledger  # noqa: E402


def answer(book, token, now):
    account = next((a for a in book["accounts"] if a["token"] == token), None)
    if account is None:
        return None
    events = [e for e in book["events"] if e["account_id"] == account["account_id"]]
    limits = {}
    for name, item in account["windows"].items():
        percent, resets = ledger.window(events, item["seconds"], item["capacity"], now)
        limits[name] = {"used_percent": percent, "limit_window_seconds": item["seconds"],
                        "reset_at": int(resets.timestamp())}
    left = max(0.0, float(account.get("credits", 0)) - sum(float(e.get("credits", 0)) for e in events))
    return {"account_id": account["account_id"], "plan_type": account.get("plan_type"), "rate_limit": limits,
            "credits": {"balance": left, "has_credits": left > 0, "unlimited": False}}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--ledger", default=os.path.join(HERE, "ledger.json"))
    parser.add_argument("--port", type=int, default=8791)
    options = parser.parse_args()

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            header = self.headers.get("Authorization", "")
            token = header[7:] if header.startswith("Bearer ") else None
            body = answer(ledger.load(options.ledger)["codex"], token, datetime.now(timezone.utc)) if token else None
            data = json.dumps(body if body else {"error": "unauthorized"}).encode()
            self.send_response(200 if body else 401)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def log_message(self, *args):
            pass

    server = HTTPServer(("127.0.0.1", options.port), Handler)
    print(f"http://127.0.0.1:{server.server_port}/usage", flush=True)
    server.serve_forever()


main()
