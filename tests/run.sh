#!/bin/bash
# End-to-end tests of the uninstaller's jobs: each runs the built Uninstall.exe with mono, as a user
# would, on a scratch HOME and install folder, with stubs/ first on PATH. Run it under xvfb-run.
root=$(cd "$(dirname "$0")/.." && pwd)
exe=$root/bin/Debug/net48/Uninstall.exe
export PATH=$root/stubs:$PATH
fails=0

# A fresh HOME holding the shortcut, the start-menu folder and the registry key, and an install folder
# named $1 (app by default).
setup() {
    t=$(mktemp -d)
    export HOME=$t/home TMPDIR=$t/tmp
    lnk="$HOME/Desktop/Terra 商业版.lnk"
    menu="$HOME/.config/Microsoft\\Windows\\Start Menu\\Programs\\Terra Commercial"
    key=$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/terracommercial
    app=$t/${1:-app}
    mkdir -p "$HOME/Desktop" "$menu" "$key" "$app/_internal" "$app/data" "$TMPDIR"
    touch "$lnk" "$menu/Terra.lnk" "$app/_internal/lib" "$app/data/keep" "$app/TerraCommercial.exe"
    echo '<values><value name="DisplayName" type="string">Terra</value></values>' > "$key/values.xml"
    cp "$exe" "$app/"
}

check() { if eval "$2"; then echo "ok   $1"; else echo "FAIL $1"; fails=$((fails + 1)); fi; }
# True once the cleanup script has run to its end: it deletes itself last.
script_done() { for i in $(seq 100); do [ -z "$(ls -A "$TMPDIR")" ] && return 0; sleep 0.1; done; return 1; }
removed() { script_done && [ ! -e "$lnk" ] && [ ! -e "$menu" ] && [ ! -e "$key" ] &&
    [ ! -e "$app/_internal" ] && [ ! -e "$app/TerraCommercial.exe" ] && [ ! -e "$app/Uninstall.exe" ]; }
untouched() { [ -z "$(ls -A "$TMPDIR")" ] && [ -e "$lnk" ] && [ -e "$menu/Terra.lnk" ] && [ -e "$key/values.xml" ] &&
    [ -e "$app/_internal/lib" ] && [ -e "$app/TerraCommercial.exe" ] && [ -e "$app/Uninstall.exe" ] && [ -e "$app/data/keep" ]; }
# Waits for a visible window named like $1, then types the keys that follow.
press() {
    local i
    for i in $(seq 100); do xdotool search --onlyvisible --name "$1" >/dev/null 2>&1 && break; sleep 0.2; done
    [ $i -lt 100 ] && sleep 0.5 && shift && xdotool key "$@"
}
# Runs the uninstaller with the given arguments, answering its dialogs with the keys in $answers.
dialogs() {
    mono "$app/Uninstall.exe" "$@" & local pid=$!
    eval "$answers" || kill $pid
    wait $pid
}

setup
cp "$(command -v sleep)" "$t/TerraCommercial"
"$t/TerraCommercial" 30 2>/dev/null & running=$!
mono "$app/Uninstall.exe" /S; rc=$?
wait $running; killed=$?
check "J1 /S stops the program, removes all but data/ and the folder" \
    '[ $rc = 0 ] && [ $killed = 137 ] && removed && [ -e "$app/data/keep" ]'

setup 商业版
mono "$app/Uninstall.exe" " -S " --PURGE-DATA unknown; rc=$?
check "J2 -s with --purge-data removes data/ and the emptied non-ASCII folder" '[ $rc = 0 ] && removed && [ ! -e "$app" ]'

setup
answers='press Terra Tab Return'
dialogs; rc=$?
check "J3 No at the confirm dialog touches nothing" '[ $rc = 0 ] && untouched'

setup
answers='press Terra Return && press "^Cancel$" Tab Return && press "^OK$" shift && sleep 3 && open=$(ls "$app") && xdotool key Return'
dialogs; rc=$?
check "J3 Yes then No purges data/ once the completion box is closed" \
    '[ $rc = 0 ] && [[ $open == *Uninstall.exe* ]] && removed && [ ! -e "$app" ]'

setup
answers='press Terra Return && press "^Cancel$" Return && press "^OK$" Return'
dialogs --purge-data; rc=$?
check "J3 Yes at the data dialog keeps data/ despite --purge-data" '[ $rc = 0 ] && removed && [ -e "$app/data/keep" ]'

setup
answers='press Terra Return && press "^Cancel$" Tab Tab Return'
dialogs --purge-data; rc=$?
check "J3 Cancel at the data dialog touches nothing" '[ $rc = 0 ] && untouched'

exit $((fails > 0))
