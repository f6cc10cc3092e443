#!/usr/bin/env bash
# Makes a test e.firma for the RalriRex API stand-in (stubs/RalriRexApi), to try ralrirex-mcp by hand:
# a DER .cer with the RFC in OID 2.5.4.45 and a PKCS#8 .key encrypted with the password, plus
# contrasena.txt, in CARPETA/RFC. Usage: stubs/crear-efirma.sh RFC CARPETA [CONTRASENA] [NOMBRE]
set -euo pipefail
rfc=${1:?RFC}; destino="${2:?CARPETA}/$rfc"; contrasena=${3:-12345678a}; nombre=${4:-CONTRIBUYENTE DE PRUEBA}
mkdir -p "$destino"
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -keyout "$tmp/llave.pem" -out "$tmp/cert.pem" \
  -subj "/CN=$nombre/2.5.4.45=$rfc" 2>/dev/null
openssl x509 -in "$tmp/cert.pem" -outform DER -out "$destino/$rfc.cer"
openssl pkcs8 -topk8 -v2 aes-256-cbc -in "$tmp/llave.pem" -outform DER -out "$destino/$rfc.key" -passout "pass:$contrasena"
printf '%s' "$contrasena" > "$destino/contrasena.txt"
echo "$destino"
