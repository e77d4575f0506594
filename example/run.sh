#!/usr/bin/env bash
# The README's example: builds the updater and the Unity stand-in, updates a copy of Player.cs in a scratch folder
# with updates.txt, shows what changed, then runs again with -force on the result and fails if that logs a warning or an error.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT

dotnet build "$here/../src/CSharpUpdater.csproj" -nologo -v q -o "$scratch/bin" >/dev/null
dotnet build "$here/../stubs/UnityEngine/UnityEngine.csproj" -nologo -v q -o "$scratch/unity" >/dev/null
runtime=$(dotnet --list-runtimes | sed -n -E 's/^Microsoft\.NETCore\.App ([^ ]+) \[(.*)\]$/\2\/\1/p' | tail -n 1)

cd "$scratch"
cp "$here/Player.cs" .
printf '%s\n' "-r:\"$scratch/unity/UnityEngine.dll\"" "-r:\"$runtime/System.Runtime.dll\"" \
    "-r:\"$runtime/System.Private.CoreLib.dll\"" Player.cs > build.rsp

echo "== CSharpUpdater updates.txt build.rsp"
dotnet bin/CSharpUpdater.dll "$here/updates.txt" build.rsp 2>&1
echo "== What changed"
diff -u "$here/Player.cs" Player.cs || true
echo "== CSharpUpdater updates.txt build.rsp -force, on the result"
dotnet bin/CSharpUpdater.dll "$here/updates.txt" build.rsp -force 2> log.txt
cat log.txt
if grep -qE '^(Error|Warning):' log.txt; then
    echo "The updated Player.cs does not compile cleanly." >&2
    exit 1
fi
