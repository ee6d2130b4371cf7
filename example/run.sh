#!/usr/bin/env bash
# Builds the update server stand-in and the example host, starts the stand-in with its sample
# publication on a free port and runs the example against it (under xvfb-run when there is no
# display). The example's store stays in ESD_DATA_DIRECTORY (default ~/.esd-example) between runs.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
export ESD_DATABASE="${ESD_DATABASE:-Server=localhost;User ID=esd;Password=esd}"
export ESD_DATA_DIRECTORY="${ESD_DATA_DIRECTORY:-$HOME/.esd-example}"

if ! mysqladmin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null
fi
mysql -e "CREATE USER IF NOT EXISTS 'esd'@'localhost' IDENTIFIED BY 'esd'; GRANT ALL PRIVILEGES ON \`esd\\_%\`.* TO 'esd'@'localhost';"

dotnet build stubs/UpdateServer/UpdateServer.csproj -c Release -nologo -v q
dotnet build example/Example.csproj -c Release -nologo -v q

mkdir -p "$ESD_DATA_DIRECTORY"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
log="$ESD_DATA_DIRECTORY/UpdateServer.log"
mono stubs/UpdateServer/bin/Release/net48/UpdateServer.exe "$port" stubs/UpdateServer/publication "$ESD_DATA_DIRECTORY/Uploads" >"$log" 2>&1 &
server=$!
trap 'kill $server' EXIT
until grep -q Listening "$log"; do
    kill -0 $server || { cat "$log"; exit 1; }
    sleep 0.2
done
export ESD_MESSAGE_SERVER="http://127.0.0.1:$port/"

run=(mono example/bin/Release/net48/Example.exe)
if [ -z "${DISPLAY:-}" ]; then
    run=(xvfb-run -a "${run[@]}")
fi
"${run[@]}"
