#!/usr/bin/env bash
# Packer: zips a package folder and appends it to a copy of the built installer, behind the
# 16-byte trailer (Int64 zip length, little-endian, then ASCII "ERAHPK01").
# Usage: stubs/paketle.sh <installer.exe> <package folder> <output.exe>
set -euo pipefail
zip=$(mktemp -u --suffix=.zip)
(cd "$2" && zip -qr "$zip" .)
cp "$1" "$3"
cat "$zip" >> "$3"
perl -e 'print pack("q<", shift), "ERAHPK01"' "$(stat -c %s "$zip")" >> "$3"
rm -f "$zip"
