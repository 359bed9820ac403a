#!/bin/bash
# Stand-in for the MPDB server: the MPDB is a SQL Server in the field, and here a local
# MariaDB plays its part. This installs mariadb-server when it is missing, starts it,
# creates the ManfProdReg catalog and the user of the connection string, loads the schema
# and maps the host name mpdb, which MpdbClient.EstablishMPDBConnection pings, to this
# machine. Running it again does no harm.
set -e
cd "$(dirname "$0")/.."
SUDO=""
if [ "$(id -u)" != "0" ]; then SUDO="sudo"; fi

if ! command -v mariadbd > /dev/null; then
    $SUDO apt-get update
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y mariadb-server
fi

if ! $SUDO mariadb-admin ping > /dev/null 2>&1; then
    $SUDO service mariadb start
fi

$SUDO mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS ManfProdReg;
CREATE USER IF NOT EXISTS 'mpdb'@'localhost' IDENTIFIED BY 'mpdb';
CREATE USER IF NOT EXISTS 'mpdb'@'%' IDENTIFIED BY 'mpdb';
GRANT ALL PRIVILEGES ON ManfProdReg.* TO 'mpdb'@'localhost';
GRANT ALL PRIVILEGES ON ManfProdReg.* TO 'mpdb'@'%';
SQL
$SUDO mariadb ManfProdReg < src/ManfProdReg.sql

if ! grep -qw mpdb /etc/hosts; then
    echo "127.0.0.1 mpdb" | $SUDO tee -a /etc/hosts > /dev/null
fi
