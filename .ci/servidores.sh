#!/usr/bin/env bash
# Servidores locales para ejecutar y probar ZalraRa en esta máquina (como root, idempotente):
# - "VPS" por SSH: openssh-server solo en 127.0.0.1:22, usuario zalravps / zalravps1234 con sudo sin
#   contraseña para /opt/ZalraRa/scripts/agregar-peer-vps.sh (sustituto en stubs/vps/).
# - MariaDB (3306) y PostgreSQL (5432) solo en loopback: 127.0.0.1 y las primeras direcciones de
#   estación que asigna el coordinador simulado (127.50.1.2-127.50.1.5); usuario zalra / zalra1234.
# - Con --coordinador [puerto]: compila y arranca además el coordinador simulado (stubs/coordinador)
#   en 127.0.0.1 (18080 por defecto), log en /tmp/zalrara-coordinador.log.
# Al final comprueba cada pieza (ssh con contraseña, SELECT 1 en ambas bases, GET /salud).
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive

USUARIO_VPS=zalravps
CLAVE_VPS=zalravps1234
USUARIO_BD=zalra
CLAVE_BD=zalra1234
DIRECCIONES_BD="127.0.0.1 127.50.1.2 127.50.1.3 127.50.1.4 127.50.1.5"
SCRIPT_VPS=/opt/ZalraRa/scripts/agregar-peer-vps.sh

paquetes="openssh-server sudo mariadb-server postgresql wireguard-tools sshpass curl"
# shellcheck disable=SC2086
if ! dpkg -s $paquetes >/dev/null 2>&1; then
    apt-get update -qq
    apt-get install -y -qq $paquetes >/dev/null
fi

# Los dominios de ejemplo del código (manifiesto de actualizaciones, descargas) apuntan a esta
# máquina: así ninguna ejecución ni prueba consulta un DNS de fuera.
for dominio in updates.example actualizaciones.example; do
    grep -qE "^127\.0\.0\.1[[:space:]]+$dominio\$" /etc/hosts || echo "127.0.0.1 $dominio" >> /etc/hosts
done

# --- VPS simulado: script, usuario, sudo, sshd (lista de peers vacía en cada arranque) ---
install -d -m 0755 /opt/ZalraRa/scripts /var/lib/zalrara-vps
install -m 0755 stubs/vps/agregar-peer-vps.sh "$SCRIPT_VPS"
: > /var/lib/zalrara-vps/peers.txt
id "$USUARIO_VPS" >/dev/null 2>&1 || useradd -m -s /bin/bash "$USUARIO_VPS"
echo "$USUARIO_VPS:$CLAVE_VPS" | chpasswd
echo "$USUARIO_VPS ALL=(root) NOPASSWD: $SCRIPT_VPS" > /etc/sudoers.d/zalrara-vps
chmod 0440 /etc/sudoers.d/zalrara-vps
visudo -cqf /etc/sudoers.d/zalrara-vps

cat > /etc/ssh/sshd_config.d/zalrara.conf <<EOF
ListenAddress 127.0.0.1
Port 22
PasswordAuthentication yes
EOF
ssh-keygen -A >/dev/null
install -d -m 0755 /run/sshd
/usr/sbin/sshd -t
if [ -f /run/sshd.pid ] && kill -0 "$(cat /run/sshd.pid)" 2>/dev/null; then
    kill -HUP "$(cat /run/sshd.pid)"
else
    service ssh start >/dev/null
fi

