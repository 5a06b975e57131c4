#!/usr/bin/env bash
# Stands in for the release's third-party MariaDB download: packs this machine's own MariaDB
# (Debian's mariadb-server and mariadb-client) as a tarball laid out the way the launcher runs it
# from server/mariadb: bin/mariadbd, bin/mariadb, bin/mariadb-dump, bin/mariadb-install-db, the
# share files and plugins they read. The system's shared libraries are used as they are.
# Usage: pack-mariadb.sh OUT.tar.gz
set -euo pipefail
out=$(realpath -m "$1")
server=$(command -v mariadbd || echo /usr/sbin/mariadbd)
version=$("$server" --version | sed -E 's/.*Ver ([0-9.]+).*/\1/')
top="mariadb-$version-linux"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
root="$work/$top"
mkdir -p "$root/bin" "$root/sbin" "$root/share" "$root/lib/mysql"

cp "$server" "$root/bin/mariadbd"
for tool in mariadb mariadb-dump mariadb-install-db my_print_defaults resolveip; do
  cp "$(command -v $tool)" "$root/bin/$tool"
done
# mariadb-install-db runs the server from sbin under the folder given as --basedir.
ln -s ../bin/mariadbd "$root/sbin/mariadbd"
cp -r /usr/share/mysql "$root/share/mysql"
cp -r /usr/lib/mysql/plugin "$root/lib/mysql/plugin"

mkdir -p "$(dirname "$out")"
tar -C "$work" -czf "$out" "$top"
echo "$out"
