#!/bin/bash
# Private PostgreSQL and MariaDB servers on 127.0.0.1 for the plug-in restore tests (Debian's
# postgresql and mariadb-server packages).
#   dbservers.sh start DIR [PID]  starts both under DIR (a new folder), prints KEY=VALUE lines
#                                 (also kept in DIR/env); with PID they stop when PID ends.
#   dbservers.sh stop DIR         stops both and removes DIR.
# Users: postgres / rbtest (PostgreSQL, password auth on 127.0.0.1), rbtest / rbtest (MariaDB).
set -u
cmd=${1:-}; dir=${2:-}
[ -n "$dir" ] || { echo "usage: $0 start|stop DIR [PID]" >&2; exit 2; }
PGBIN=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -1)
AS=(); [ "$(id -u)" = 0 ] && AS=(runuser -u postgres --)

free_port() {
    local p
    for _ in $(seq 50); do
        p=$((20000 + RANDOM % 20000))
        (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null || { echo $p; return; }
    done
    return 1
}

stop() {
    [ -d "$dir/pg" ] && "${AS[@]}" "$PGBIN/pg_ctl" -D "$dir/pg" -m immediate -t 20 stop >/dev/null 2>&1
    if [ -f "$dir/my.pid" ]; then
        local pid; pid=$(cat "$dir/my.pid")
        kill "$pid" 2>/dev/null
        for _ in $(seq 40); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
        kill -9 "$pid" 2>/dev/null
    fi
    rm -rf "$dir"
}

start() {
    mkdir -p "$dir" && chmod 755 "$dir" || exit 1
    local pgport myport
    pgport=$(free_port) && myport=$(free_port) || { echo "no free port" >&2; exit 1; }

    # PostgreSQL: root may not run it, so as the postgres user.
    mkdir "$dir/pg" && echo rbtest >"$dir/pgpw"
    [ ${#AS[@]} -gt 0 ] && chown postgres "$dir/pg" "$dir/pgpw"
    "${AS[@]}" "$PGBIN/initdb" -D "$dir/pg" -U postgres --pwfile="$dir/pgpw" -E UTF8 \
        --auth-local=trust --auth-host=scram-sha-256 >"$dir/pg.init.log" 2>&1 || { cat "$dir/pg.init.log" >&2; stop; exit 1; }
    "${AS[@]}" "$PGBIN/pg_ctl" -D "$dir/pg" -l "$dir/pg/server.log" -w -t 30 \
        -o "-p $pgport -k $dir/pg -c listen_addresses=127.0.0.1" start >/dev/null || { cat "$dir/pg/server.log" >&2; stop; exit 1; }

    # MariaDB; old-mode NO_NULL_COLLATION_IDS: MySql.Data (Connector/NET) reads SHOW COLLATION at
    # Open and cannot take the NULL ids that MariaDB 10.10+ lists for its UCA 14 collations
    mariadb-install-db --no-defaults --user=root --datadir="$dir/my" --auth-root-authentication-method=socket \
        >"$dir/my.init.log" 2>&1 || { cat "$dir/my.init.log" >&2; stop; exit 1; }
    setsid mariadbd --no-defaults --user=root --datadir="$dir/my" --port="$myport" --bind-address=127.0.0.1 \
        --socket="$dir/my.sock" --pid-file="$dir/my.pid" --log-error="$dir/my.err" \
        --old-mode=UTF8_IS_UTF8MB3,NO_NULL_COLLATION_IDS </dev/null >/dev/null 2>&1 &
    local up=
    for _ in $(seq 60); do
        mariadb-admin --no-defaults --socket="$dir/my.sock" -u root ping >/dev/null 2>&1 && { up=1; break; }
        sleep 0.5
    done
    [ -n "$up" ] || { cat "$dir/my.err" >&2; stop; exit 1; }
    mariadb --no-defaults --socket="$dir/my.sock" -u root -e "
        CREATE USER 'rbtest'@'%' IDENTIFIED BY 'rbtest'; GRANT ALL ON *.* TO 'rbtest'@'%';
        CREATE USER 'rbtest'@'localhost' IDENTIFIED BY 'rbtest'; GRANT ALL ON *.* TO 'rbtest'@'localhost';" || { stop; exit 1; }

    printf 'PGBIN=%s\nPGPORT=%s\nMYPORT=%s\nMYSOCK=%s\n' "$PGBIN" "$pgport" "$myport" "$dir/my.sock" | tee "$dir/env"

    # a watchdog: the servers stop with the process that started them
    if [ -n "${3:-}" ]; then
        (while kill -0 "$3" 2>/dev/null && [ -d "$dir" ]; do sleep 2; done; [ -d "$dir" ] && stop) </dev/null >/dev/null 2>&1 &
        disown
    fi
}

case "$cmd" in
    start) start "$@" ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop DIR [PID]" >&2; exit 2 ;;
esac
