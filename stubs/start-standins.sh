#!/usr/bin/env bash
# Starts the stand-ins on 127.0.0.1 and points the built launcher's .exe.config at them (both settings):
# the UpdateManager web service (UpdateManager.py, always refuses; asked serials go to <folder>/requests.log)
# and the FTP site (Debian's pyftpdlib, with the user name and password that FMain.cs sends) serving
# <folder>/ftp/Installers/BRINOVIO.RCUpdater/RCU.zip, built here from the RCU.exe stand-in (RCU.cs).
# Usage: stubs/start-standins.sh [folder] [launcher .exe.config] [web service port] [FTP port]
# Their process ids go to <folder>/pids (web service first); stop them with: kill $(cat <folder>/pids)
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
dir=${1:-/tmp/brinovio-standins}
config=${2:-$stubs/../BRINOVIO.RCUpdateLauncher/bin/Debug/net48/BRINOVIO.RCUpdateLauncher.exe.config}
ws=${3:-8080}
ftp=${4:-2121}
mkdir -p "$dir/ftp/Installers/BRINOVIO.RCUpdater"
dir=$(cd "$dir" && pwd)
mcs -nologo -out:"$dir/RCU.exe" "$stubs/RCU.cs"
rm -f "$dir/ftp/Installers/BRINOVIO.RCUpdater/RCU.zip"
/usr/bin/python3 -m zipfile -c "$dir/ftp/Installers/BRINOVIO.RCUpdater/RCU.zip" "$dir/RCU.exe"
/usr/bin/python3 "$stubs/UpdateManager.py" "$ws" "$dir/requests.log" </dev/null >"$dir/webservice.out" 2>&1 &
echo $! >"$dir/pids"
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$ftp" -d "$dir/ftp" -u FTP_USER_PLACEHOLDER -P FTP_PASSWORD_PLACEHOLDER </dev/null >"$dir/ftp.out" 2>&1 &
echo $! >>"$dir/pids"
sed -i -E "s#<value>http://[^<]*</value>#<value>http://127.0.0.1:$ws/UpdateManager.asmx</value>#; s#<value>ftp://[^/<]*/#<value>ftp://127.0.0.1:$ftp/#" "$config"
for i in $(seq 50); do
	(exec 3<>"/dev/tcp/127.0.0.1/$ws" && exec 4<>"/dev/tcp/127.0.0.1/$ftp") 2>/dev/null && exit 0
	sleep 0.2
done
echo "the stand-ins did not start: see $dir/webservice.out and $dir/ftp.out" >&2
exit 1
