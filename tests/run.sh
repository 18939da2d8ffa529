#!/usr/bin/env bash
# Builds the installer, then runs it as a user does, with stubs/ on PATH, in temporary folders.
cd "$(dirname "$0")/.." && dotnet build -nologo -v q || exit 1
out=$PWD/bin/Debug/net48 tmp=$(mktemp -d) pick=/tmp/zenderia-window-$$ pass=0 fail=0
export PATH=$PWD/stubs:$PATH
trap 'pkill -f "$pick/"; kill $installer $xvfb $listener 2>/dev/null; rm -rf "$tmp" "$pick"' EXIT
ok() { if [ $? = 0 ]; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $1"; fi; }
silent() { rm -f "$out"/install-progress.txt "$out"/install-error.txt; xvfb-run -a mono "$out/ClientInstaller.exe" "$@" 2>"$tmp/ps.log"; }
wait_for() { for i in $(seq 60); do eval "$1" >/dev/null 2>&1 && return 0; sleep 0.5; done; return 1; }

silent --target "$tmp/a" && [ -f "$tmp/a/ZENDERIA-Launcher.exe" ] && [ -f "$tmp/a/tools/Uninstall.ps1" ] \
  && [ "$(cat "$tmp/a/current.txt")" = 0.5.22-beta.1 ] && [ "$(cat "$tmp/a/zenderia-client-install.marker")" = 0.5.22-beta.1 ] \
  && [ ! -e "$tmp/a/zenderia-client-installing.marker" ] && tail -n 1 "$out/install-progress.txt" | grep -q '^100 '
ok "--target installs into a new folder"
silent --target-with-shortcuts "$tmp/a" && grep -q 'Install-Shortcuts.ps1' "$tmp/ps.log"
ok "--target-with-shortcuts reinstalls over a marker and runs the shortcut script"

mkdir "$tmp/b" && touch "$tmp/b/foreign.txt"; silent --target "$tmp/b"; [ $? = 1 ] && grep -q 该目录已有其他文件 "$out/install-error.txt"
ok "a folder with foreign files is refused"
python3 -c 'import socket,time; s=socket.socket(); s.bind(("127.0.0.1",13200)); s.listen(); time.sleep(60)' & listener=$!
wait_for "python3 -c 'import socket; socket.create_connection((\"127.0.0.1\",13200))'"
silent --target "$tmp/c"; [ $? = 1 ] && grep -q 请先关闭正在运行的用户客户端 "$out/install-error.txt" && [ ! -e "$tmp/c" ]
ok "a running client blocks the install"; kill $listener

# The test's own powershell.exe fails for the script named in $FAIL.
mkdir "$tmp/ps" && printf '#!/bin/sh\ncase "$*" in *"$FAIL"*) exit 1;; esac\n' > "$tmp/ps/powershell.exe" && chmod +x "$tmp/ps/powershell.exe"
PATH=$tmp/ps:$PATH FAIL=Install-Shortcuts.ps1 silent --target-with-shortcuts "$tmp/d" && grep -q 快捷方式未完全创建 "$tmp/d/install-warning.txt"
ok "a failed shortcut script only warns"
PATH=$tmp/ps:$PATH FAIL=Uninstall.ps1 silent --target "$tmp/e"; [ $? = 1 ] && grep -q 卸载入口注册失败 "$out/install-error.txt"
ok "a failed uninstall registration fails the install"

# The window, on its own display: pick a folder with 浏览…, 安装, then 启动用户端.
Xvfb -displayfd 3 -screen 0 1024x768x24 3>"$tmp/display" 2>/dev/null & xvfb=$!
wait_for "[ -s '$tmp/display' ]"; export DISPLAY=:$(cat "$tmp/display"); mkdir -p "$pick" "$tmp/home"
HOME=$tmp/home mono "$out/ClientInstaller.exe" 2>"$tmp/window.log" & installer=$!
wait_for "xdotool search --name '^usm'" && w=$(xdotool search --name '^usm' | head -n 1) && {
  xdotool mousemove --window $w 200 209 click 1 key ctrl+a type "$pick"; xdotool mousemove --window $w 560 208 click 1; sleep 2; xdotool key Return
  sleep 1; xdotool mousemove --window $w 530 344 click 1
  wait_for "grep -q Uninstall.ps1 '$tmp/window.log'" && sleep 1 && xdotool mousemove --window $w 530 344 click 1
  wait_for "xdotool search --name '^ZENDERIA-Launcher$'" && wait_for "! kill -0 $installer"; } 2>/dev/null \
  && [ -f "$pick/ZENDERIA-Learning-Client/zenderia-client-install.marker" ] && grep -q Install-Shortcuts.ps1 "$tmp/window.log"
ok "the window picks a folder, installs into it and starts the client"

echo "$pass passed, $fail failed"; [ $fail = 0 ]
