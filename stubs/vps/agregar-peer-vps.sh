#!/usr/bin/env bash
# Stand-in for the VPS-side script /opt/ZalraRa/scripts/agregar-peer-vps.sh. The VPS (the WireGuard
# hub) is not part of this project; the real script adds the peer to the hub's WireGuard interface.
# This one only checks its arguments and records the peer in /var/lib/zalrara-vps/peers.txt
# (one line per peer: name<TAB>address<TAB>public key), so runs and tests on this machine can see it.
#
# Called by GestorSshVps.EjecutarAgregarPeer as:
#   sudo /opt/ZalraRa/scripts/agregar-peer-vps.sh '<nombre>' '<ip>/32' '<clave_publica>'
# Exit 0 and a line on stdout when the peer is (or already was) recorded; otherwise a message on
# stderr and a non-zero exit, which the client reports.
set -euo pipefail

ARCHIVO=/var/lib/zalrara-vps/peers.txt

if [ "$#" -ne 3 ]; then
    echo "Uso: $0 '<nombre>' '<ip>/32' '<clave_publica>'" >&2
    exit 2
fi
nombre=$1
direccion=$2
clave=$3

if [ -z "$nombre" ] || [[ "$nombre" == *$'\t'* ]] || [[ "$nombre" == *$'\n'* ]]; then
    echo "Nombre de peer inválido." >&2
    exit 2
fi
if ! [[ "$direccion" =~ ^([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})/32$ ]]; then
    echo "Dirección inválida (se espera a.b.c.d/32): $direccion" >&2
    exit 2
fi
for octeto in "${BASH_REMATCH[@]:1}"; do
    if [ "$((10#$octeto))" -gt 255 ]; then
        echo "Dirección inválida: $direccion" >&2
        exit 2
    fi
done
# A WireGuard public key: 32 bytes in base64, 44 characters ending in '='.
if ! [[ "$clave" =~ ^[A-Za-z0-9+/]{42}[AEIMQUYcgkosw048]=$ ]]; then
    echo "Clave pública WireGuard inválida." >&2
    exit 2
fi

mkdir -p "$(dirname "$ARCHIVO")"
touch "$ARCHIVO"
chmod 0644 "$ARCHIVO"
exec 9>>"$ARCHIVO"
flock 9

if awk -F'\t' -v d="$direccion" -v c="$clave" '$2 == d && $3 == c { e = 1 } END { exit !e }' "$ARCHIVO"; then
    echo "Peer ya registrado: $nombre $direccion"
    exit 0
fi
if awk -F'\t' -v d="$direccion" -v c="$clave" '$2 == d || $3 == c { e = 1 } END { exit !e }' "$ARCHIVO"; then
    echo "La dirección $direccion o la clave pública ya pertenecen a otro peer." >&2
    exit 1
fi

printf '%s\t%s\t%s\n' "$nombre" "$direccion" "$clave" >&9
echo "Peer agregado: $nombre $direccion"
