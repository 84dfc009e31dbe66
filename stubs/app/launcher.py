"""Stand-in for the Jaldalin player app (app\\launcher.py), with only what Jaldalin.exe relies on:
it writes <data>/instance.json with its loopback url and pid, answers GET /api/status with 200,
and runs until SIGTERM or Ctrl+C, then exits 0. <data> is found as the launcher finds it."""
import http.server
import json
import os
import signal
import sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200 if self.path == "/api/status" else 404)
        self.end_headers()

    def log_message(self, *args):
        pass


data = os.environ.get("KINO_DATA") or os.path.join(
    os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"), "Jaldalin")
server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
os.makedirs(data, exist_ok=True)
with open(os.path.join(data, "instance.json.tmp"), "w") as f:
    json.dump({"url": "http://127.0.0.1:%d/" % server.server_port, "pid": os.getpid()}, f)
os.replace(os.path.join(data, "instance.json.tmp"), os.path.join(data, "instance.json"))
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
