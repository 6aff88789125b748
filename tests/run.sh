#!/usr/bin/env bash
# Builds Setup and the WScript.Shell stand-in, then runs Setup.exe through it as a user would.
cd "$(dirname "$0")/.." || exit 1
dotnet build -nologo -v q src && dotnet build -nologo -v q stubs/WScriptShell || exit 1
app=LocalAppData/CodexTaskPanel links="Programs/Боковая панель задач" err=$(mktemp)
setup() { mono stubs/WScriptShell/bin/Debug/net48/WScriptShell.exe src/bin/Debug/net48/Setup.exe "$@" 2>"$err"; }

other_arguments_exit_2() {
    rc=0; setup /x || rc=$?; [ $rc = 2 ]
    rc=0; setup /test-install || rc=$?; [ $rc = 2 ]
}
outside_temp_is_refused() {
    d=$(mktemp -d); out=$d/out; mkdir "$d/temp" "$out"
    rc=0; TMPDIR=$d/temp setup /test-install "$out" || rc=$?; [ $rc = 1 ]
    grep -qF "Тестовая установка возможна только во временной папке." "$err"
    [ -z "$(ls -A "$out")" ]
}
install_and_reinstall() {
    d=$(mktemp -d)
    setup /test-install "$d"
    diff -r src/payload "$d/$app"
    grep -qxF -- "-NoProfile -STA -WindowStyle Hidden -ExecutionPolicy Bypass -File \"$d/$app/Panel.ps1\"" "$d/$links/Боковая панель задач.lnk"
    grep -qxF -- "-NoProfile -STA -WindowStyle Hidden -ExecutionPolicy Bypass -File \"$d/$app/Uninstall.ps1\"" "$d/$links/Удаление.lnk"
    [ "$(grep -lxF "$d/$app/assets\\panel.ico,0" "$d/$links"/*.lnk | wc -l)" = 2 ]
    [ "$(find "$d" -type f | wc -l)" = 5 ]
    echo changed > "$d/$app/Panel.ps1"
    setup /test-install "$d"
    cmp src/payload/Panel.ps1 "$d/$app/Panel.ps1"
    [ "$(find "$d" -type f | wc -l)" = 5 ]
}
failure_rolls_back() {
    d=$(mktemp -d); mkdir -p "$d/$app" "$d/$links/Удаление.lnk"; echo mine > "$d/$app/Panel.ps1"
    rc=0; setup /test-install "$d" || rc=$?; [ $rc = 1 ]
    grep -q IOException "$err"
    [ "$(cat "$d/$app/Panel.ps1")" = mine ]
    [ "$(find "$d" -type f)" = "$d/$app/Panel.ps1" ]
}

passed=0 failed=0
for t in other_arguments_exit_2 outside_temp_is_refused install_and_reinstall failure_rolls_back; do
    ( set -e; $t ); if [ $? = 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $t"; cat "$err"; fi
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
