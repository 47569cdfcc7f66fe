#!/usr/bin/env bash
# Stand-in for the wbMaster SQL Server: starts MariaDB (as root, where mariadb-server is installed
# and no server runs yet) and loads wbMaster.sql, which creates the database anew.
set -eu
cd "$(dirname "$0")"
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb < wbMaster.sql
