#!/usr/bin/env bash
# Installs and starts MariaDB where it isn't running, gives the API its database user, then builds and runs the tests
# (they start the Moodle stand-in from stubs/ and an SMTP server of their own). Run as root.
set -e
cd "$(dirname "$0")/.."
[ -x /usr/sbin/mariadbd ] || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server; }
mysqladmin ping >/dev/null 2>&1 || service mariadb start
mysql -e "CREATE USER IF NOT EXISTS 'backend'@'localhost' IDENTIFIED BY 'backend'; GRANT ALL ON \`backend%\`.* TO 'backend'@'localhost';"
dotnet test tests/API.Tests
