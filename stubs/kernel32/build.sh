#!/bin/bash
# Builds the kernel32 INI stand-in (kernel32.c) into libkernel32.so, and the uxtheme stand-in
# (uxtheme.c) into libuxtheme.so, beside this script.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libkernel32.so kernel32.c -lpthread
gcc -shared -fPIC -O2 -Wall -o libuxtheme.so uxtheme.c
