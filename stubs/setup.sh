#!/bin/sh
# Stand-in for the downloaded Inno Setup installer: a plain stand-in that installs nothing.
# It writes to the /LOG= file, when one is given, the folder from /DIR= and the switches it was given.
log=
dir=
for arg in "$@"; do
    case "$arg" in
        /LOG=*) log=${arg#/LOG=} ;;
        /DIR=*) dir=${arg#/DIR=} ;;
    esac
done
if [ -n "$log" ]; then
    printf 'install into: %s\nswitches: %s\n' "$dir" "$*" > "$log"
fi
exit 0
