#!/usr/bin/env python3
"""Stand-in for Google Cloud Storage: answers the JSON-API calls that Google.Cloud.Storage.V1
makes (resumable upload, delete) and serves an object's bytes at its public URL
/{bucket}/{object} and at its signed URL (the same path with X-Goog-* parameters).
Objects are stored under stubs/storage/. Port from GCS_PORT (default 5026)."""
import gzip, json, mimetypes, os, re, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlparse

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "storage")
SESSIONS = {}


def path_of(bucket, name):
    full = os.path.normpath(os.path.join(ROOT, bucket, name))
    if not full.startswith(os.path.join(ROOT, bucket) + os.sep):
        raise ValueError(name)
    return full


class Handler(BaseHTTPRequestHandler):
    def parts(self):
        url = urlparse(self.path)
        return url.path, {k: v[0] for k, v in parse_qs(url.query).items()}

    def body(self):
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        return gzip.decompress(data) if self.headers.get("Content-Encoding") == "gzip" else data

    def do_POST(self):
        path, query = self.parts()
        m = re.fullmatch(r"/upload/storage/v1/b/([^/]+)/o", path)
        if not m:
            return self.answer(404, {"error": {"code": 404, "message": "not found"}})
        body = self.body()
        bucket = m.group(1)
        if query.get("uploadType") == "media":
            return self.store(bucket, query["name"], body)
        meta = json.loads(body or b"{}")
        upload_id = uuid.uuid4().hex
        SESSIONS[upload_id] = (bucket, meta.get("name") or query.get("name"), bytearray())
        host = self.headers.get("Host")
        self.answer(200, None, {"Location": f"http://{host}{path}?uploadType=resumable&upload_id={upload_id}"})

    def do_PUT(self):
        path, query = self.parts()
        session = SESSIONS.get(query.get("upload_id", ""))
        if session is None:
            return self.answer(404, {"error": {"code": 404, "message": "no upload session"}})
        bucket, name, data = session
        data += self.body()
        total = (self.headers.get("Content-Range") or "").rsplit("/", 1)[-1]
        if total.isdigit() and len(data) >= int(total):
            del SESSIONS[query["upload_id"]]
            return self.store(bucket, name, bytes(data))
        self.answer(308, None, {"Range": f"bytes=0-{len(data) - 1}"} if data else {})

    def store(self, bucket, name, data):
        full = path_of(bucket, name)
        os.makedirs(os.path.dirname(full), exist_ok=True)
        with open(full, "wb") as f:
            f.write(data)
        self.answer(200, {"kind": "storage#object", "bucket": bucket, "name": name, "size": str(len(data)),
                          "id": f"{bucket}/{name}", "selfLink": f"/storage/v1/b/{bucket}/o/{quote(name, safe='')}"})

    def do_DELETE(self):
        path, _ = self.parts()
        m = re.fullmatch(r"/storage/v1/b/([^/]+)/o/(.+)", path)
        full = m and path_of(m.group(1), unquote(m.group(2)))
        if not full or not os.path.isfile(full):
            return self.answer(404, {"error": {"code": 404, "message": "No such object"}})
        os.remove(full)
        self.answer(204, None)

    def do_GET(self):
        path, _ = self.parts()
        bucket, _, name = path.lstrip("/").partition("/")
        try:
            full = path_of(bucket, unquote(name))
        except ValueError:
            full = None
        if not full or not os.path.isfile(full):
            return self.answer(404, {"error": {"code": 404, "message": "No such object"}})
        with open(full, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", mimetypes.guess_type(full)[0] or "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def answer(self, code, body, headers=None):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(code)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("GCS_PORT", "5026"))), Handler).serve_forever()
