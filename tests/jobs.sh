# One test a job, each run by tests/run from the project's root on a fresh stand-in desktop, with
# the helper started as the README starts it and the app played by the window tool.
set -eu
log=$(mktemp)
helper() { mono build/PondDesktopHelper.exe "$@"; }
run() { helper "$@"; echo "exit $?"; }
# Starts the window tool with windows given as CLASS LEFT TOP WIDTH HEIGHT; win holds their
# handles and pid the tool's process.
app() {
    exec 3< <(exec build/pond-window "$@")
    win=()
    for ((i = 0; i < $# / 5; i++)); do read -r -u 3 handle; win+=("$handle"); done
    pid=$(xdotool getwindowpid "${win[0]}")
}
has() { grep -q -- "$1" <<<"$2" || { echo "missing $1 in: $2"; return 1; }; }
# Waits up to 10 s until the file holds the text on at least the given number of lines.
await() {
    for i in $(seq 50); do [ "$(grep -c -- "$1" "$2")" -ge "${3:-1}" ] && return 0; sleep 0.2; done
    echo "missing $1 in:"; cat "$2"; return 1
}
parent() { xwininfo -tree -id "$1" | awk '/Parent window id/ {print $4}'; }
geometry() { xwininfo -id "$1" | awk '/Absolute upper-left X/ {x=$4} /Absolute upper-left Y/ {y=$4}
    /Width/ {w=$2} /Height/ {h=$2} END {print w "x" h "+" x "+" y}'; }

test_self_test() {
    out=$(run self-test)
    has 'exit 0' "$out"
    [ "$(grep -c '"ok":true' <<<"$out")" = 5 ] || { echo "$out"; return 1; }
}

test_diagnose() {
    has '"reason":"worker_unavailable"' "$(helper diagnose)"
    app PondScene 0 0 100 100
    helper host "${win[0]}" -OwnerProcessId "$pid" >/dev/null
    has '"reason":"attach_failed"' "$(helper diagnose)"
    kill "$(xdotool search --class '^Progman$' getwindowpid)"
    sleep 0.5
    has '"reason":"explorer_unavailable"' "$(helper diagnose)"
}

test_identity() {
    app PondScene 0 0 100 100
    out=$(run identity "${win[0]}" -OwnerProcessId "$pid")
    has '"identityValid":true' "$out"; has 'exit 0' "$out"
    out=$(run identity "${win[0]}" -OwnerProcessId $((pid + 1)))
    has '"identityValid":false,"reason":"owner_mismatch"' "$out"; has 'exit 2' "$out"
}

test_host() {
    app PondScene 0 0 100 100 PondScene 0 0 100 100
    out=$(run host "${win[0]}" -OwnerProcessId "$pid")
    has '"attached":true,"monitor":"\\\\\\\\.\\\\DISPLAY1"' "$out"; has 'exit 0' "$out"
    layer=$(parent "${win[0]}")
    icons=$(parent "$(parent "$(xdotool search --class '^SysListView32$')")")
    has WorkerW "$(xprop -id "$layer" WM_CLASS)"
    [ "$(xwininfo -root -children | grep -o -e "$icons" -e "$layer" | xargs)" = "$icons $layer" ]
    [ "$(geometry "${win[0]}")" = 1024x768+0+0 ]
    has 'DISPLAY2' "$(helper host "${win[1]}" -OwnerProcessId "$pid" -MonitorName '\\.\DISPLAY2')"
    [ "$(geometry "${win[1]}")" = 1024x768+1024+0 ]
}

test_host_watch() {
    app PondScene 0 0 100 100
    scene=${win[0]}
    helper host "$scene" -OwnerProcessId "$pid" >/dev/null
    helper host "$scene" -OwnerProcessId "$pid" -Watch > "$log" &
    watch=$!
    sleep 1.5
    xdotool windowunmap "$scene"
    await '"runtimeAction":"shown"' "$log"
    xdotool windowraise "$(parent "$scene")"
    await '"runtimeAction":"hidden,repaired","reason":"healthy"' "$log"
    app -focus App 0 0 1024 768
    await '"coveringProcess":"pond-window","fullscreenProtectedCount":1' "$log"
    xdotool windowkill "$scene"
    wait "$watch"
}

test_recovery() {
    app PondScene 0 0 100 100
    out=$(run recovery "${win[0]}" -OwnerProcessId "$pid")
    has '"attached":true' "$out"; has '"strategy":"wallpaper"' "$out"; has 'exit 0' "$out"
    # With the wallpaper layer hidden, the icon host is next, and Progman when it is left out.
    xdotool windowunmap "$(parent "${win[0]}")"
    out=$(helper recovery "${win[0]}" -OwnerProcessId "$pid")
    has '"strategy":"icon-host".*"attempts":\["wallpaper:shell_temporarily_hidden","icon-host:healthy"\]' "$out"
    out=$(helper recovery "${win[0]}" -OwnerProcessId "$pid" -SkipIconHost)
    has '"strategy":"progman".*"attempts":\["wallpaper:shell_temporarily_hidden","progman:healthy"\]' "$out"
}

test_recovery_verify() {
    app PondScene 0 0 100 100 Other 1100 0 100 100
    helper host "${win[0]}" -OwnerProcessId "$pid" >/dev/null
    has '"attached":true,"pixelsVisible":false,"code":"healthy"' "$(helper recovery "${win[0]}" -OwnerProcessId "$pid" -VerifyLayer)"
    has '"attached":true,"pixelsVisible":true' "$(helper recovery "${win[0]}" -OwnerProcessId "$pid" -VerifyVisible)"
    has '"reason":"layer_order_failed"' "$(helper recovery "${win[1]}" -OwnerProcessId "$pid" -VerifyLayer)"
    scene=${win[0]} owner=$pid
    app App 0 0 1024 768
    has '"attached":true,"pixelsVisible":false.*"reason":"visual_occluded"' "$(helper recovery "$scene" -OwnerProcessId "$owner" -VerifyVisible)"
}

test_recovery_watch() {
    app PondScene 0 0 100 100
    helper host "${win[0]}" -OwnerProcessId "$pid" >/dev/null
    helper recovery "${win[0]}" -OwnerProcessId "$pid" -Watch > "$log" &
    sleep 1.5
    xdotool windowraise "$(parent "${win[0]}")"
    await '"attached":false.*"runtimeAction":"hidden","reason":"icons_below_pond".*"recovering":true' "$log"
    await '"attached":true.*"runtimeAction":"repaired","reason":"healthy".*"recovering":false' "$log"
}

test_errors() {
    out=$(run identity 5)
    has '"reason":"helper_error","phase":"convert-handle".*"message":"Owner process is required"' "$out"; has 'exit 1' "$out"
    out=$(run identity 0x5 -OwnerProcessId 5)
    has '"phase":"convert-handle","exceptionType":"System.FormatException"' "$out"; has 'exit 1' "$out"
    app PondScene 0 0 100 100
    has '"phase":"initialize"' "$(helper host "${win[0]}" -OwnerProcessId "$pid" -MonitorName '\\.\DISPLAY9')"
}

test_input() {
    app PondScene 0 0 100 100 PondControls 600 500 200 100
    scene=${win[0]} controls=${win[1]} owner=$pid
    helper host "$scene" -OwnerProcessId "$owner" >/dev/null
    helper input -OwnerProcessId "$owner" -ControlsHandle "$controls" -SceneHandles "$scene" -DisplayIds 3985210062 > "$log" &
    await '"type":"coverage","displayId":"3985210062","covered":false' "$log"
    xdotool mousemove 256 192
    await '"type":"move","displayId":"3985210062","x":0.25,"y":0.25' "$log"
    xdotool sleep 0.1 mousemove 512 384 mousedown 1 sleep 0.1 mouseup 1
    await '"type":"feed","displayId":"3985210062","x":0.5,"y":0.5' "$log"
    xdotool sleep 0.1 mousemove 40 40 mousedown 1 sleep 0.1 mouseup 1
    await '"stage":"automation-rejected"' "$log"
    app -focus App 0 0 1024 768
    await '"covered":true' "$log"
    out=$(run input -OwnerProcessId "$owner" -ControlsHandle "$controls" -SceneHandles "$scene" -DisplayIds 1,2)
    has '"phase":"run".*"message":"Invalid display mapping"' "$out"; has 'exit 1' "$out"
}

test_input_controls_only() {
    app PondControls 600 500 200 100
    helper input -OwnerProcessId "$pid" -ControlsHandle "${win[0]}" -ControlsOnly > "$log" &
    await '"type":"controls-state","visible":true,"minimized":false' "$log"
    # Show Desktop brings the shell window above the controls.
    xdotool windowraise "$(xdotool search --class '^Progman$')"
    await '"type":"controls-restored"' "$log"
    xprop -id "${win[0]}" -f _POND_STYLE 32c -set _POND_STYLE $((0xB0000000))
    await '"minimized":true' "$log"
    await '"type":"controls-restored"' "$log" 2
    await '"minimized":false' "$log" 2
}

"$1"
