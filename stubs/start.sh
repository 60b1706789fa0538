#!/usr/bin/env bash
# Starts the program against the stand-ins: the configuration server (stubs/configdb) on
# 127.0.0.1:8000 and the drive (stubs/drive) at /dev/ttyS8 (COM9), with settings.ini pointing the
# server URL, the ping address and the port at them. Builds the program first when it is not built.
# DRIVE_ARGS passes options to the drive stand-in (e.g. DRIVE_ARGS="--hw-code 0x12");
# DRIVE_MEMORY names its memory file (default /tmp/drive-memory.bin). Run as root (the /dev link).
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/src/bin/Release/net48
exe=$out/Pelritro.Jaltelio.Commissining.App.exe
[ -f "$exe" ] || dotnet build "$root/src" -c Release
gcc -shared -fPIC -O2 -o "$out/libptyshim.so" "$root/stubs/drive/shim.c" -ldl
python3 "$root/stubs/configdb/build.py" "$root/stubs/configdb/out"

sh "$root/stubs/configdb/serve.sh" "$root/stubs/configdb/out" >/dev/null 2>&1 &
server=$!
python3 "$root/stubs/drive/drive.py" --link /dev/ttyS8 --memory "${DRIVE_MEMORY:-/tmp/drive-memory.bin}" ${DRIVE_ARGS:-} &
drive=$!
trap 'kill $server $drive 2>/dev/null' EXIT

python3 - "$out/settings.ini" <<'PY'
# Sets the stand-in entries in settings.ini, keeping every other line.
import re, sys
path = sys.argv[1]
wanted = {"Repository": {"Url": "http://127.0.0.1:8000/", "PingAddress": "127.0.0.1"}, "Communication": {"PortCom": "COM9"}}
try:
    lines = open(path, encoding="utf-8-sig").read().splitlines()
except FileNotFoundError:
    lines = []
for section, keys in wanted.items():
    head = [i for i, l in enumerate(lines) if l.strip().lower() == "[%s]" % section.lower()]
    if not head:
        lines += ["[%s]" % section]
        head = [len(lines) - 1]
    start = head[0] + 1
    end = next((i for i in range(start, len(lines)) if lines[i].strip().startswith("[")), len(lines))
    for key, value in keys.items():
        found = [i for i in range(start, end) if re.match(r"\s*%s\s*=" % key, lines[i], re.I)]
        if found:
            lines[found[0]] = "%s=%s" % (key, value)
        else:
            lines.insert(end, "%s=%s" % (key, value))
            end += 1
open(path, "w").write("\n".join(lines) + "\n")
PY

cd "$out"
MONO_IOMAP=all LD_PRELOAD="$out/libptyshim.so" mono "$exe"
# A change of Offline mode restarts the program in a new process: wait for that one too.
while pgrep -f "$exe" >/dev/null; do sleep 1; done
