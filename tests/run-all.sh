#!/usr/bin/env bash
# Builds every part and runs every test project under tests/ (the README's test command).
set -u
cd "$(dirname "$0")/.."
fail=0
for p in 0*/*.csproj 0*/example/*.csproj stubs/*/*.csproj; do
  [ -f "$p" ] || continue
  dotnet build "$p" -nologo -v q -clp:ErrorsOnly || fail=1
done
for t in tests/*/*.csproj; do
  [ -f "$t" ] || continue
  dotnet test "$t" -nologo || fail=1
done
exit $fail
