#!/usr/bin/env bash
# Tests of the installer, each through the built installer as stubs/calistir.sh starts it.
# Run as root under a display: xvfb-run -a bash tests/test.sh
set -u
kok=$(cd "$(dirname "$0")/.." && pwd)
gecici=$(mktemp -d)
kurulum=/SoldenorTeknoloji/DijitalMenu
dotnet build "$kok/src/OblaRel.csproj" -c Release -o "$gecici/bin" -v q -nologo >/dev/null || exit 1
mcs -out:"$gecici/SoldenorDijitalMenu.exe" "$kok/stubs/SoldenorDijitalMenu.cs" || exit 1
gecen=0 kalan=0

dogrula() { # description, then a command that must succeed
  local ad=$1; shift
  if "$@" >/dev/null 2>&1; then gecen=$((gecen + 1)); else kalan=$((kalan + 1)); echo "FAIL: $ad"; fi
}

sifirla() { # an empty install folder and a new home for each test
  rm -rf "$kurulum"; export HOME=$(mktemp -d -p "$gecici")
}

paket() { # folder, version: a package folder with surum.json and the menu stand-in
  mkdir -p "$1"; echo "{\"surum\": \"$2\"}" > "$1/surum.json"
  cp "$gecici/SoldenorDijitalMenu.exe" "$1/"
}

calistir() { # installer: runs it, closing each message box; sets kutular to their count
  setsid bash "$kok/stubs/calistir.sh" "$1" >/dev/null 2>&1 &
  local pid=$! son=$((SECONDS + 120)) id
  kutular=0
  while kill -0 "$pid" 2>/dev/null && [ "$SECONDS" -lt "$son" ]; do
    id=$(xdotool search --onlyvisible --name 'SOLDENOR Teknoloji' 2>/dev/null | head -1)
    if [ -n "$id" ]; then
      kutular=$((kutular + 1))
      while xdotool search --onlyvisible --name 'SOLDENOR Teknoloji' 2>/dev/null | grep -qx "$id"; do
        xdotool windowfocus --sync "$id" key Return 2>/dev/null; sleep 0.5
      done
    fi
    sleep 0.2
  done
  kill -- -"$pid" 2>/dev/null; wait "$pid" 2>/dev/null
}

acildi() { # the menu stand-in's log ends with a plain start (the final start is not waited for)
  for _ in $(seq 50); do [ "$(tail -n 1 "$kurulum/baslatmalar.log" 2>/dev/null)" = "[]" ] && return 0; sleep 0.2; done
  return 1
}

# Job 1: first install while an old copy runs and the old autostart value exists.
sifirla
paket "$gecici/p1" 1.2.0
mkdir -p "$gecici/p1/web" "$gecici/p1/veri"; echo menu > "$gecici/p1/web/index.html"; echo '{}' > "$gecici/p1/veri/ayar.json"
bash "$kok/stubs/paketle.sh" "$gecici/bin/OblaRel.exe" "$gecici/p1" "$gecici/k1.exe"
run="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
mkdir -p "$run"; echo '<values><value name="SOLDENOR Dijital Menu" type="string">x</value></values>' > "$run/values.xml"
cp /bin/sleep "$gecici/SoldenorDijitalMenu"; "$gecici/SoldenorDijitalMenu" 300 & eski=$!; disown
calistir "$gecici/k1.exe"
dogrula "first install: files copied" cmp "$gecici/p1/web/index.html" "$kurulum/web/index.html"
dogrula "first install: veri not copied" test ! -e "$kurulum/veri"
dogrula "first install: paket.sha256" test "$(cat "$kurulum/paket.sha256")" = "$(sha256sum < "$gecici/k1.exe" | cut -d' ' -f1)"
dogrula "first install: shortcut" grep -qx 'URL=file:///C:/SoldenorTeknoloji/DijitalMenu/SoldenorDijitalMenu.exe' "$HOME/Desktop/SOLDENOR Dijital Menü.url"
dogrula "first install: Run value deleted" bash -c "! grep -q 'SOLDENOR Dijital Menu' '$run/values.xml'"
dogrula "first install: service stopped" grep -qx 'stop SOLDENORDijitalMenu' "$HOME/soldenor-calisma/sc.exe.log"
dogrula "first install: menu started" acildi
dogrula "first install: service removed, then menu started" test "$(cat "$kurulum/baslatmalar.log")" = $'[--hizmet-kaldir]\n[]'
dogrula "first install: running copy stopped" bash -c "! kill -0 $eski"
dogrula "first install: one message box" test "$kutular" = 1
dogrula "first install: temp folder removed" test -z "$(ls "$HOME/soldenor-calisma/tmp-disk")"

kill "$eski" 2>/dev/null; rm -rf "$kurulum" "$gecici"
echo "$gecen passed, $kalan failed"
[ "$kalan" = 0 ]
