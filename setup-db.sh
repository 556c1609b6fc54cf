#!/usr/bin/env bash
# Instala (si falta) y arranca MariaDB local, carga src/schema.sql y crea el usuario con el que
# se conecta Program.cs. Se ejecuta como root y puede repetirse.
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s mariadb-server >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
service mariadb start
mariadb < src/schema.sql
mariadb -e "CREATE USER IF NOT EXISTS 'poc'@'localhost' IDENTIFIED BY '<password>';
            GRANT ALL PRIVILEGES ON poc_registroinicial.* TO 'poc'@'localhost';"
