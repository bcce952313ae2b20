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
# The catalog is a zlib stream (one stored deflate block) of the JSON list, bytes 1-64 XORed with
# their index, as Wire.Catalog reads it.
cat > "$work/pack.c" <<'C'
#include <stdio.h>
int main(void) {
    static unsigned char json[65535], out[65600]; size_t n = fread(json, 1, sizeof json, stdin), k = 0;
    unsigned a = 1, b = 0; for (size_t i = 0; i < n; i++) { a = (a + json[i]) % 65521; b = (b + a) % 65521; }
    out[k++] = 0x78; out[k++] = 0x01; out[k++] = 1; out[k++] = n & 255; out[k++] = n >> 8; out[k++] = ~n & 255; out[k++] = (~n >> 8) & 255;
    for (size_t i = 0; i < n; i++) out[k++] = json[i];
    out[k++] = b >> 8; out[k++] = b & 255; out[k++] = a >> 8; out[k++] = a & 255;
    for (int i = 1; i <= 64 && i < (int)k; i++) out[i] ^= i;
    return fwrite(out, 1, k, stdout) != k;
}
C
gcc -o "$work/pack" "$work/pack.c"
printf '[{"corename":"bravatocpu_1.0","corever":1,"hash":"%s","url":"%s.bak","coins":[{"name":"cpu","exe":"{app}/exts/bravatocpu/bravato-cpu","unit":"H/s","cmd":"`{exe}` -o {server} -u {wallet}[workerdot]{worker} {add}"}]}]' "$hash" "$hash" | "$work/pack" > "$bin/data/bravato.cores.db"
