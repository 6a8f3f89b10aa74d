#!/usr/bin/env bash
# Starts the log service stand-in on 127.0.0.1:443 for this machine's runs: makes a certificate
# authority and a certificate for the service's host names, has the system (and so Wine) trust it,
# and points the host names at 127.0.0.1 in /etc/hosts. Prints the records file.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/../../out/log-service"
mkdir -p "$dir"
hosts=(client-logs.service.example client-logs.dev.service-dev.example client-logs.staging.service.example)
if [ ! -e "$dir/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Oblera test CA" -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=${hosts[0]}" -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
    printf 'subjectAltName=%s\n' "$(printf 'DNS:%s,' "${hosts[@]}" | sed 's/,$//')" > "$dir/san.ext"
    openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial -days 30 -extfile "$dir/san.ext" -out "$dir/server.crt" 2>/dev/null
fi
cp "$dir/ca.crt" /usr/local/share/ca-certificates/oblera-log-service.crt
update-ca-certificates >/dev/null 2>&1
for host in "${hosts[@]}"; do
    grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
: > "$dir/records.jsonl"
nohup python3 "$(dirname "$0")/log_service.py" "$dir/records.jsonl" "$dir/server.crt" "$dir/server.key" >/dev/null 2>&1 &
echo $! > "$dir/pid"
echo "$dir/records.jsonl"
