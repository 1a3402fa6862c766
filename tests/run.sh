#!/usr/bin/env bash
# Builds include, then runs it as a user would, each case from a folder of its own.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
bin=$tmp/bin
dotnet build "$root/src" -o "$bin" -nologo -v q >"$tmp/build.log" || { cat "$tmp/build.log"; exit 1; }
passed=0 failed=0
usage='usage: include.exe <input folder> <filter> <output file> [-r]'

# include [args...]: runs the program from the current folder
include() { dotnet "$bin/include.dll" "$@"; }
# check NAME EXPECTED ACTUAL
check() {
  if [ "$2" == "$3" ]; then echo "ok   $1"; passed=$((passed + 1))
  else printf 'FAIL %s\n--- expected\n%s\n--- got\n%s\n' "$1" "$2" "$3"; failed=$((failed + 1)); fi
}
# terminal KEYS ARGS: runs the program with a terminal that is sent KEYS
terminal() { printf "$1" | script -qec "dotnet '$bin/include.dll' $2" /dev/null >/dev/null; }

cd "$(mktemp -d -p "$tmp")"
check "fewer than three arguments" "$usage" "$(include . '*.cpp')"
check "input folder not found" "input folder 'nope' not found.
$usage
no output file" "$(include nope '*.cpp' out.txt; [ -e out.txt ] || echo no output file)"

cd "$(mktemp -d -p "$tmp")"
printf '#include "b.h"\nint main() {}\n' > main.cpp
printf '#ifdef X\n  #include "c.h"\n#endif\n#include <stdio.h>\n' > b.h
printf 'int c;\n' > c.h
include . '*.cpp' out.txt >/dev/null
check "include list" '#include "c.h"
// #include <stdio.h>
#include "b.h"

#include "./main.cpp"' "$(cat out.txt)"

echo old > out.txt
terminal 'n' ". '*.cpp' out.txt"
check "existing output file, other key keeps it" "old" "$(cat out.txt)"
terminal '\r' ". '*.cpp' out.txt"
check "existing output file, Enter overwrites it" "#include \"./main.cpp\"" "$(tail -n 1 out.txt)"
check "output folder not found" "Writing: nodir/out.txt ... failed!" "$(include . '*.cpp' nodir/out.txt | tail -n 1)"

cd "$(mktemp -d -p "$tmp")"
printf '// main\n\n#include "gone.h"\n' > main.cpp
include . '*.cpp' out.txt >/dev/null
check "include not found" "// not found! \"gone.h\" (referenced in './main.cpp', line 3)" "$(tail -n 1 out.txt)"

cd "$(mktemp -d -p "$tmp")"
printf '#include "b.h"\n' > main.cpp
printf '#include "c.h"\n' > b.h
printf '#include "b.h"\n' > c.h
include . '*.cpp' out.txt -r >/dev/null
check "circular include" '// circular reference detected:
//    ./main.cpp
// !   b.h
//      c.h
// !    -> b.h' "$(sed -n '/circular/,/^$/p' out.txt)"
check "-r references" '// b.h referenced in:
//    ./main.cpp
//    c.h
// c.h referenced in:
//    b.h' "$(sed -n '/referenced in:/,$p' out.txt)"

cd "$(mktemp -d -p "$tmp")"
printf '#include "sub\\b.h"\n' > main.cpp
printf '#include "sub\\c.h"\n' > 'sub\b.h'
printf '#include "sub\\b.h"\n' > 'sub\c.h'
include . '*.cpp' out.txt >/dev/null 2>&1
check "circular include with a backslash folder part" '// circular reference detected:
//    ./main.cpp
// !   b.h
//      c.h
// !    -> sub\b.h' "$(sed -n '/circular/,/^$/p' out.txt 2>/dev/null)"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
