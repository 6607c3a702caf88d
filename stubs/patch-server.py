#!/usr/bin/env python3
"""Stand-in for the patch server, which is a plain static web server.

Writes manifest.json for FOLDER (Path, Size and SHA-256 of each file, computed from the files;
BaseUrl pointing at this server; a Launcher entry with LAUNCHER_VERSION when the folder holds
"DrataZa Launcher.exe"), then serves FOLDER on 127.0.0.1:PORT.

Usage: patch-server.py FOLDER [PORT] [LAUNCHER_VERSION]
"""
import functools
import hashlib
import http.server
import json
import os
import sys
import urllib.parse

LAUNCHER = "DrataZa Launcher.exe"

folder = os.path.abspath(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8000
launcher_version = sys.argv[3] if len(sys.argv) > 3 else "1.0.0"
base_url = f"http://127.0.0.1:{port}/"


def entry(path):
    with open(os.path.join(folder, path), "rb") as data:
        content = data.read()
    return {"Path": path, "Size": len(content), "Sha256": hashlib.sha256(content).hexdigest()}


paths = sorted(
    os.path.relpath(os.path.join(root, name), folder).replace(os.sep, "/")
    for root, _, names in os.walk(folder)
    for name in names
)
manifest = {"Version": "1", "BaseUrl": base_url, "Launcher": None, "Files": []}
for path in paths:
    if path == "manifest.json":
        continue
    if path == LAUNCHER:
        manifest["Launcher"] = dict(entry(path), Version=launcher_version, Url=base_url + urllib.parse.quote(path))
    else:
        manifest["Files"].append(entry(path))
with open(os.path.join(folder, "manifest.json"), "w") as out:
    json.dump(manifest, out, indent=2)

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
print(f"Serving {folder} at {base_url}manifest.json", flush=True)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
