#!/usr/bin/env bash
# Database servers for DatabaseTests (sourced by .ci/run as root, set -euo pipefail):
# PostgreSQL on 127.0.0.1:55432, MariaDB on 127.0.0.1:53306, Firebird 3 on 127.0.0.1:3050
# (fbguard's default) and unixODBC with the PostgreSQL and MariaDB drivers. Each database "loja"
# holds categorias (3 rows), vendas (12 rows, foreign key to categorias) and the view vendas_caras.
# Run twice, it stops the servers of the previous run and starts fresh ones in a new temp folder.

dbsvc_main() {
    local pkgs="" p
    for p in postgresql mariadb-server firebird3.0-server firebird3.0-utils unixodbc odbc-postgresql odbc-mariadb; do
        dpkg -s "$p" >/dev/null 2>&1 || pkgs="$pkgs $p"
    done
    if [ -n "$pkgs" ]; then
        apt-get update -q >/dev/null
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q $pkgs >/dev/null
    fi

    local state=/tmp/measureapi-db-services
    mkdir -p "$state"
    local pgbin
    pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)

    # Servers of an earlier run.
    if [ -f "$state/pgdata" ] && [ -d "$(cat "$state/pgdata")" ]; then
        su postgres -c "$pgbin/pg_ctl -D $(cat "$state/pgdata") -m fast -w stop" >/dev/null 2>&1 || true
    fi
    if [ -f "$state/mysock" ] && [ -S "$(cat "$state/mysock")" ]; then
        mariadb-admin -S "$(cat "$state/mysock")" -u root shutdown >/dev/null 2>&1 || true
    fi
    if [ -f "$state/dir" ]; then rm -rf "$(cat "$state/dir")"; fi

    local T
    T=$(mktemp -d /tmp/measureapi-db.XXXXXX)
    chmod 755 "$T"
    echo "$T" > "$state/dir"

    # PostgreSQL
    install -d -o postgres -g postgres "$T/pg"
    su postgres -c "$pgbin/initdb -D $T/pg -U postgres --auth=trust" >/dev/null
    su postgres -c "$pgbin/pg_ctl -D $T/pg -l $T/pg/log -o '-p 55432 -k $T/pg -c listen_addresses=127.0.0.1' -w start" >/dev/null
    echo "$T/pg" > "$state/pgdata"
    psql -q -h 127.0.0.1 -p 55432 -U postgres -c "ALTER USER postgres PASSWORD 'pw'" -c "CREATE DATABASE loja" >/dev/null
    psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p 55432 -U postgres -d loja >/dev/null <<'SQL'
CREATE TABLE categorias(id int PRIMARY KEY, nome varchar(30));
INSERT INTO categorias VALUES (1,'Papelaria'),(2,'Limpeza'),(3,'Bebidas');
CREATE TABLE vendas(id int PRIMARY KEY, produto varchar(50), valor numeric(10,2), criado timestamp, ativo boolean,
  categoria_id int REFERENCES categorias(id));
INSERT INTO vendas SELECT g, 'P'||g, g*1.5, timestamp '2024-01-01' + g*interval '1 day', g%2=0, 1+g%3 FROM generate_series(1,12) g;
CREATE VIEW vendas_caras AS SELECT * FROM vendas WHERE valor > 10;
SQL
    # Only the password opens the door from 127.0.0.1 from now on.
    sed -i 's/^\(host.*\)trust$/\1scram-sha-256/' "$T/pg/pg_hba.conf"
    su postgres -c "$pgbin/pg_ctl -D $T/pg reload" >/dev/null

    # MariaDB
    install -d -o mysql -g mysql "$T/my"
    mariadb-install-db --no-defaults --user=mysql --datadir="$T/my" >/dev/null 2>&1
    setsid mariadbd --no-defaults --user=mysql --datadir="$T/my" --port=53306 --bind-address=127.0.0.1 \
        --socket="$T/my/s.sock" --log-error="$T/my/err.log" </dev/null >/dev/null 2>&1 &
    local n=0
    until mariadb-admin -S "$T/my/s.sock" -u root ping >/dev/null 2>&1; do
        n=$((n + 1)); [ $n -lt 120 ] || { echo "MariaDB did not start" >&2; return 1; }; sleep 0.5
    done
    echo "$T/my/s.sock" > "$state/mysock"
    mariadb -S "$T/my/s.sock" -u root <<'SQL'
