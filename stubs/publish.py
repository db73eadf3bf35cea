#!/usr/bin/env python3
"""Stand-in for the patch server's publishing step (the real server is a file bucket on the
internet). Writes FOLDER/manifest.json for the folder of game files: each file's path (with '/'),
size and SHA-256, the version and notes given, buildTime, the totals, and updaterSha256 and
updaterSize when the updater (TorraVan.exe) lies at the folder's root; that file is the updater,
not a game file. Serve the folder with: python3 -m http.server PORT --bind 127.0.0.1 --directory FOLDER

usage: publish.py FOLDER VERSION [NOTES]"""
import hashlib, json, os, sys, time

UPDATER = "TorraVan.exe"


def sha256(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for chunk in iter(lambda: f.read(1 << 20), b""):
            h.update(chunk)
    return h.hexdigest()


def publish(folder, version, notes=""):
    files = []
    for root, _, names in os.walk(folder):
        for name in names:
            full = os.path.join(root, name)
            rel = os.path.relpath(full, folder).replace(os.sep, "/")
            if rel in ("manifest.json", UPDATER):
                continue
            files.append({"path": rel, "sha256": sha256(full), "size": os.path.getsize(full)})
    files.sort(key=lambda f: f["path"])
    manifest = {"version": version, "buildTime": int(time.time()), "notes": notes,
                "totalFiles": len(files), "totalBytes": sum(f["size"] for f in files), "files": files}
    updater = os.path.join(folder, UPDATER)
    if os.path.isfile(updater):
        manifest["updaterSha256"] = sha256(updater)
        manifest["updaterSize"] = os.path.getsize(updater)
    with open(os.path.join(folder, "manifest.json"), "w", encoding="utf-8") as f:
        json.dump(manifest, f, ensure_ascii=False, indent=1)
    return manifest


if __name__ == "__main__":
    if len(sys.argv) < 3:
        sys.exit(__doc__)
    m = publish(sys.argv[1], sys.argv[2], sys.argv[3] if len(sys.argv) > 3 else "")
    print("published %s: %d files, %d bytes" % (m["version"], m["totalFiles"], m["totalBytes"]))
