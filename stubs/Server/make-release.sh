#!/usr/bin/env bash
# Stands in for the game's release (on GitHub and its mirror): builds a release folder the
# launcher reads with --source DIR: manifest-linux.json with each download's real size and
# SHA-256 and each package's files, the package zips (the stand-in servers and tools, the
# schemas, the world, the stand-in game with VERSION) and the MariaDB tarball (pack-mariadb.sh).
# Usage: make-release.sh OUTDIR [VERSION] [LAUNCHER_DIR]
# LAUNCHER_DIR, a published ElvoBex folder, becomes the release's "launcher" package.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=$(realpath -m "$1")
version=${2:-1.0.0}
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

dotnet publish "$here/ServerStandIns.csproj" -c Release -o "$work/bin" --nologo -v q -p:DebugType=none >&2

# One copy of the program in FOLDER for each NAME; what it does follows the name it runs under.
programs() {
  local folder=$1; shift
  mkdir -p "$folder"
  cp -r "$work/bin/." "$folder/"
  for name in "$@"; do cp "$folder/ServerStandIns" "$folder/$name"; done
  rm "$folder/ServerStandIns"
}

pkg="$work/packages"
run="$pkg/server/server/run"
programs "$run" mangosd realmd
programs "$run/Extractors" MapExtractor VMapExtractor VMapAssembler MoveMapGenerator
echo '{}' > "$run/Extractors/config.json"
: > "$run/Extractors/offmesh.txt"

mkdir -p "$pkg/database/config" "$pkg/database/server/sql" "$pkg/world-db/server/sql"
cp "$here/sql/create-databases.sql" "$pkg/database/config/"
cp -r "$here/sql/logon.sql" "$here/sql/logs.sql" "$here/sql/characters.sql" "$here/sql/migrations" "$pkg/database/server/sql/"
cp "$here/sql/world.sql" "$pkg/world-db/server/sql/"

programs "$pkg/game" DalteNor.x86_64
echo "$version" > "$pkg/game/VERSION"
if [ -n "${3:-}" ]; then mkdir -p "$pkg/launcher" && cp -r "$3/." "$pkg/launcher/"; fi

mkdir -p "$out"
tarball=$("$here/pack-mariadb.sh" "$out/mariadb-linux.tar.gz")

python3 - "$pkg" "$out" "$version" "$tarball" <<'PY'
import hashlib, json, os, sys, zipfile
pkg, out, version, tarball = sys.argv[1:]
url = lambda name: f"https://release.invalid/v{version}/{name}"
def sha(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""): h.update(block)
    return h.hexdigest()
packages = []
for name in sorted(os.listdir(pkg)):
    root, files = os.path.join(pkg, name), []
    zip_path = os.path.join(out, name + ".zip")
    with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as z:
        for folder, _, names in sorted(os.walk(root)):
            for n in sorted(names):
                full = os.path.join(folder, n)
                rel = os.path.relpath(full, root).replace(os.sep, "/")
                z.write(full, rel)
                files.append({"path": rel, "size": os.path.getsize(full), "sha256": sha(full)})
    content = hashlib.sha256("".join(f"{f['path']}:{f['sha256']}\n" for f in files).encode()).hexdigest()
    packages.append({"name": name, "url": url(name + ".zip"), "sha256": sha(zip_path),
                     "size": os.path.getsize(zip_path), "contentHash": content,
                     "release": f"v{version}", "files": files})
manifest = {
    "version": version,
    "realmName": "DalteNor",
    "releaseNotes": [{"version": version, "notes": "The stand-in release."}],
    "packages": packages,
    "thirdParty": [{"name": "MariaDB", "url": url(os.path.basename(tarball)), "sha256": sha(tarball),
                    "size": os.path.getsize(tarball),
                    "install": {"unzipTo": "server/mariadb", "stripTopFolder": True}}],
    "navTiles": [{"name": "Starting zones", "maps": {"0": ["32,32"], "1": "all"}}],
}
with open(os.path.join(out, "manifest-linux.json"), "w") as f:
    json.dump(manifest, f, indent=2)
PY
echo "$out"
