#!/usr/bin/env bash
# Tests of the installer, each through the built installer as stubs/calistir.sh starts it.
# Run as root under a display: xvfb-run -a bash tests/test.sh
set -u
kok=$(cd "$(dirname "$0")/.." && pwd)
gecici=$(mktemp -d)
kurulum=/SoldenorTeknoloji/DijitalMenu
dotnet build "$kok/src/OblaRel.csproj" -c Release -o "$gecici/bin" -v q -nologo >/dev/null || exit 1
mkdir -p "$gecici/p1/web" "$gecici/p1/veri"; mcs -out:"$gecici/p1/SoldenorDijitalMenu.exe" "$kok/stubs/SoldenorDijitalMenu.cs" || exit 1
gecen=0 kalan=0

dogrula() { # description, then a command that must succeed
  local ad=$1; shift
  if "$@" >/dev/null 2>&1; then gecen=$((gecen + 1)); else kalan=$((kalan + 1)); echo "FAIL: $ad"; fi
}

sifirla() { # an empty install folder and a new home for each test
  rm -rf "$kurulum"; export HOME=$(mktemp -d -p "$gecici")
}

calistir() { # installer: runs it, closing each message box; kutular gets their texts, one a line;
  # fails if the installer had to be stopped
  setsid bash "$kok/stubs/calistir.sh" "$1" >/dev/null 2>&1 &
  local pid=$! son=$((SECONDS + 120)) id
  kutular=
  while kill -0 "$pid" 2>/dev/null && [ "$SECONDS" -lt "$son" ]; do
    id=$(xdotool search --onlyvisible --name 'SOLDENOR Teknoloji' 2>/dev/null | head -1)
    if [ -n "$id" ]; then
      # A message box copies its text on Ctrl+C, the fourth line being the message.
      xdotool windowfocus --sync "$id" key ctrl+c; sleep 0.3
      kutular+="$(xclip -o -selection clipboard | sed -n 4p)"$'\n'
      while xdotool search --onlyvisible --name 'SOLDENOR Teknoloji' 2>/dev/null | grep -qx "$id"; do
        xdotool windowfocus --sync "$id" key Return 2>/dev/null; sleep 0.5
      done
    fi
    sleep 0.2
  done
  kill -0 "$pid" 2>/dev/null && { kill -- -"$pid"; return 1; }
  return 0
}

acildi() { # the menu stand-in's log ends with a plain start (the final start is not waited for)
  for _ in $(seq 50); do [ "$(tail -n 1 "$kurulum/baslatmalar.log" 2>/dev/null)" = "[]" ] && return 0; sleep 0.2; done
  return 1
}

tamam=$'Kurulum tamam. SOLDENOR Dijital Menü açılıyor.\n'
yok=$'Bu dosyanın içinde kurulum paketi yok.\n'

# Job 1: first install while an old copy runs and the old autostart value exists.
sifirla
echo '{"surum": "1.2.0"}' > "$gecici/p1/surum.json"; echo menu > "$gecici/p1/web/index.html"
echo '{}' > "$gecici/p1/veri/ayar.json"; echo x > "$gecici/p1/a..b.txt"
bash "$kok/stubs/paketle.sh" "$gecici/bin/OblaRel.exe" "$gecici/p1" "$gecici/k1.exe"
run="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
mkdir -p "$run"; echo '<values><value name="SOLDENOR Dijital Menu" type="string">x</value></values>' > "$run/values.xml"
cp /bin/sleep "$gecici/SoldenorDijitalMenu"; "$gecici/SoldenorDijitalMenu" 300 & eski=$!; disown
calistir "$gecici/k1.exe"
dogrula "first install: files copied" cmp "$gecici/p1/web/index.html" "$kurulum/web/index.html"
dogrula "first install: veri not copied" test ! -e "$kurulum/veri"
dogrula "first install: a path holding .. not copied" test ! -e "$kurulum/a..b.txt"
dogrula "first install: paket.sha256" test "$(cat "$kurulum/paket.sha256")" = "$(sha256sum < "$gecici/k1.exe" | cut -d' ' -f1)"
dogrula "first install: shortcut" grep -qx 'URL=file:///C:/SoldenorTeknoloji/DijitalMenu/SoldenorDijitalMenu.exe' "$HOME/Desktop/SOLDENOR Dijital Menü.url"
dogrula "first install: Run value deleted" bash -c "! grep -q 'SOLDENOR Dijital Menu' '$run/values.xml'"
dogrula "first install: service stopped" grep -qx 'stop SOLDENORDijitalMenu' "$HOME/soldenor-calisma/sc.exe.log"
dogrula "first install: menu started" acildi
dogrula "first install: service removed, then menu started" test "$(cat "$kurulum/baslatmalar.log")" = $'[--hizmet-kaldir]\n[]'
dogrula "first install: running copy stopped" bash -c "! kill -0 $eski"
dogrula "first install: one message box" test "$kutular" = "$tamam"
dogrula "first install: temp folder removed" test -z "$(ls "$HOME/soldenor-calisma/tmp-disk")"