# --- MariaDB ---
cat > /etc/mysql/mariadb.conf.d/60-zalrara.cnf.nuevo <<EOF
[mysqld]
bind-address = ${DIRECCIONES_BD// /,}
EOF
if ! cmp -s /etc/mysql/mariadb.conf.d/60-zalrara.cnf.nuevo /etc/mysql/mariadb.conf.d/60-zalrara.cnf; then
    mv /etc/mysql/mariadb.conf.d/60-zalrara.cnf.nuevo /etc/mysql/mariadb.conf.d/60-zalrara.cnf
    service mariadb stop >/dev/null 2>&1 || true
else
    rm /etc/mysql/mariadb.conf.d/60-zalrara.cnf.nuevo
fi
service mariadb start >/dev/null
for i in $(seq 1 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
# '%' covers the loopback sources (127.x) the server can see; it listens on loopback only.
mysql <<EOF
CREATE USER IF NOT EXISTS '$USUARIO_BD'@'localhost' IDENTIFIED BY '$CLAVE_BD';
CREATE USER IF NOT EXISTS '$USUARIO_BD'@'%' IDENTIFIED BY '$CLAVE_BD';
ALTER USER '$USUARIO_BD'@'localhost' IDENTIFIED BY '$CLAVE_BD';
ALTER USER '$USUARIO_BD'@'%' IDENTIFIED BY '$CLAVE_BD';
EOF

# --- PostgreSQL ---
version=$(ls /etc/postgresql | sort -V | tail -1)
[ -d "/etc/postgresql/$version/main" ] || pg_createcluster "$version" main >/dev/null
conf=/etc/postgresql/$version/main/conf.d/zalrara.conf
hba=/etc/postgresql/$version/main/pg_hba.conf
nuevo="listen_addresses = '${DIRECCIONES_BD// /,}'"
linea_hba="host    all             $USUARIO_BD           127.0.0.0/8             scram-sha-256"
cambio=0
if [ "$(cat "$conf" 2>/dev/null)" != "$nuevo" ]; then echo "$nuevo" > "$conf"; cambio=1; fi
if ! grep -qxF "$linea_hba" "$hba"; then echo "$linea_hba" >> "$hba"; cambio=1; fi
if pg_ctlcluster "$version" main status >/dev/null 2>&1; then
    [ "$cambio" = 0 ] || pg_ctlcluster "$version" main restart
else
    pg_ctlcluster "$version" main start
fi
su postgres -c "psql -qAt" <<EOF
DO \$\$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$USUARIO_BD') THEN
    CREATE ROLE $USUARIO_BD LOGIN;
  END IF;
END \$\$;
ALTER ROLE $USUARIO_BD LOGIN PASSWORD '$CLAVE_BD';
EOF
# The probes name no database, so Npgsql uses one named after the user.
su postgres -c "psql -qAt -c \"SELECT 1 FROM pg_database WHERE datname = '$USUARIO_BD'\"" | grep -q 1 \
    || su postgres -c "createdb -O $USUARIO_BD $USUARIO_BD"

# --- Coordinador simulado (opcional) ---
if [ "${1:-}" = "--coordinador" ]; then
    puerto=${2:-18080}
    if ! curl -fsS "http://127.0.0.1:$puerto/salud" >/dev/null 2>&1; then
        dotnet build -v q -nologo stubs/coordinador/ZalraRa.CoordinadorSimulado.csproj >/dev/null
        nohup mono stubs/coordinador/bin/Debug/net48/ZalraRa.CoordinadorSimulado.exe --puerto "$puerto" \
            > /tmp/zalrara-coordinador.log 2>&1 &
        echo $! > /tmp/zalrara-coordinador.pid
        for i in $(seq 1 30); do curl -fsS "http://127.0.0.1:$puerto/salud" >/dev/null 2>&1 && break; sleep 1; done
    fi
    echo "coordinador: $(curl -fsS "http://127.0.0.1:$puerto/salud")"
fi

# --- Comprobaciones ---
sshpass -p "$CLAVE_VPS" ssh -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null -o LogLevel=ERROR \
    -o PreferredAuthentications=password -o PubkeyAuthentication=no \
    "$USUARIO_VPS@127.0.0.1" "sudo -n -l $SCRIPT_VPS" >/dev/null
echo "ssh: $USUARIO_VPS@127.0.0.1:22 con contraseña y sudo para $SCRIPT_VPS"
for d in $DIRECCIONES_BD; do
    mysql -h "$d" -P 3306 -u "$USUARIO_BD" -p"$CLAVE_BD" -N -e 'SELECT 1' >/dev/null
    PGPASSWORD=$CLAVE_BD psql -h "$d" -p 5432 -U "$USUARIO_BD" -qAt -c 'SELECT 1' >/dev/null
done
echo "mariadb: $USUARIO_BD@{${DIRECCIONES_BD// /,}}:3306 SELECT 1"
echo "postgresql $version: $USUARIO_BD@{${DIRECCIONES_BD// /,}}:5432 SELECT 1"
