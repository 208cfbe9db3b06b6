"""Stand-in for the vendor portal that hands out installer download links (EndUserAPI).

python3 portal.py PORT INSTALLERS_FOLDER LOGIN PASSWORD serves on 127.0.0.1:PORT:
- POST /EndUserAPI/api/GetBuildsUrls with JSON {"Login", "Password"}: when both match, 200 and a
  JSON list of builds, one for each file of the folder; otherwise 401.
- GET /<file name>: that file of the folder.
"""
import json
import os
import sys
from http.server import HTTPServer, BaseHTTPRequestHandler

port, folder, login, password = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]


class Portal(BaseHTTPRequestHandler):
    def send(self, status, body=b"", content_type="application/octet-stream"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass

    def do_POST(self):
        if self.path != "/EndUserAPI/api/GetBuildsUrls":
            return self.send(404)
        try:
            credentials = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            return self.send(400)
        if credentials.get("Login") != login or credentials.get("Password") != password:
            return self.send(401)
        builds = [{"BuildVersion": "1.0", "BuildType": 0, "ApplicationId": name.split("-", 1)[0],
                   "DownloadLink": f"http://127.0.0.1:{port}/{name}"} for name in sorted(os.listdir(folder))]
        self.send(200, json.dumps(builds).encode(), "application/json")

    def do_GET(self):
        name = self.path.lstrip("/")
        path = os.path.join(folder, name)
        if name not in os.listdir(folder):
            return self.send(404)
        with open(path, "rb") as installer:
            self.send(200, installer.read())


HTTPServer(("127.0.0.1", port), Portal).serve_forever()
