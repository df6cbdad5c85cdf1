#!/usr/bin/env bash
# Starts the stand-ins for the hosts that Daldeno Integrate needs and this machine lacks (run as root):
# PostgreSQL on 127.0.0.1:5432 stands in for SQL Server (local databases daldeno, cavalo) and, behind
# proxy_openedge.py on 127.0.0.1:5433, for Progress OpenEdge (ERP databases ems2espe, ems2espe_cavalo);
# python3-aiosmtpd on 127.0.0.1:2525 stands in for the SMTP server. Their output goes to /tmp/daldeno.
# Running it twice is harmless.
set -e
cd "$(dirname "$0")"
SAIDA=/tmp/daldeno
DADOS=/var/tmp/daldeno-pg
PGBIN=/usr/lib/postgresql/15/bin

faltam=""
for pacote in mono-complete unixodbc odbc-postgresql python3-aiosmtpd; do
    dpkg -s $pacote >/dev/null 2>&1 || faltam="$faltam $pacote"
done
if [ -n "$faltam" ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $faltam
fi

escuta() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }

mkdir -p $SAIDA
if [ ! -d $DADOS ]; then
    install -d -o postgres $DADOS
    runuser -u postgres -- $PGBIN/initdb -D $DADOS -U integrate -A trust >/dev/null
fi
if ! escuta 5432; then
    rm -f $DADOS/postmaster.pid  # left by a server that a previous session's end killed
    install -o postgres /dev/null $SAIDA/postgresql.log
    runuser -u postgres -- $PGBIN/pg_ctl -D $DADOS -l $SAIDA/postgresql.log -w \
        -o "-c listen_addresses=127.0.0.1 -p 5432 -k /tmp -c datestyle=iso,mdy" start
fi

export PGHOST=127.0.0.1 PGUSER=integrate
for banco in ems2espe ems2espe_cavalo daldeno cavalo; do
    if ! psql -d postgres -tAc "select 1 from pg_database where datname = '$banco'" | grep -q 1; then
        createdb $banco
        case $banco in
            ems2espe*) psql -q -v ON_ERROR_STOP=1 -d $banco -f ems2espe.sql ;;
            *) psql -q -v ON_ERROR_STOP=1 -d $banco -f ../src/schema.sql \
                   -c "create function isnull(numeric, numeric) returns numeric language sql immutable as 'select coalesce(\$1, \$2)'" ;;
        esac
    fi
done

escuta 5433 || { setsid nohup /usr/bin/python3 proxy_openedge.py >>$SAIDA/proxy.log 2>&1 </dev/null & }
escuta 2525 || { setsid nohup /usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:2525 >>$SAIDA/smtp.log 2>&1 </dev/null & }
for espera in $(seq 50); do escuta 5433 && escuta 2525 && exit 0; sleep 0.2; done
echo "iniciar.sh: the proxy or the SMTP sink did not start; see $SAIDA" >&2
exit 1
