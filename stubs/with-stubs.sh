#!/usr/bin/env bash
# with-stubs.sh CMD [ARGS...]: runs one command with the program's network peers stood in for by
# RuleServer (stubs/RuleServer: rules over HTTPS, rule IPs 127.0.0.2-30, downloads, DNS, DoH).
# As root, in a private mount namespace (unshare -m), it binds a private copy of /etc over /etc:
# a fresh hosts, a resolv.conf naming 127.0.0.1 (RuleServer's DNS) and RuleServer's test CA among
# the trusted ones. So every name resolves to this machine and the machine's own /etc/hosts is
# never touched. It returns CMD's exit code.
# Build first, outside this script: `dotnet build TalmeLix.sln` (inside, no registry is reachable).
# WITH_STUBS_NO_DNS=1: RuleServer answers no DNS on port 53 (RULESERVER_NO_DNS=1).
# WITH_STUBS_LOG=FILE: keep RuleServer's output in FILE (default: shown only if it fails to start).
set -euo pipefail

if [ $# -eq 0 ]; then echo "usage: $0 CMD [ARGS...]" >&2; exit 2; fi
if [ "$(id -u)" -ne 0 ]; then echo "$0: must run as root (unshare -m, mount --bind)" >&2; exit 2; fi

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
dll="$here/RuleServer/bin/Debug/net10.0/RuleServer.dll"
if [ ! -f "$dll" ]; then
    dotnet build "$here/RuleServer" -nologo -v q >&2
fi

tmp="$(mktemp -d /tmp/with-stubs.XXXXXX)"
trap 'rm -rf "$tmp"' EXIT
cp -a /etc "$tmp/etc" 2>/dev/null || true
printf '127.0.0.1 localhost\n::1 localhost ip6-localhost ip6-loopback\n' > "$tmp/etc/hosts"
if [ -L "$tmp/etc/resolv.conf" ]; then rm -f "$tmp/etc/resolv.conf"; fi
printf 'nameserver 127.0.0.1\n' > "$tmp/etc/resolv.conf"

export WS_TMP="$tmp" WS_DLL="$dll" WS_LOG="${WITH_STUBS_LOG:-$tmp/ruleserver.log}"
export WS_NO_DNS="${WITH_STUBS_NO_DNS:-}"

set +e
unshare -m --propagation private bash -c '
set -eu
mount --bind "$WS_TMP/etc" /etc
no_dns=()
if [ "$WS_NO_DNS" = 1 ]; then no_dns=(--no-dns); fi
RULESERVER_CA="$WS_TMP/ca.pem" dotnet "$WS_DLL" "${no_dns[@]}" </dev/null >"$WS_LOG" 2>&1 &
pid=$!
trap "kill $pid 2>/dev/null; wait $pid 2>/dev/null || true" EXIT
for _ in $(seq 300); do
    if grep -q "RuleServer ready" "$WS_LOG" 2>/dev/null; then break; fi
    if ! kill -0 $pid 2>/dev/null; then break; fi
    sleep 0.1
done
if ! grep -q "RuleServer ready" "$WS_LOG" 2>/dev/null || [ ! -s "$WS_TMP/ca.pem" ]; then
    echo "with-stubs.sh: RuleServer did not start:" >&2; cat "$WS_LOG" >&2; exit 125
fi

certs=/etc/ssl/certs
mkdir -p "$certs"
touch "$certs/ca-certificates.crt"
cat "$WS_TMP/ca.pem" >> "$certs/ca-certificates.crt"
cp "$WS_TMP/ca.pem" "$certs/talmelix-ruleserver-ca.pem"
if command -v openssl >/dev/null; then
    h=$(openssl x509 -hash -noout -in "$WS_TMP/ca.pem")
    n=0; while [ -e "$certs/$h.$n" ]; do n=$((n+1)); done
    ln -s talmelix-ruleserver-ca.pem "$certs/$h.$n"
fi
export SSL_CERT_FILE="$certs/ca-certificates.crt" SSL_CERT_DIR="$certs"
unset WS_TMP WS_DLL WS_LOG WS_NO_DNS

set +e
"$@"
rc=$?
exit $rc
' with-stubs "$@"
rc=$?
exit $rc
