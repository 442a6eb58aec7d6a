#!/usr/bin/env python3
"""Stand-in for the launcher's update server.

The real web host and the tool that publishes to it are not part of this code. This stand-in
publishes a folder of client files into a temporary folder of its own and serves it on 127.0.0.1
only, with Python's own HTTP server:

  manifest.json        version, clientExecutable, launchArguments, filesBaseUrl, files (path, url,
                       size, sha256), fullPackageUrl, fullPackageSize, fullPackageSha256,
                       obsoletePaths
  files/<path>         each client file
  client.zip           the full client package, built from the folder
  <launcher>.exe       optional: a launcher exe, and <launcher>.exe.sha256 as sha256sum writes it

Everything served is computed from the files given.

  python3 stubs/update_server.py CLIENT_DIR PORT [--obsolete PATH ...] [--launcher EXE]
      [--client-executable PATH] [--launch-arguments ARGS] [--version VERSION]
"""
import argparse
import functools
import hashlib
import http.server
import json
import os
import shutil
import tempfile
import urllib.parse
import zipfile


def sha256_of(path):
    digest = hashlib.sha256()
    with open(path, "rb") as handle:
        for block in iter(lambda: handle.read(1 << 20), b""):
            digest.update(block)
    return digest.hexdigest()


def publish(args, out_dir, base_url):
    files = []
    package = os.path.join(out_dir, "client.zip")
    with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as archive:
        for folder, subfolders, names in os.walk(args.client_dir):
            subfolders.sort()
            for name in sorted(names):
                source = os.path.join(folder, name)
                relative = os.path.relpath(source, args.client_dir).replace(os.sep, "/")
                target = os.path.join(out_dir, "files", relative)
                os.makedirs(os.path.dirname(target), exist_ok=True)
                shutil.copyfile(source, target)
                archive.write(source, relative)
                files.append({"path": relative, "url": urllib.parse.quote(relative),
                              "size": os.path.getsize(source), "sha256": sha256_of(source)})

    # Without --version, the version names the published files' contents.
    version = args.version or hashlib.sha256(json.dumps(files).encode()).hexdigest()[:12]
    manifest = {
        "version": version,
        "clientExecutable": args.client_executable,
        "launchArguments": args.launch_arguments,
        "filesBaseUrl": base_url + "files/",
        "files": files,
        "fullPackageUrl": base_url + "client.zip",
        "fullPackageSize": os.path.getsize(package),
        "fullPackageSha256": sha256_of(package),
        "obsoletePaths": args.obsolete,
    }
    with open(os.path.join(out_dir, "manifest.json"), "w", encoding="utf-8") as handle:
        json.dump(manifest, handle, indent=2)
    print(f"manifestUrl: {base_url}manifest.json (version {version}, {len(files)} files)")

    if args.launcher:
        name = os.path.basename(args.launcher)
        shutil.copyfile(args.launcher, os.path.join(out_dir, name))
        with open(os.path.join(out_dir, name + ".sha256"), "w", encoding="utf-8") as handle:
            handle.write(f"{sha256_of(args.launcher)}  {name}\n")
        print(f"launcherUrl: {base_url}{name}")
        print(f"launcherHashUrl: {base_url}{name}.sha256")


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the launcher's update server, on 127.0.0.1.")
    parser.add_argument("client_dir", help="folder of client files to publish")
    parser.add_argument("port", type=int)
    parser.add_argument("--obsolete", action="append", default=[], help="an obsoletePaths entry; repeatable")
    parser.add_argument("--launcher", help="a launcher exe to serve with its .sha256")
    parser.add_argument("--client-executable", default="rennovia-client.exe")
    parser.add_argument("--launch-arguments", default="")
    parser.add_argument("--version")
    args = parser.parse_args()

    out_dir = tempfile.mkdtemp(prefix="update-server-")
    base_url = f"http://127.0.0.1:{args.port}/"
    publish(args, out_dir, base_url)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=out_dir)
    with http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler) as server:
        print(f"serving {out_dir} on {base_url}")
        server.serve_forever()


if __name__ == "__main__":
    main()
