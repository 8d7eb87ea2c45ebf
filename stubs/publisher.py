#!/usr/bin/env python3
"""Stand-in for the publisher's release feed and keys, which the maker's servers would provide.

  publisher.py init DIR PRODUCT:NAME:CLAP ... [--http PORT]
      makes a sandbox at DIR (a full path): the isolated-root marker, a P-256 release key (its
      private PEM kept in DIR, outside the feed), and publisher.json. The licence key is made
      fresh and only its public half is written: no licence can ever be issued.
  publisher.py release DIR PRODUCT VERSION SRCDIR [--read-schema N] [--write-schema N] [--notes TEXT]
      packs SRCDIR's files with a package-manifest.json into feed/packages/<sha256>.zip and
      re-signs feed/catalogs/<PRODUCT>.json with the release added.

The feed is DIR/feed/, read as file:// or served with
  python3 -m http.server --bind 127.0.0.1 PORT --directory DIR/feed
Signatures are raw r||s, base64, over "galdevel-audio/{domain}/v1\\0" + payload.
"""
import argparse
import base64
import datetime
import hashlib
import io
import json
import os
import sys
import zipfile

from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec
from cryptography.hazmat.primitives.asymmetric.utils import decode_dss_signature

RELEASE_KEY = "release-key.pem"


def public_pem(key):
    return key.public_key().public_bytes(
        serialization.Encoding.PEM, serialization.PublicFormat.SubjectPublicKeyInfo).decode()


def key_id(kind, key):
    return kind + "-" + hashlib.sha256(public_pem(key).encode()).hexdigest()[:16]


def sign(key, domain, payload):
    der = key.sign(b"galdevel-audio/" + domain.encode() + b"/v1\0" + payload, ec.ECDSA(hashes.SHA256()))
    r, s = decode_dss_signature(der)
    return base64.b64encode(r.to_bytes(32, "big") + s.to_bytes(32, "big")).decode()


def envelope(key, domain, document):
    payload = json.dumps(document, separators=(",", ":")).encode()
    return {"keyId": key_id("release", key), "payload": base64.b64encode(payload).decode(),
            "signature": sign(key, domain, payload)}


def version_key(v):
    return tuple(int(x) for x in v.split("."))


def init(args):
    root = args.dir
    if not os.path.isabs(root):
        sys.exit("DIR must be a full path")
    os.makedirs(os.path.join(root, "feed", "catalogs"), exist_ok=True)
    os.makedirs(os.path.join(root, "feed", "packages"), exist_ok=True)
    with open(os.path.join(root, ".galdevel-test-root"), "w") as f:
        f.write("galdevel-isolated/1\n")
    release = ec.generate_private_key(ec.SECP256R1())
    with open(os.path.join(root, RELEASE_KEY), "wb") as f:
        f.write(release.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                                      serialization.NoEncryption()))
    licence = ec.generate_private_key(ec.SECP256R1())   # only its public half leaves this function
    products = []
    for spec in args.products:
        pid, name, clap = spec.split(":", 2)
        products.append({"id": pid, "name": name,
                         "adapter": "overpass" if pid == "audio.galdevel.overpass" else "clap", "clap": clap})
    feed = (f"http://127.0.0.1:{args.http}/" if args.http
            else "file://" + os.path.join(root, "feed").replace(os.sep, "/") + "/")
    settings = {"feed": feed,
                "releaseKeys": {key_id("release", release): public_pem(release)},
                "licenceKeys": {key_id("licence", licence): public_pem(licence)},
                "products": products}
    with open(os.path.join(root, "publisher.json"), "w") as f:
        json.dump(settings, f, indent=2)
    print(os.path.join(root, "publisher.json"))


def package(src):
    files = sorted(os.path.relpath(os.path.join(d, n), src).replace(os.sep, "/")
                   for d, _, names in os.walk(src) for n in names)
    if not files:
        sys.exit("SRCDIR holds no files")
    buffer = io.BytesIO()
    manifest = {"schemaVersion": 1, "files": []}
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as z:
        for path in files:
            with open(os.path.join(src, path), "rb") as f:
                data = f.read()
            manifest["files"].append({"path": path, "sha256": hashlib.sha256(data).hexdigest()})
            entry = zipfile.ZipInfo(path, date_time=(2026, 1, 1, 0, 0, 0))
            entry.external_attr = 0o100644 << 16
            z.writestr(entry, data, zipfile.ZIP_DEFLATED)
        entry = zipfile.ZipInfo("package-manifest.json", date_time=(2026, 1, 1, 0, 0, 0))
        entry.external_attr = 0o100644 << 16
        z.writestr(entry, json.dumps(manifest, indent=2), zipfile.ZIP_DEFLATED)
    return buffer.getvalue()


def release(args):
    root = args.dir
    with open(os.path.join(root, RELEASE_KEY), "rb") as f:
        key = serialization.load_pem_private_key(f.read(), None)
    archive = package(args.src)
    digest = hashlib.sha256(archive).hexdigest()
    with open(os.path.join(root, "feed", "packages", digest + ".zip"), "wb") as f:
        f.write(archive)
    path = os.path.join(root, "feed", "catalogs", args.product + ".json")
    releases, sequence = [], 0
    if os.path.exists(path):
        with open(path) as f:
            last = json.loads(base64.b64decode(json.load(f)["payload"]))
        releases, sequence = last["releases"], last["sequence"]
    if any(r["version"] == args.version for r in releases):
        sys.exit("version already released")
    now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
    descriptor = "\n".join([args.product, args.version, digest, str(len(archive))]).encode()
    releases.append({
        "version": args.version, "date": now.isoformat(), "notes": args.notes or f"Release {args.version}.",
        "compatibility": {"platform": "windows-x64", "minimumManager": "1.0.0",
                          "readSchema": args.read_schema, "writeSchema": args.write_schema,
                          "notes": f"Reads project schemas 1 to {args.read_schema}."},
        "bytes": len(archive), "sha256": digest, "package": "packages/" + digest + ".zip",
        "packageKeyId": key_id("release", key), "packageSignature": sign(key, "package", descriptor)})
    catalog = {"schema": 1, "product": args.product, "sequence": sequence + 1,
               "expires": (now + datetime.timedelta(days=90)).isoformat(),
               "latest": max((r["version"] for r in releases), key=version_key), "releases": releases}
    with open(path, "w") as f:
        json.dump(envelope(key, "catalog", catalog), f)
    print(json.dumps({"version": args.version, "sha256": digest, "bytes": len(archive)}))


def main():
    parser = argparse.ArgumentParser(description="Publisher and release-feed stand-in.")
    commands = parser.add_subparsers(dest="command", required=True)
    p = commands.add_parser("init")
    p.add_argument("dir")
    p.add_argument("products", nargs="+", metavar="PRODUCT:NAME:CLAP")
    p.add_argument("--http", type=int, metavar="PORT")
    p.set_defaults(run=init)
    p = commands.add_parser("release")
    p.add_argument("dir")
    p.add_argument("product")
    p.add_argument("version")
    p.add_argument("src")
    p.add_argument("--read-schema", type=int, default=1)
    p.add_argument("--write-schema", type=int, default=1)
    p.add_argument("--notes")
    p.set_defaults(run=release)
    args = parser.parse_args()
    args.run(args)


if __name__ == "__main__":
    main()
