#!/usr/bin/env bash
# Runner: stands in for the Windows PC the installer is made for. Mono takes
# C:\SoldenorTeknoloji\DijitalMenu as a folder name under the current folder, so the work folder
# $HOME/soldenor-calisma links it to /SoldenorTeknoloji/DijitalMenu; the temp folder is a
# `bindfs -p a+x` view of $HOME/soldenor-calisma/tmp-disk, since Windows needs no execute bit
# to start an unpacked exe; stubs/ on PATH serves sc.exe.
# Usage: stubs/calistir.sh <installer.exe>
set -euo pipefail
kurulum=$(realpath "$1")
stubs=$(cd "$(dirname "$0")" && pwd)
w="$HOME/soldenor-calisma"
mkdir -p /SoldenorTeknoloji/DijitalMenu "$w/C:" "$w/tmp-disk" "$w/tmp" "$HOME/Desktop"
ln -sfn /SoldenorTeknoloji "$w/C:/SoldenorTeknoloji"
ln -sfn /SoldenorTeknoloji/DijitalMenu "$w/C:\\SoldenorTeknoloji\\DijitalMenu"
bindfs -p a+x "$w/tmp-disk" "$w/tmp"
trap 'fusermount -u "$w/tmp"' EXIT
cd "$w"
TMPDIR="$w/tmp" PATH="$stubs:$PATH" mono "$kurulum"
