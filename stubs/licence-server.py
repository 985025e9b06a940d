#!/usr/bin/env python3
"""Stand-in for the Sellalix licence server, for local runs only. It always refuses the licence.

It listens on 127.0.0.1 at the port of ApiOrigin in src/App.config. /api/client/challenge gets a
fresh random challenge; /api/client/login, /heartbeat and /logout always get 403.
"""
import json, re, secrets
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path

config = (Path(__file__).resolve().parent.parent / "src" / "App.config").read_text()
port = int(re.search(r'key="ApiOrigin" value="http://127\.0\.0\.1:(\d+)"', config).group(1))
REFUSED = {"/api/client/login", "/api/client/heartbeat", "/api/client/logout"}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path == "/api/client/challenge":
            expires = datetime.now(timezone.utc) + timedelta(minutes=2)
            status, body = 200, {"data": {"challengeId": secrets.token_hex(16), "nonce": secrets.token_urlsafe(32),
                                          "expiresAt": expires.isoformat()}}
        elif self.path in REFUSED:
            status, body = 403, {"error": {"message": "이 계정에는 활성 라이선스가 없습니다."}}
        else:
            status, body = 404, {"error": {"message": "Not found"}}
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


print(f"licence-server stand-in on http://127.0.0.1:{port} (refuses every licence)", flush=True)
ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
