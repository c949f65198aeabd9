#!/bin/sh
# Stand-in for Windows Installer, which is not rebuilt here: it only makes the key
# HKEY_CLASSES_ROOT\Installer\Assemblies in Mono's registry (a key is a folder) and, given
# the full path of an installed program, records it there as Windows Installer names it:
# the path with '|' for each separator, case kept.
# Use: sh stubs/registra-installazione.sh /percorso/completo/Prodotto.exe
set -e
chiave=/etc/mono/registry/ClassesRoot/installer/assemblies
mkdir -p "$chiave"
[ -z "$1" ] || mkdir -p "$chiave/$(printf '%s' "$1" | tr / '|')"
