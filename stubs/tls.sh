#!/bin/sh
# Makes, for one run, the certificates a stand-in server needs for TLS and has Mono trust them:
# a certificate authority and a certificate for localhost and 127.0.0.1 signed by it, in DIR
# (ca.crt; server.crt, server.key and server.pfx, the PFX without password), and a Mono certificate
# store of the run's own, DIR/config/.mono, that trusts the authority. A program trusts it when run
# with XDG_CONFIG_HOME=DIR/config; the store links the user's Mono key pairs, so what the programs
# keep with DPAPI (mail_password, ...) reads the same with or without it. Usage:
#   sh stubs/tls.sh DIR && export XDG_CONFIG_HOME=DIR/config
set -e
dir=$(mkdir -p "$1" && cd "$1" && pwd); cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=Bravato run CA" -keyout ca.key -out ca.crt \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\nkeyUsage=critical,digitalSignature,keyEncipherment\nbasicConstraints=CA:FALSE\n' > server.ext
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 2 -extfile server.ext -out server.crt 2>/dev/null
openssl pkcs12 -export -in server.crt -inkey server.key -certfile ca.crt -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out server.pfx
XDG_CONFIG_HOME="$dir/config" cert-sync --quiet --user ca.crt
keys="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/keypairs"; mkdir -p "$keys"; ln -sfn "$keys" config/.mono/keypairs