CREATE DATABASE loja; CREATE USER 'app'@'127.0.0.1' IDENTIFIED BY 'pw'; GRANT ALL ON loja.* TO 'app'@'127.0.0.1';
USE loja;
CREATE TABLE categorias(id INT PRIMARY KEY, nome VARCHAR(30));
INSERT INTO categorias VALUES (1,'Papelaria'),(2,'Limpeza'),(3,'Bebidas');
CREATE TABLE vendas(id INT PRIMARY KEY, produto VARCHAR(50), valor DECIMAL(10,2), criado DATETIME, ativo BOOL,
  categoria_id INT, FOREIGN KEY (categoria_id) REFERENCES categorias(id));
INSERT INTO vendas SELECT seq, CONCAT('P', seq), seq*1.5, '2024-01-01' + INTERVAL seq DAY, seq%2=0, 1+seq%3 FROM seq_1_to_12;
CREATE VIEW vendas_caras AS SELECT * FROM vendas WHERE valor > 10;
SQL

    # Firebird 3 (fbguard listens on 3050; it keeps running between runs)
    if ! (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; then
        su firebird -s /bin/sh -c "/usr/sbin/fbguard -daemon -forever" </dev/null >/dev/null 2>&1
    fi
    n=0
    until (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; do
        n=$((n + 1)); [ $n -lt 120 ] || { echo "Firebird did not start" >&2; return 1; }; sleep 0.5
    done
    local ISC_USER ISC_PASSWORD
    . /etc/firebird/3.0/SYSDBA.password
    install -d -o firebird -g firebird "$T/fb"
    isql-fb -q -b >/dev/null <<SQL
CREATE DATABASE '127.0.0.1:$T/fb/loja.fdb' USER 'SYSDBA' PASSWORD '$ISC_PASSWORD';
CREATE TABLE CATEGORIAS (ID INTEGER NOT NULL PRIMARY KEY, NOME VARCHAR(30));
CREATE TABLE VENDAS (ID INTEGER NOT NULL PRIMARY KEY, PRODUTO VARCHAR(50), VALOR NUMERIC(10,2), CRIADO TIMESTAMP,
  ATIVO BOOLEAN, CATEGORIA_ID INTEGER REFERENCES CATEGORIAS(ID));
CREATE VIEW VENDAS_CARAS AS SELECT * FROM VENDAS WHERE VALOR > 10;
COMMIT;
INSERT INTO CATEGORIAS VALUES (1,'Papelaria'); INSERT INTO CATEGORIAS VALUES (2,'Limpeza'); INSERT INTO CATEGORIAS VALUES (3,'Bebidas');
$(for g in $(seq 1 12); do
    echo "INSERT INTO VENDAS VALUES ($g, 'P$g', $g * 1.5, DATEADD($g DAY TO TIMESTAMP '2024-01-01'), $((g % 2 == 0)) = 1, $((1 + g % 3)));"
done)
COMMIT;
SQL

    export MEASURE_TEST_PG_PORT=55432 MEASURE_TEST_PG_PASSWORD=pw
    export MEASURE_TEST_MY_PORT=53306 MEASURE_TEST_MY_PASSWORD=pw
    export MEASURE_TEST_FB_PORT=3050 MEASURE_TEST_FB_DATABASE="$T/fb/loja.fdb" MEASURE_TEST_FB_PASSWORD="$ISC_PASSWORD"
    export MEASURE_TEST_ODBC_PG_DRIVER="PostgreSQL Unicode" MEASURE_TEST_ODBC_MY_DRIVER="MariaDB Unicode"
    echo "databases: PostgreSQL 55432, MariaDB 53306, Firebird 3050 ($T/fb/loja.fdb), ODBC drivers ready"
}

dbsvc_main