# Job 2: update over an older version; the customer's veri stays.
echo '{"surum": "1.1.0"}' > "$kurulum/surum.json"; echo eski > "$kurulum/web/index.html"
mkdir -p "$kurulum/veri"; echo musteri > "$kurulum/veri/ayar.json"
calistir "$gecici/k1.exe"
dogrula "update: files overwritten" cmp "$gecici/p1/web/index.html" "$kurulum/web/index.html"
dogrula "update: veri untouched" grep -qx musteri "$kurulum/veri/ayar.json"
dogrula "update: one message box" test "$kutular" = $'Güncellendi. Menü ayarları ve Wolvox bağlantısı duruyor.\n'

# Job 3: the same version installed: nothing copied, checksum and shortcut refreshed, menu started.
echo degisti > "$kurulum/web/index.html"; rm "$kurulum/paket.sha256" "$kurulum/baslatmalar.log" "$HOME/Desktop/"*
calistir "$gecici/k1.exe"; bitti=$?
dogrula "same version: nothing copied" grep -qx degisti "$kurulum/web/index.html"
dogrula "same version: paket.sha256 written" test -s "$kurulum/paket.sha256"
dogrula "same version: shortcut written" test -s "$HOME/Desktop/SOLDENOR Dijital Menü.url"
dogrula "same version: menu started" acildi
dogrula "same version: no message box, ended by itself" test -z "$kutular" -a "$bitti" = 0

# An unreadable installed surum.json counts as a first install.
echo '{bozuk' > "$kurulum/surum.json"; echo eski > "$kurulum/web/index.html"
calistir "$gecici/k1.exe"
dogrula "unreadable surum.json: files copied" cmp "$gecici/p1/web/index.html" "$kurulum/web/index.html"
dogrula "unreadable surum.json: first install's box" test "$kutular" = "$tamam"

# Job 4: not a package: nothing appended, a length past the file's start, a zip without surum.json.
cp "$gecici/bin/OblaRel.exe" "$gecici/k2.exe"
perl -e 'print pack("q<", shift), "ERAHPK01"' $(($(stat -c %s "$gecici/k2.exe") + 1)) >> "$gecici/k2.exe"
mkdir -p "$gecici/p3"; echo x > "$gecici/p3/bilgi.txt"
bash "$kok/stubs/paketle.sh" "$gecici/bin/OblaRel.exe" "$gecici/p3" "$gecici/k3.exe"
for k in bin/OblaRel k2 k3; do
  sifirla; calistir "$gecici/$k.exe"
  dogrula "not a package ($k): warning" test "$kutular" = "$yok"
  dogrula "not a package ($k): nothing installed" test -z "$(ls -A "$kurulum")"
done

# Job 5: a package without SoldenorDijitalMenu.exe: the closing box, then the error box.
sifirla; mkdir -p "$gecici/p4"; echo '{"surum": "1.2.0"}' > "$gecici/p4/surum.json"
bash "$kok/stubs/paketle.sh" "$gecici/bin/OblaRel.exe" "$gecici/p4" "$gecici/k4.exe"
calistir "$gecici/k4.exe"
dogrula "no menu exe: two boxes" test "$kutular" = "$tamam"$'Menü penceresi pakette yok.\n'
dogrula "no menu exe: no shortcut" test ! -e "$HOME/Desktop/SOLDENOR Dijital Menü.url"

kill "$eski" 2>/dev/null; rm -rf "$kurulum" "$gecici"
echo "$gecen passed, $kalan failed"
[ "$kalan" = 0 ]
