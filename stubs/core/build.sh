#!/bin/sh
# Builds the stand-in core (bravato-cpu.c) into BIN/data: its package <md5>.bak, packed as the
# Catalog unpacks it, and the cores catalog bravato.cores.db that offers it to the user, in the
# encoding Wire.Catalog reads. Also puts the 7za stand-in at BIN/tools/7za.exe.
set -e
bin=$(cd "$1" && pwd); src=$(cd "$(dirname "$0")" && pwd); work=$(mktemp -d); trap 'rm -rf "$work"' EXIT
mkdir -p "$work/bravatocpu" "$bin/data" "$bin/tools"
gcc -O2 -shared -fPIC -o "$work/bravatocpu/bravato.dll" "$src/bravato-cpu.c" -lpthread
gcc -O2 -DSTANDALONE -o "$work/bravatocpu/bravato-cpu" "$src/bravato-cpu.c" -lpthread
touch -d "2000-01-01 00:00:00" "$work/bravatocpu" "$work"/bravatocpu/*
(cd "$work" && 7za a -bd core.7z bravatocpu >/dev/null)
hash=$(md5sum "$work/core.7z" | cut -c1-32)
rm -f "$bin"/data/*.bak && cp "$work/core.7z" "$bin/data/$hash.bak"
cp "$src/../7za.exe" "$bin/tools/7za.exe" && chmod +x "$bin/tools/7za.exe"
python3 - "$hash" "$bin/data/bravato.cores.db" <<'PY'
import json, sys, zlib
core = {"corename": "bravatocpu_1.0", "corever": 1, "hash": sys.argv[1], "url": sys.argv[1] + ".bak",
        "coins": [{"name": "cpu", "exe": "{app}/exts/bravatocpu/bravato-cpu", "unit": "H/s",
                   "cmd": "`{exe}` -o {server} -u {wallet}[workerdot]{worker} {add}"}]}
data = bytearray(zlib.compress(json.dumps([core]).encode("utf-8")))
for i in range(1, 65): data[i] ^= i
open(sys.argv[2], "wb").write(data)
PY
