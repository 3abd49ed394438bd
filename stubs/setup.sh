#!/usr/bin/env bash
# Set-up for the stand-in of the vendor's web service (stubs/server.py), run as root; safe to run
# again. Makes a local CA and a certificate for the service's four host names (kept out of git in
# stubs/certs), installs the CA (Debian's Mono takes it into its own store through the
# update-ca-certificates hook) and maps the four names to this machine in /etc/hosts. Each CA gets
# a subject of its own: Mono's store files certificates by subject hash, and a new CA under an old
# subject would be dropped with the one it replaces.
set -euo pipefail
cd "$(dirname "$0")"
names="www.garlevan.com www.garlevan.example www.vendor.example www.clinic-service.example"
mkdir -p certs
if [ ! -f certs/server.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=PridaNor stand-in CA $(date +%s%N)" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout certs/ca.key -out certs/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=www.garlevan.com" -keyout certs/server.key -out certs/server.csr 2>/dev/null
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$(printf 'DNS:%s,' $names | sed 's/,$//')" > certs/server.ext
  openssl x509 -req -in certs/server.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial -days 3650 \
    -extfile certs/server.ext -out certs/server.crt 2>/dev/null
  cat certs/server.crt certs/server.key > certs/server.pem
fi
if ! cmp -s certs/ca.crt /usr/local/share/ca-certificates/pridanor-stand-in.crt; then
  cp certs/ca.crt /usr/local/share/ca-certificates/pridanor-stand-in.crt
  update-ca-certificates >/dev/null
fi
grep -q "www.clinic-service.example" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts
