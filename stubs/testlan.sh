#!/usr/bin/env bash
# Stand-in for the office network and its devices: a small test LAN in network namespaces, so
# that the agent's Scan, which sweeps the whole subnet of the first interface that is up, never
# touches this machine's own network. Run as root.
#   stubs/testlan.sh up         build the LAN and start the stand-in servers in it
#   stubs/testlan.sh run CMD..  run CMD in the agent namespace, stubs/bin first on PATH and
#                               LD_LIBRARY_PATH (arp and libiphlpapi.so)
#   stubs/testlan.sh down       stop the servers and remove it all
# vlan-agent: lo, and eth0 198.51.100.1/29, the agent's only interface.
# vlan-devices: 198.51.100.2 printer.testlan, .3 camera.testlan, .4 nas.testlan (one MAC with
# a listed OUI); the monitoring server stand-in on 198.51.100.2:8080 (API key $TESTLAN_API_KEY,
# default test-key; posts in $TESTLAN_DIR/posts.jsonl) and the vendor lookup stand-in on
# 198.51.100.4:443, named api.macvendors.com in the agent's hosts file, with a certificate from
# a test CA that `cert-sync --user` makes Mono trust (its key is deleted once it has signed;
# `down` takes it out of Mono's user stores again).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${TESTLAN_DIR:-/tmp/valmevo-testlan}
key=${TESTLAN_API_KEY:-test-key}
agent=vlan-agent
devices=vlan-devices

up() {
    mkdir -p "$dir" "/etc/netns/$agent"
    ip netns add "$agent"
    ip netns add "$devices"
    ip link add eth0 netns "$agent" type veth peer name eth0 netns "$devices"
    ip -n "$agent" link set lo up
    ip -n "$agent" addr add 198.51.100.1/29 dev eth0
    ip -n "$agent" link set eth0 up
    ip -n "$devices" link set lo up
    ip -n "$devices" link set eth0 address dc:a6:32:5e:00:02
    for host in 2 3 4; do ip -n "$devices" addr add "198.51.100.$host/29" dev eth0; done
    ip -n "$devices" link set eth0 up
    printf '%s\n' '127.0.0.1 localhost' '198.51.100.2 printer.testlan' '198.51.100.3 camera.testlan' \
        '198.51.100.4 nas.testlan api.macvendors.com' > "/etc/netns/$agent/hosts"
    : > "/etc/netns/$agent/resolv.conf"

    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Valmevo test LAN CA" \
        -keyout "$dir/ca.key" -out "$dir/ca.pem" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=api.macvendors.com" \
        -keyout "$dir/vendor.key" -out "$dir/vendor.csr" 2>/dev/null
    printf 'subjectAltName=DNS:api.macvendors.com\n' > "$dir/san.ext"
    openssl x509 -req -days 30 -in "$dir/vendor.csr" -CA "$dir/ca.pem" -CAkey "$dir/ca.key" \
        -CAcreateserial -extfile "$dir/san.ext" -out "$dir/vendor.pem" 2>/dev/null
    rm -f "$dir/ca.key"
    cert-sync --user "$dir/ca.pem" > /dev/null

    ip netns exec "$devices" python3 "$here/monitor_server.py" 8080 "$key" "$dir/posts.jsonl" \
        > "$dir/monitor.log" 2>&1 &
    echo $! > "$dir/monitor.pid"
    ip netns exec "$devices" python3 "$here/vendor_server.py" 443 "$dir/vendor.pem" "$dir/vendor.key" \
        > "$dir/vendor.log" 2>&1 &
    echo $! > "$dir/vendor.pid"
    echo "test LAN up: agent 198.51.100.1/29, server 198.51.100.2:8080 (key $key), posts in $dir/posts.jsonl"
}

run() {
    exec ip netns exec "$agent" env PATH="$here/bin:$PATH" \
        LD_LIBRARY_PATH="$here/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" "$@"
}

down() {
    for pid in "$dir"/*.pid; do [ -e "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true; done
    if [ -e "$dir/ca.pem" ]; then # take the test CA out of Mono's user stores again
        rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -hash -noout -in "$dir/ca.pem").0"
        openssl x509 -outform der -in "$dir/ca.pem" -out "$dir/ca.der"
        for cer in "$HOME"/.config/.mono/certs/Trust/*.cer; do
            [ -e "$cer" ] && cmp -s "$cer" "$dir/ca.der" && rm -f "$cer"
        done
    fi
    ip netns del "$agent" 2>/dev/null || true
    ip netns del "$devices" 2>/dev/null || true
    rm -rf "/etc/netns/$agent" "$dir"
}

case "${1:-}" in
    up) up ;;
    run) shift; run "$@" ;;
    down) down ;;
    *) echo "usage: $0 up | run COMMAND... | down" >&2; exit 2 ;;
esac
