#!/usr/bin/env bash
# Starts the stand-ins for the alarm cloud in the background (see the README) and waits until
# each answers: the HTTPS services and the gateways (cloud/), NTP (Debian's chrony) and the VPN
# gateway (Debian's openvpn). Points the cloud's host names at them through /etc/hosts, makes
# Mono trust the stand-ins' test CA and registers the stand-in mail application.
# `stubs/start.sh stop` stops them.
# A gateway's events or commands ports can be set: EVENTS_A=110 stubs/start.sh leaves 505 closed.
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=/tmp/lormero-stubs
HTTPS=127.0.0.11 GATEWAY_A=127.0.0.12 GATEWAY_B=127.0.0.13 VPN=127.0.0.14 NTP=127.0.0.15

for pid in "$run"/*.pid; do
    [ -f "$pid" ] || continue
    kill "$(cat "$pid")" 2>/dev/null || continue
    while kill -0 "$(cat "$pid")" 2>/dev/null; do sleep 0.1; done
done
rm -rf "$run"
[ "$1" = stop ] && exit 0
mkdir -p "$run"

while read -r ip name; do
    grep -qE "[[:space:]]$name([[:space:]]|\$)" /etc/hosts || echo "$ip $name" >> /etc/hosts
done <<HOSTS
$HTTPS api.service.example
$HTTPS dns.service.example
$HTTPS api.alarmservice.example
$HTTPS www.alarmservice.example
$GATEWAY_A e.alarmservice.example
$GATEWAY_A m.gateway.example
$GATEWAY_B efire.service.example
$GATEWAY_B mfire.service.example
$VPN vpn.gateway.example
$NTP pool.ntp.org
HOSTS

cert-sync --quiet --user "$here/cloud/ca.crt"

# The stand-in mail application as this desktop's mailto: handler, and the shim that gets a
# mailto: URL from the program's mono process to xdg-open (see mail/mailto-shim.c).
apps=${XDG_DATA_HOME:-$HOME/.local/share}/applications
mkdir -p "$apps"
printf '[Desktop Entry]\nType=Application\nName=LormeRo stand-in mail application\nExec=%s %%u\nMimeType=x-scheme-handler/mailto;\nNoDisplay=true\n' \
    "$here/mail/mail.sh" > "$apps/lormero-mail.desktop"
xdg-mime default lormero-mail.desktop x-scheme-handler/mailto
gcc -shared -fPIC -O2 -o "$here/mail/mailto-shim.so" "$here/mail/mailto-shim.c" -ldl

dotnet build -v q -nologo "$here/cloud/LormeRoCloud.csproj" > "$run/build.log" || { cat "$run/build.log"; exit 1; }
(cd "$here/cloud" && exec dotnet bin/LormeRoCloud.dll "$HTTPS" \
    "$GATEWAY_A/00000000000000000000000000000000/${EVENTS_A-110,505}/${COMMANDS_A-143,506}" \
    "$GATEWAY_B/11111111111111111111111111111111/${EVENTS_B-110,505}/${COMMANDS_B-143,506}" \
    > "$run/cloud.log" 2>&1) & echo $! > "$run/cloud.pid"

cat > "$run/chrony.conf" <<CONF
port 123
bindaddress $NTP
allow 127.0.0.0/8
local stratum 10
cmdport 0
pidfile $run/chronyd.pid
CONF
chronyd -x -d -f "$run/chrony.conf" > "$run/chrony.log" 2>&1 & echo $! > "$run/chrony.pid"

openvpn --mode server --tls-server --proto tcp-server --local "$VPN" --port 444 --dev tun \
    --ca "$here/../src/Resources/ca.crt" --cert "$here/vpn/server.crt" --key "$here/vpn/server.key" \
    --dh none --tmp-dir "$run" --script-security 2 --auth-user-pass-verify /bin/false via-file \
    > "$run/openvpn.log" 2>&1 & echo $! > "$run/openvpn.pid"

# Listening sockets, as /proc/net shows them: address:port in hex, no peer, state listening.
listening() {
    local state; [ "$1" = tcp ] && state=0A || state=07
    grep -qi "$(printf '%02X%02X%02X%02X:%04X 00000000:0000 %s' $(echo "${2//./ }" | awk '{print $4, $3, $2, $1}') "$3" $state)" "/proc/net/$1"
}
for i in $(seq 100); do
    # The cloud opens its gateways' ports before 443.
    if listening tcp "$HTTPS" 443 && listening udp "$NTP" 123 && listening tcp "$VPN" 444; then
        exit 0
    fi
    sleep 0.3
done
echo "stand-ins did not start; logs in $run" >&2
tail -n 5 "$run"/*.log >&2
exit 1
