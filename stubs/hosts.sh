#!/bin/bash
# Hosts for the program and its tests on a machine with no desktop session, no webcam and no
# card printer: installs (apt-get), builds the stand-ins (stubs/camera, stubs/portal,
# stubs/winspool) and starts a session bus, PipeWire, WirePlumber, the stand-in camera portal,
# the stand-in camera and CUPS with cups-pdf queues (Zebra_ZC300, default, stands in for a card
# printer; Escritorio_PDF is a plain one).
#
#   eval "$(bash stubs/hosts.sh start)"   # logs go to stderr, export lines to stdout
#   bash stubs/hosts.sh stop              # stops what start started, by PID, in reverse order
#
# Exports XDG_RUNTIME_DIR, DBUS_SESSION_BUS_ADDRESS and WCRACHA_PDF_OUT (the folder where the
# PDF queues write each printed job). The same lines are kept in $WCRACHA_HOSTS/env.
set -euo pipefail

STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
STATE="${WCRACHA_HOSTS:-/tmp/wcracha-hosts}"
PIDS="$STATE/pids"
PACKAGES="pipewire pipewire-bin wireplumber dbus libpipewire-0.3-dev libspa-0.2-dev
  libjpeg62-turbo-dev libglib2.0-dev cups printer-driver-cups-pdf libgdiplus libcups2-dev
  poppler-utils xvfb xauth gcc pkg-config"

log() { echo "hosts: $*" >&2; }

# Waits up to $1 tenths of a second for the command in the remaining arguments to succeed.
wait_for() {
    local tries=$1; shift
    until "$@" >/dev/null 2>&1; do
        tries=$((tries - 1))
        if [ "$tries" -le 0 ]; then log "timed out waiting for: $*"; return 1; fi
        sleep 0.1
    done
}

install_packages() {
    local missing
    missing=$(dpkg-query -W -f '${Package} ${Status}\n' $PACKAGES 2>&1 | grep -vc ' installed$' || true)
    [ "$missing" = 0 ] && return
    log "installing packages"
    apt-get update -o DPkg::Lock::Timeout=600 >&2
    DEBIAN_FRONTEND=noninteractive apt-get install -o DPkg::Lock::Timeout=600 -y \
        --no-install-recommends $PACKAGES >&2
}

# Builds $1 from $2 with the remaining gcc arguments when the source is newer.
build() {
    local out=$1 src=$2; shift 2
    [ "$out" -nt "$src" ] && return
    log "building $out"
    gcc -O2 -Wall -o "$out" "$src" "$@" >&2
}

build_all() {
    build "$STUBS/camera/camera" "$STUBS/camera/camera.c" \
        $(pkg-config --cflags --libs libpipewire-0.3) -ljpeg
    build "$STUBS/portal/portal" "$STUBS/portal/portal.c" \
        $(pkg-config --cflags --libs gio-unix-2.0)
    build "$STUBS/winspool/libwinspool.drv.so" "$STUBS/winspool/winspool.c" \
        -shared -fPIC -fvisibility=hidden -lcups
}

# Starts the remaining arguments in the background with output in $STATE/$1.log.
spawn() {
    local name=$1; shift
    "$@" >"$STATE/$name.log" 2>&1 &
    echo "$!" >>"$PIDS"
}

# True when the process has exited (a zombie counts as exited).
gone() {
    local state
    state=$(ps -o stat= -p "$1" 2>/dev/null) || return 0
    case "$state" in Z*) return 0 ;; esac
    return 1
}

portal_up() {
    dbus-send --session --print-reply --dest=org.freedesktop.DBus /org/freedesktop/DBus \
        org.freedesktop.DBus.NameHasOwner string:org.freedesktop.portal.Desktop | grep -q true
}

add_queue() {
    lpadmin -p "$1" -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
}

start() {
    [ -s "$PIDS" ] && stop
    install_packages
    build_all
    mkdir -p "$STATE"
    : >"$PIDS"

    export XDG_RUNTIME_DIR="$STATE/run"
    rm -rf "$XDG_RUNTIME_DIR"
    mkdir -m 0700 "$XDG_RUNTIME_DIR"
    unset PIPEWIRE_REMOTE PIPEWIRE_RUNTIME_DIR

    local bus
    bus=$(dbus-daemon --session --fork --print-address=1 --print-pid=1)
    export DBUS_SESSION_BUS_ADDRESS="${bus%%$'\n'*}"
    echo "${bus##*$'\n'}" >>"$PIDS"

    spawn pipewire pipewire
    wait_for 100 test -S "$XDG_RUNTIME_DIR/pipewire-0"
    spawn wireplumber wireplumber
    wait_for 200 sh -c 'pw-cli ls Metadata | grep -q "metadata.name = \"default\""'
    spawn portal "$STUBS/portal/portal"
    wait_for 100 portal_up
    spawn camera "$STUBS/camera/camera"
    wait_for 100 sh -c 'pw-cli ls Node | grep -q "node.name = \"standin_webcam\""'

    export WCRACHA_PDF_OUT="$STATE/pdf"
    mkdir -p "$WCRACHA_PDF_OUT"
    chmod 1777 "$WCRACHA_PDF_OUT"
    sed -i "s|^#\?Out .*|Out $WCRACHA_PDF_OUT|" /etc/cups/cups-pdf.conf
    if lpstat -r 2>/dev/null | grep -q 'is running'; then
        log "cupsd was already running; it is left to its owner"
    else
        rm -f /run/cups/cupsd.pid
        /usr/sbin/cupsd </dev/null >"$STATE/cupsd.log" 2>&1
        wait_for 100 test -s /run/cups/cupsd.pid
        cat /run/cups/cupsd.pid >>"$PIDS"
        wait_for 100 sh -c 'lpstat -r | grep -q "is running"'
    fi
    add_queue Zebra_ZC300
    add_queue Escritorio_PDF
    lpadmin -d Zebra_ZC300

    cat >"$STATE/env" <<EOF
export XDG_RUNTIME_DIR='$XDG_RUNTIME_DIR'
export DBUS_SESSION_BUS_ADDRESS='$DBUS_SESSION_BUS_ADDRESS'
export WCRACHA_PDF_OUT='$WCRACHA_PDF_OUT'
EOF
    log "started (PIDs in $PIDS)"
    cat "$STATE/env"
}

stop() {
    [ -s "$PIDS" ] || { log "nothing to stop"; return 0; }
    local pid
    for pid in $(tac "$PIDS"); do
        kill "$pid" 2>/dev/null || continue
        # Up to 5 s to finish, then killed.
        wait_for 50 gone "$pid" || kill -9 "$pid" 2>/dev/null || true
    done
    rm -f "$PIDS" "$STATE/env"
    rm -rf "$STATE/run"
    log "stopped"
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
