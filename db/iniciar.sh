#!/bin/sh
# Arranca MariaDB en una carpeta y un puerto propios (127.0.0.1:3307), crea la base y su usuario
# y carga el esquema. Se puede correr otra vez: si ya está arriba, solo vuelve a cargar el esquema.
set -e
DIR=$(cd "$(dirname "$0")" && pwd)
DATOS="$DIR/datos"
SOCKET="$DATOS/mariadb.sock"
if ! mariadb-admin --socket="$SOCKET" ping >/dev/null 2>&1
then
    if [ ! -d "$DATOS/mysql" ]
    then
        mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$DATOS" >/dev/null
    fi
    /usr/sbin/mariadbd --no-defaults --user="$(id -un)" --datadir="$DATOS" --socket="$SOCKET" \
        --port=3307 --bind-address=127.0.0.1 --skip-name-resolve --lower-case-table-names=1 \
        --pid-file="$DATOS/mariadb.pid" --log-error="$DATOS/mariadb.err" 2>/dev/null &
    for i in $(seq 60)
    do
        mariadb-admin --socket="$SOCKET" ping >/dev/null 2>&1 && break
        sleep 1
    done
fi
mariadb --socket="$SOCKET" <<SQL
CREATE DATABASE IF NOT EXISTS precios;
CREATE USER IF NOT EXISTS 'precios'@'127.0.0.1' IDENTIFIED BY 'precios';
GRANT ALL ON precios.* TO 'precios'@'127.0.0.1';
SQL
mariadb --socket="$SOCKET" precios < "$DIR/esquema.sql"
