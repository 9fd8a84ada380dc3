#!/usr/bin/env bash
# Stand-in for the patch server's publishing side (the real server is not part
# of this project). Lays out a folder of game files as release VERSION under
# WEBROOT the way Patcher reads it:
#   zpatch/version.txt                  the newest version
#   zpatch/manifest-VERSION.txt.gz      "#zpatch-manifest 1", then <sha256>\t<size>\t<path>
#   zpatch/files/<first two hex>/<sha256>  each file's bytes, by content
# Usage: publish.sh RELEASE_FOLDER VERSION WEBROOT
set -euo pipefail
[ $# -eq 3 ] || { echo "usage: $0 RELEASE_FOLDER VERSION WEBROOT" >&2; exit 2; }
src=$1 version=$2 out=$3/zpatch

mkdir -p "$out/files"
manifest=$(mktemp)
trap 'rm -f "$manifest"' EXIT
printf '#zpatch-manifest 1\n' > "$manifest"
( cd "$src" && find . -type f -printf '%P\n' | LC_ALL=C sort ) | while IFS= read -r rel; do
    hash=$(sha256sum "$src/$rel" | cut -d' ' -f1)
    size=$(stat -c %s "$src/$rel")
    mkdir -p "$out/files/${hash:0:2}"
    cp "$src/$rel" "$out/files/${hash:0:2}/$hash"
    printf '%s\t%s\t%s\n' "$hash" "$size" "$rel" >> "$manifest"
done
gzip -c "$manifest" > "$out/manifest-$version.txt.gz"
printf '%s\n' "$version" > "$out/version.txt"
chmod -R a+rX "$out"
