#!/usr/bin/env python3
"""Stand-in for SendGrid's mail API (v3): accepts POST /v3/mail/send and writes each
message as a JSON file to stubs/outbox/. Port from SENDGRID_PORT (default 5025)."""
import json, os, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OUTBOX = os.path.join(os.path.dirname(os.path.abspath(__file__)), "outbox")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path.rstrip("/") != "/v3/mail/send":
            return self.answer(404, {"errors": [{"message": "not found"}]})
        try:
            mail = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            to = [t["email"] for p in mail["personalizations"] for t in p["to"]]
        except (ValueError, KeyError, TypeError):
            return self.answer(400, {"errors": [{"message": "bad request"}]})
        if not all(to):
            return self.answer(400, {"errors": [{"message": "empty recipient"}]})
        os.makedirs(OUTBOX, exist_ok=True)
        name = f"{time.time():.6f}-{uuid.uuid4().hex[:8]}.json"
        with open(os.path.join(OUTBOX, name), "w") as f:
            json.dump({"to": to, "from": mail.get("from", {}).get("email"), "subject": mail.get("subject") or mail["personalizations"][0].get("subject"),
                       "html": next((c["value"] for c in mail.get("content", []) if c["type"] == "text/html"), "")}, f)
        self.answer(202, None)

    def answer(self, code, body):
        self.send_response(code)
        data = json.dumps(body).encode() if body is not None else b""
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("SENDGRID_PORT", "5025"))), Handler).serve_forever()
