#!/usr/bin/env bash
# Runs the command given to it against a real gnome-keyring-daemon on a private session bus,
# under Xvfb. Beside it runs the stand-in for the person who types the keyring password into
# gcr-prompter: a loop that types $KEYRING_PASSWORD into each prompter window with xdotool.
# Ends what it started, removes its temporary folder and exits with the command's status.
# Usage: ./with-keyring.sh COMMAND [ARG...]
set -u
if [ $# -eq 0 ]; then
    echo "usage: $0 COMMAND [ARG...]" >&2
    exit 2
fi
export KEYRING_PASSWORD="${KEYRING_PASSWORD:-keyring-test-password}"
tmp=$(mktemp -d)
chmod 700 "$tmp"
mkdir -m 700 "$tmp/runtime" "$tmp/data" "$tmp/config"
export XDG_RUNTIME_DIR="$tmp/runtime" XDG_DATA_HOME="$tmp/data" XDG_CONFIG_HOME="$tmp/config"

Xvfb -displayfd 3 -nolisten tcp 3>"$tmp/display" >"$tmp/xvfb.log" 2>&1 &
xvfb=$!
trap 'kill "$xvfb" 2>/dev/null; wait "$xvfb" 2>/dev/null; rm -rf "$tmp"' EXIT
for _ in $(seq 100); do
    [ -s "$tmp/display" ] && break
    sleep 0.1
done
if [ ! -s "$tmp/display" ]; then
    echo "with-keyring.sh: Xvfb did not start" >&2
    cat "$tmp/xvfb.log" >&2
    exit 1
fi
export DISPLAY=":$(head -n1 "$tmp/display")"

dbus-run-session -- bash -c '
    printf "%s" "$KEYRING_PASSWORD" | gnome-keyring-daemon --foreground --unlock --components=secrets >/dev/null &
    keyring=$!
    for _ in $(seq 100); do
        dbus-send --session --print-reply --dest=org.freedesktop.DBus /org/freedesktop/DBus \
            org.freedesktop.DBus.NameHasOwner string:org.freedesktop.secrets 2>/dev/null | grep -q "boolean true" && break
        sleep 0.1
    done
    # The password answerer: separate xdotool calls, since typing sent to a named window goes by
    # XSendEvent, which GTK ignores.
    while sleep 1; do
        for window in $(xdotool search --onlyvisible --class gcr-prompter 2>/dev/null); do
            xdotool windowfocus --sync "$window" 2>/dev/null || continue
            sleep 0.5
            xdotool type "$KEYRING_PASSWORD"
            sleep 0.3
            xdotool key Tab
            sleep 0.3
            xdotool type "$KEYRING_PASSWORD"
            sleep 0.3
            xdotool key Return
        done
    done &
    answerer=$!
    "$@"
    status=$?
    kill "$answerer" "$keyring" 2>/dev/null
    wait 2>/dev/null
    exit "$status"
' with-keyring "$@"
