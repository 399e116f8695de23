#!/usr/bin/env bash
# bash run.sh test  - builds the program and its tests and runs the tests;
# bash run.sh start - builds and starts the program.
# Run as root. Installs Mono, Xvfb and MariaDB from Debian's packages when missing, starts MariaDB
# with the schema and the connection string's user, and python3's http.server over the FTP root.
set -eu
cd "$(dirname "$0")"
mode=${1:-start}
need=""
command -v mono >/dev/null || need="$need mono-devel"
command -v xvfb-run >/dev/null || need="$need xvfb"
command -v mysqld >/dev/null || need="$need mariadb-server"
if [ -n "$need" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
if ! mysqladmin ping >/dev/null 2>&1; then
    service mariadb start || (mysqld_safe >/dev/null 2>&1 &)
    for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi

# The tests' own settings (tests/App.config) name their database, FTP root and file server.
if [ "$mode" = test ]; then
    db=usersqltest root=/FtpFolderTest port=8081 project=tests/Tests.csproj
    mysql -e "DROP DATABASE IF EXISTS $db"
else
    db=usersql root=/FtpFolder port=8080 project=src/WinFormssever.csproj
fi
mysql -e "CREATE DATABASE IF NOT EXISTS $db; CREATE USER IF NOT EXISTS 'admin'@'%' IDENTIFIED BY 'YOUR_DB_PASSWORD'; GRANT ALL ON $db.* TO 'admin'@'%';"
mysql "$db" < src/schema.sql
for app in zh_subtitle zh_translate multilang_zh multilang_subtitle multitranslate multilang_txt; do
    mkdir -p "$root/$app/transfiles"
done
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root" >/dev/null 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT

dotnet build "$project"
xvfb=""
[ -n "${DISPLAY:-}" ] || xvfb="xvfb-run -a"
export MONO_IOMAP=all
if [ "$mode" = test ]; then
    $xvfb mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll
else
    $xvfb mono src/bin/Debug/net48/WinFormssever.exe
fi
